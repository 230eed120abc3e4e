// Stand-in for the TechHub SDK: the health levels and the alert payloads that the plug-in reports.
namespace Torritix.TechHub.AnalyticsDatatypes
{
    /// <summary>How bad a health finding is, from least to most.</summary>
    public enum HealthStatusLevel
    {
        Normal,
        Warning,
        Critical
    }

    public class StorageReliabilityAlert
    {
        public string? Eppid { get; set; }
        public HealthStatusLevel StatusLevel { get; set; }
        public int? AvailableSpareSpace { get; set; }
        public int? PercentageUsed { get; set; }
    }

    public class StorageThermalHealthStatusAlert
    {
        public string? Eppid { get; set; }
        public HealthStatusLevel StatusLevel { get; set; }
        public double CompositeTemperature { get; set; }
        public double WeeklyTTTMTPercentage { get; set; }
    }

    public class StorageSpinUpTimeCrossThresholdAlert
    {
        public string? Eppid { get; set; }
        public int SpinUpTimeNormalized { get; set; }
        public int SpinUpTimeThreshold { get; set; }
    }

    public class StorageRawReadErrorRateCrossThresholdAlert
    {
        public string? Eppid { get; set; }
        public int RawReadErrorRateNormalized { get; set; }
        public int RawReadErrorRateThreshold { get; set; }
    }

    public class StorageReallocatedSectorCountCrossThresholdAlert
    {
        public string? Eppid { get; set; }
        public int ReallocSectorCountNormalized { get; set; }
        public int ReallocSectorCountThreshold { get; set; }
        public int ReallocSectorCountThresholdPadding { get; set; }
    }

    public class StorageHighProgramEraseCycleCountAlert
    {
        public string? Eppid { get; set; }
        public ulong HighProgramEraseCycleCountThresholdInNormalizedValue { get; set; }
        public ulong? ProgramEraseCycleCountInNormalizedValue { get; set; }
    }

    public class StorageHighReservedBlocksAlert
    {
        public ulong TripOnValue { get; set; }
        public ulong ExtremeLimitValue { get; set; }
        public string? Eppid { get; set; }
        public long? ReallocatedSectorCount { get; set; }
    }

    public class StorageHighUnexpectedPowerLossCountAlert
    {
        public string? Eppid { get; set; }
        public ulong? HighUnexpectedPowerLossCountThreshold { get; set; }
        public ulong? UnexpectedPowerLossCount { get; set; }
    }

    public class StorageSsdWearOutIndicatorCrossThresholdAlert
    {
        public string? Eppid { get; set; }
        public int SsdWearOutIndicatorNormalized { get; set; }
        public int SsdWearOutIndicatorThreshold { get; set; }
        public int SsdWearOutIndicatorThresholdPadding { get; set; }
        public int? SsdWearOutIndicatorPercentageUsedEnduranceMethod { get; set; }
    }

    public class StorageHighWearLevelingCountAlert
    {
        public string? Eppid { get; set; }
        public string? ModelName { get; set; }
        public long HighWearLevelingCountThreshold { get; set; }
        public long HighWearLevelingCountCeiling { get; set; }
        public long? CurrentHighWearLevelingCount { get; set; }
    }

    public class StorageHighWriteActivityAlert
    {
        public string? Eppid { get; set; }
        public long CurrentByteWriteInMB { get; set; }
        public long PreviousByteWriteInMB { get; set; }
        public double WriteThresholdInGb { get; set; }
    }

    public class StorageHighReservedBlockCountsAlert
    {
        public string? Eppid { get; set; }
        public string? ModelName { get; set; }
        public long UsedReservedBlockCount { get; set; }
        public long UnusedReservedBlockCount { get; set; }
        public float UsedReservedBlockCountRatioThreshold { get; set; }
    }
}
