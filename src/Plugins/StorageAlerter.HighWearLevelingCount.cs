/*
 * Raises a storage alert for each disk whose newest SMART dynamic sample reports a wear-leveling
 * count inside a configured range and whose static model name matches the configured name filter.
 * Dynamic samples are grouped per item and ordered newest first. Static info for the same item
 * supplies the name check and the alert's identity fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Datatypes;

namespace Torritix.TechHub.Plugins
{
    public partial class StorageAlerter : BaseAlerterPlugin
    {
        /// <summary>
        /// Returns an empty list, not null, when no item qualifies; empty dynamic input throws
        /// instead.
        /// </summary>
        [AlertMethod]
        private List<AlertDatatypeItem<StorageHighWearLevelingCountAlert>>? EvaluateHighWearLevelingCountAlert(
            ItemId itemId,
            HighWearLevelingCountAlertParameters parameters,
            HighWearLevelingCountAlertDependencies dependencies,
            CancellationToken ct)
        {
            // With no dynamic samples at all there is nothing to judge, so this is reported as a
            // missing dependency rather than as "no alerts".
            if (!dependencies.SmartDynamicInfo.Any()) {
                throw new InsufficientAnalyticsDependenciesException(nameof(dependencies.SmartDynamicInfo));
            }
            // The range is half-open: with threshold 100 and ceiling 200, a value of 100 or 150
            // alerts and 200 does not. A null value fails both lifted comparisons, so that item is
            // skipped.
            return dependencies.SmartDynamicInfo
                .GroupBy(sample => sample.ItemId)
                .ToDictionary(group => group.Key, group => group.ToList().OrderByDescending(sample => sample.Timestamp))
                .Where(kvp =>
                    kvp.Value.First().Data.WearLevelingCount?.RawValue >= parameters.HighWearLevelingCountThreshold &&
                    kvp.Value.First().Data.WearLevelingCount?.RawValue < parameters.HighWearLevelingCountCeiling &&
                    StringContainsAnyOf(dependencies.SmartStaticInfo.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.ModelName, parameters.DiskModelNameContains, StringComparison.OrdinalIgnoreCase))
                .Select(kvp =>
                {
                    // Static info is matched by item id and the first match is used; with no
                    // match, Eppid and ModelName are null.
                    string? eppid = dependencies.SmartStaticInfo.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.Eppid;

                    // Each alert is stamped with the evaluation time, not the sample's timestamp.
                    return new AlertDatatypeItem<StorageHighWearLevelingCountAlert>(new StorageHighWearLevelingCountAlert()
                    {
                        Eppid = eppid,
                        ModelName = dependencies.SmartStaticInfo.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.ModelName,
                        HighWearLevelingCountThreshold = parameters.HighWearLevelingCountThreshold,
                        HighWearLevelingCountCeiling = parameters.HighWearLevelingCountCeiling,
                        CurrentHighWearLevelingCount = kvp.Value.First().Data.WearLevelingCount?.RawValue
                    }, kvp.Key, DateTimeOffset.UtcNow);
                })
                .ToList();
        }
    }

}
