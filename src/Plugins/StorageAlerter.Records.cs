using System.Collections.Generic;
using System.Linq;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins
{
    public partial class StorageAlerter
    {
        #region Parameters

        /// <summary>Parameters of the NVMe reliability alert</summary>
        private record ReliabilityAlertParameters;

        /// <summary>Parameters of the thermal health status alert</summary>
        private record ThermalHealthStatusAlertParameters;

        /// <summary>Parameters of the spin-up time cross threshold alert</summary>
        private record SpinUpTimeCrossThresholdParameters;

        /// <summary>Parameters of the high write activity alert</summary>
        private record HighWriteActivityAlertParameters(double WriteThresholdInGb);

        /// <summary>Parameters of the high wear-leveling count alert: the raw count range and the disk models it applies to</summary>
        private record HighWearLevelingCountAlertParameters(long HighWearLevelingCountThreshold, long HighWearLevelingCountCeiling, string[] DiskModelNameContains);

        /// <summary>Parameters of the raw read error rate cross threshold alert</summary>
        private record RawReadErrorRateCrossThresholdAlertParameters;

        /// <summary>Parameters of the reallocated sector count cross threshold alert</summary>
        private record ReallocatedSectorCountCrossThresholdAlertParameters(int ReallocSectorCountThresholdPadding);

        /// <summary>Parameters of the high program/erase cycle count alert</summary>
        private record HighProgramEraseCycleCountAlertParameters(ulong HighProgramEraseCycleCountThresholdInNormalizedValue);

        /// <summary>Parameters of the high reserved block counts alerts</summary>
        private record HighReservedBlockCountsAlertParameters(float UsedReservedBlockCountRatioThreshold, ReservedBlockCountLimits HighReservedBlockCounts);

        /// <summary>The raw reallocated sector counts between which the high reserved blocks alert trips</summary>
        private record ReservedBlockCountLimits(ulong TripOnValue, ulong ExtremeLimitValue);

        /// <summary>Parameters of the high unexpected power-loss count alert</summary>
        private record HighUnexpectedPowerLossCountAlertParameters(ulong? HighUnexpectedPowerLossCountThreshold);

        /// <summary>Parameters of the SSD wear-out indicator cross threshold alert</summary>
        private record SSDWearOutIndicatorCrossThresholdAlertParameters(int SsdWearOutIndicatorThresholdPadding);

        #endregion

        #region Dependencies

        /// <summary>The SMART attributes of each disk, newest sample first, and the disks' static SMART information</summary>
        private record SmartDynamicInfoDependencies
        {
            /// <summary>
            /// Keyed by disk, each value being that disk's ordered samples. The alert code reads
            /// First() as the sample it evaluates. Defaults to empty so an unset dependency is
            /// empty rather than null.
            /// </summary>
            public Dictionary<ItemId, IOrderedEnumerable<CollectionSample<SmartDynamicInfo>>> SmartDynamicInfo { get; init; } = [];

            /// <summary>
            /// Looked up by ItemId per disk. A disk without a match gets a null Eppid and model
            /// name.
            /// </summary>
            public IEnumerable<CollectionSample<SmartStaticInfo>> SmartStaticInfo { get; init; } = [];
        }

        /// <summary>The NVMe health information and the static SMART information of the disks</summary>
        private record SmartNvmeInfoDependencies
        {
            /// <summary>
            /// Unlike SmartDynamicInfoDependencies, these samples are flat. Each evaluator groups
            /// and orders them itself.
            /// </summary>
            public IEnumerable<CollectionSample<SmartNvmeInfo>> SmartNvmeInfo { get; init; } = [];

            public IEnumerable<CollectionSample<SmartStaticInfo>> SmartStaticInfo { get; init; } = [];
        }

        /// <summary>
        /// Adds no members. The distinct type lets the reliability alert bind its own parameters
        /// and dependencies.
        /// </summary>
        private record ReliabilityAlertDependencies : SmartNvmeInfoDependencies;

        private partial record ThermalHealthStatusAlertDependencies : SmartNvmeInfoDependencies;

        /// <summary>
        /// These records add no members. Their distinct types let AddAlert and the Preprocess
        /// overloads be chosen per alert.
        /// </summary>
        private record RawReadErrorRateCrossThresholdAlertDependencies : SmartDynamicInfoDependencies;

        private record SpinUpTimeCrossThresholdAlertDependencies : SmartDynamicInfoDependencies;

        private record ReallocatedSectorCountCrossThresholdAlertDependencies : SmartDynamicInfoDependencies;

        private record HighProgramEraseCycleCountAlertDependencies : SmartDynamicInfoDependencies;

        private record HighReservedBlockCountsAlertDependencies : SmartDynamicInfoDependencies;

        private record HighUnexpectedPowerLossCountAlertDependencies : SmartDynamicInfoDependencies;

        private record SSDWearOutIndicatorCrossThresholdAlertDependencies : SmartDynamicInfoDependencies;

        /// <summary>The SMART samples of each disk, and the disks' static SMART information</summary>
        private record HighWearLevelingCountAlertDependencies
        {
            /// <summary>
            /// Flat samples, not the pre-ordered dictionary. EvaluateHighWearLevelingCountAlert
            /// groups them and orders them newest first itself.
            /// </summary>
            public IEnumerable<CollectionSample<SmartDynamicInfo>> SmartDynamicInfo { get; init; } = [];

            public IEnumerable<CollectionSample<SmartStaticInfo>> SmartStaticInfo { get; init; } = [];
        }

        /// <summary>The write counters of each physical disk, and the disks' static information</summary>
        private record HighWriteActivityAlertDependencies
        {
            /// <summary>
            /// The high write activity check uses the newest and oldest of these samples per disk,
            /// so it needs at least two samples to see any growth.
            /// </summary>
            public IEnumerable<CollectionSample<PhysicalDiskDynamicInfo>> PhysicalDiskDynamicInfo { get; init; } = [];

            public IEnumerable<CollectionSample<PhysicalDiskStaticInfo>> PhysicalDiskStaticInfo { get; init; } = [];
        }

        #endregion
    }
}
