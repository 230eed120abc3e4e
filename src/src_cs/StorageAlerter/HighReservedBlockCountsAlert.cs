using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins
{
    public partial class StorageAlerter : BaseAlerterPlugin
    {
        #region AlertConstants
        private const string HIGH_RESERVED_BLOCK_COUNTS_ALERT_ID = "StorageHighReservedBlockCounts";
        #endregion

        public StorageAlerter() : base("StorAlrt")
        {
            AddAlert<HighReservedBlockCountsAlertDependencies, HighReservedBlockCountsAlertParameters, StorageHighReservedBlockCountsAlert>(HIGH_RESERVED_BLOCK_COUNTS_ALERT_ID,
                "Storage High Reserved Block Counts Alert",
                ProcessHighReservedBlockCountsAlert,
                ClearHighReservedBlockCountsAlert);
        }

        private (List<ItemId>, List<ItemId>) ProcessHighReservedBlockCountsAlert(
            HighReservedBlockCountsAlertParameters parameters,
            HighReservedBlockCountsAlertDependencies dependencies)
        {
            var normalData = dependencies.SmartDynamicInfo.Where(kvp =>
                    kvp.Value.First().Data.UsedReservedBlockCountTotal?.RawValue > 0 &&
                    kvp.Value.First().Data.UnusedReservedBlockCount?.RawValue > 0 &&
                    (float)kvp.Value.First().Data.UsedReservedBlockCountTotal?.RawValue /
                    (float)kvp.Value.First().Data.UnusedReservedBlockCount?.RawValue >=
                    parameters.UsedReservedBlockCountRatioThreshold)
                .Select(kvp => new AlertDatatypeItem<StorageHighReservedBlockCountsAlert>(new StorageHighReservedBlockCountsAlert
                {
                    Eppid = dependencies.SmartStaticInfo?.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.Eppid,
                    ModelName = dependencies.SmartStaticInfo?.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.ModelName,
                    UsedReservedBlockCount = kvp.Value.First().Data.UsedReservedBlockCountTotal.RawValue,
                    UnusedReservedBlockCount = kvp.Value.First().Data.UnusedReservedBlockCount.RawValue,
                    UsedReservedBlockCountRatioThreshold = parameters.UsedReservedBlockCountRatioThreshold
                }, kvp.Key, DateTimeOffset.UtcNow));

            // Update what we are alerting on
            return Alert(normalData);
        }

        private List<ItemId> ClearHighReservedBlockCountsAlert(
            HighReservedBlockCountsAlertParameters parameters,
            HighReservedBlockCountsAlertDependencies dependencies)
        {
            var normalData = dependencies.SmartDynamicInfo.Where(kvp =>
                kvp.Value.First().Data.UsedReservedBlockCountTotal?.RawValue > 0 &&
                kvp.Value.First().Data.UnusedReservedBlockCount?.RawValue > 0 &&
                (float)kvp.Value.First().Data.UsedReservedBlockCountTotal?.RawValue /
                (float)kvp.Value.First().Data.UnusedReservedBlockCount?.RawValue >=
                parameters.UsedReservedBlockCountRatioThreshold)
                .Select(kvp => new AlertDatatypeItem<StorageHighReservedBlockCountsAlert>(new StorageHighReservedBlockCountsAlert
                {
                    Eppid = dependencies.SmartStaticInfo?.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.Eppid,
                    ModelName = dependencies.SmartStaticInfo?.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.ModelName,
                    UsedReservedBlockCount = kvp.Value.First().Data.UsedReservedBlockCountTotal.RawValue,
                    UnusedReservedBlockCount = kvp.Value.First().Data.UnusedReservedBlockCount.RawValue,
                    UsedReservedBlockCountRatioThreshold = parameters.UsedReservedBlockCountRatioThreshold
                }, kvp.Key, DateTimeOffset.UtcNow));

            var clearData = dependencies.SmartDynamicInfo.Where(kvp =>
                kvp.Value.First().Data.UsedReservedBlockCountTotal?.RawValue > 0 &&
                kvp.Value.First().Data.UnusedReservedBlockCount?.RawValue > 0 &&
                (float)kvp.Value.First().Data.UsedReservedBlockCountTotal?.RawValue /
                (float)kvp.Value.First().Data.UnusedReservedBlockCount?.RawValue <
                parameters.UsedReservedBlockCountRatioThreshold)
                .Select(kvp => new AlertDatatypeItem<StorageHighReservedBlockCountsAlert>(new StorageHighReservedBlockCountsAlert
                {
                    Eppid = dependencies.SmartStaticInfo?.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.Eppid,
                    ModelName = dependencies.SmartStaticInfo?.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.ModelName,
                    UsedReservedBlockCount = kvp.Value.First().Data.UsedReservedBlockCountTotal.RawValue,
                    UnusedReservedBlockCount = kvp.Value.First().Data.UnusedReservedBlockCount.RawValue,
                    UsedReservedBlockCountRatioThreshold = parameters.UsedReservedBlockCountRatioThreshold
                }, kvp.Key, DateTimeOffset.UtcNow));

            // Update what we are alerting on
            return Clear(normalData, clearData);
        }
    }
}
