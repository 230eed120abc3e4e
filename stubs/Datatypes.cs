// Stand-in for the TechHub SDK: the disk telemetry datatypes that the host collects.
namespace Torritix.TechHub.Datatypes
{
    /// <summary>A SMART attribute: normalised value, its threshold and the raw value.</summary>
    public record SmartAttribute(int Normal, int Threshold, long RawValue);

    /// <summary>The SMART attributes of a disk that change over time.</summary>
    public record SmartDynamicInfo(SmartAttribute? RawReadErrorRate, SmartAttribute? SpinUpTime, SmartAttribute? ReallocSectorCount,
        SmartAttribute? ProgramEraseCycleCount, SmartAttribute? UnexpectedPowerLossCount, SmartAttribute? SsdWearOutIndicator,
        SmartAttribute? PercentageUsedEnduranceIndicator, SmartAttribute? WearLevelingCount, SmartAttribute? UsedReservedBlockCountTotal,
        SmartAttribute? UnusedReservedBlockCount);

    /// <summary>What SMART tells of a disk that does not change.</summary>
    public record SmartStaticInfo(string? Eppid, string? ModelName);

    /// <summary>The SMART log of an NVMe drive.</summary>
    public record SmartNvmeInfo(NvmeHealthInfo HealthInfo);

    /// <summary>The NVMe health information log: temperature in kelvin, percentages, times in seconds.</summary>
    public record NvmeHealthInfo(int? CompositeTemperature, int? AvailableSpare, int? AvailableSpareThreshold, int? PercentageUsed,
        long? TotalTimeForThermalManagementTemperature1, long? TotalTimeForThermalManagementTemperature2);

    /// <summary>The counters of a physical disk that change over time.</summary>
    public record PhysicalDiskDynamicInfo(long ByteWriteInMB);

    /// <summary>What the host tells of a physical disk that does not change.</summary>
    public record PhysicalDiskStaticInfo(string? Eppid);
}
