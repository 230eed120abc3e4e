/*
 * Registers seven storage alerts with the alerter base class and defines how the reserved block
 * count alert is raised and cleared. Each AddAlert call ties a dependencies type, a parameters
 * type and an alert datatype to a constant ID, a display name and two delegates. For the reserved
 * block count alert, each item's first SMART dynamic reading gives a ratio of used to unused
 * reserved blocks, which is compared with a threshold. Matching items become alert records, filled
 * in with static SMART data, and are passed to the Alert or Clear helpers.
 */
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
        /// <summary>
        /// These IDs are the first argument to AddAlert and key each registration made in the
        /// constructor.
        /// </summary>
        private const string HIGH_RESERVED_BLOCK_COUNTS_ALERT_ID = "StorageHighReservedBlockCounts";
        private const string RAW_READ_ERROR_RATE_CROSS_THRESHOLD_ALERT_ID = "StorageRawReadErrorRateCrossThreshold";
        private const string REALLOCATED_SECTOR_COUNT_CROSS_THRESHOLD_ALERT_ID = "StorageReallocatedSectorCountCrossThreshold";
        private const string HIGH_PROGRAM_ERASE_CYCLE_COUNT_ALERT_ID = "StorageHighProgramEraseCycleCount";
        private const string HIGH_RESERVED_BLOCKS_ALERT_ID = "StorageHighReservedBlocks";
        private const string HIGH_UNEXPECTED_POWER_LOSS_COUNT_ALERT_ID = "StorageHighUnexpectedPowerLossCount";
        private const string SSD_WEAR_OUT_INDICATOR_CROSS_THRESHOLD_ALERT_ID = "StorageSsdWearOutIndicatorCrossThreshold";
        #endregion

        /// <summary>
        /// All alert registration happens here, so every alert is set up as soon as an instance is
        /// built; the string passed to the base constructor is kept as written.
        /// </summary>
        public StorageAlerter() : base("StorAlrt")
        {
            // Only this registration passes dedicated process and clear methods; the other six
            // pass a precondition check followed by Preprocess.
            AddAlert<HighReservedBlockCountsAlertDependencies, HighReservedBlockCountsAlertParameters, StorageHighReservedBlockCountsAlert>(HIGH_RESERVED_BLOCK_COUNTS_ALERT_ID,
                "Storage High Reserved Block Counts Alert",
                ProcessHighReservedBlockCountsAlert,
                ClearHighReservedBlockCountsAlert);
            // The lambda drops the parameters argument because this precondition check only takes
            // the dependencies.
            AddAlert<RawReadErrorRateCrossThresholdAlertDependencies, RawReadErrorRateCrossThresholdAlertParameters, StorageRawReadErrorRateCrossThresholdAlert>(RAW_READ_ERROR_RATE_CROSS_THRESHOLD_ALERT_ID,
                "Storage Raw Read Error Rate Cross Threshold Alert",
                (parameters, dependencies) => CheckPreconditionRawReadErrorRateCrossThreshold(dependencies),
                Preprocess);
            AddAlert<ReallocatedSectorCountCrossThresholdAlertDependencies, ReallocatedSectorCountCrossThresholdAlertParameters, StorageReallocatedSectorCountCrossThresholdAlert>(REALLOCATED_SECTOR_COUNT_CROSS_THRESHOLD_ALERT_ID,
                "Storage Reallocated Sector Count Cross Threshold Alert",
                CheckPreconditionReallocatedSectorCountCrossThreshold,
                Preprocess);
            AddAlert<HighProgramEraseCycleCountAlertDependencies, HighProgramEraseCycleCountAlertParameters, StorageHighProgramEraseCycleCountAlert>(HIGH_PROGRAM_ERASE_CYCLE_COUNT_ALERT_ID,
                "Storage High Program Erase Cycle Count Alert",
                CheckPreconditionHighProgramEraseCycleCount,
                Preprocess);
            // Reuses the dependency and parameter types of the reserved block counts alert but
            // produces a different alert datatype under its own ID.
            AddAlert<HighReservedBlockCountsAlertDependencies, HighReservedBlockCountsAlertParameters, StorageHighReservedBlocksAlert>(HIGH_RESERVED_BLOCKS_ALERT_ID,
                "Storage High Reserved Blocks Alert",
                CheckPreconditionHighReservedBlockCounts,
                Preprocess);
            AddAlert<HighUnexpectedPowerLossCountAlertDependencies, HighUnexpectedPowerLossCountAlertParameters, StorageHighUnexpectedPowerLossCountAlert>(HIGH_UNEXPECTED_POWER_LOSS_COUNT_ALERT_ID,
                "Storage High Unexpected Power Loss Count Alert",
                CheckPreconditionHighUnexpectedPowerLossCount,
                Preprocess);
            AddAlert<SSDWearOutIndicatorCrossThresholdAlertDependencies, SSDWearOutIndicatorCrossThresholdAlertParameters, StorageSsdWearOutIndicatorCrossThresholdAlert>(SSD_WEAR_OUT_INDICATOR_CROSS_THRESHOLD_ALERT_ID,
                "Storage SSD Wear Out Indicator Cross Threshold Alert",
                CheckPreconditionSSDWearOutIndicatorCrossThreshold,
                Preprocess);
        }

        /// <summary>
        /// Evaluates only the first reading in each item's list, so every list in SmartDynamicInfo
        /// must be non-empty or First() throws. Returns whatever tuple of ItemId lists Alert
        /// produces.
        /// </summary>
        private (List<ItemId>, List<ItemId>) ProcessHighReservedBlockCountsAlert(
            HighReservedBlockCountsAlertParameters parameters,
            HighReservedBlockCountsAlertDependencies dependencies)
        {
            // If either count is missing, ?. yields null, null > 0 is false, and the item is
            // skipped. Requiring both counts to be positive also keeps the divisor non-zero.
            // Example: used 30 and unused 100 give 0.3, which passes a threshold of 0.25. Eppid
            // and ModelName come from the SmartStaticInfo entry with the same ItemId and are null
            // if there is no such entry. The query is deferred, so it runs when Alert enumerates
            // it.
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

        /// <summary>
        /// Splits items into those still at or above the threshold and those now below it, and lets
        /// Clear work out which alerts to drop. Items with a missing or zero count fall into
        /// neither set.
        /// </summary>
        private List<ItemId> ClearHighReservedBlockCountsAlert(
            HighReservedBlockCountsAlertParameters parameters,
            HighReservedBlockCountsAlertDependencies dependencies)
        {
            // Uses the same filter and record shape as ProcessHighReservedBlockCountsAlert, so an
            // item Clear sees here matches one that would be raised.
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

            // Uses the same positivity checks but the opposite ratio test. Example: used 20 and
            // unused 100 give 0.2, below a threshold of 0.25, so the item is a clear candidate. An
            // item sitting exactly on the threshold counts as still alerting, not cleared.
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
