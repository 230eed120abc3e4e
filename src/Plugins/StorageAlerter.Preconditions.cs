/*
 * Checks each drive's SMART dynamic data against several alert rules and builds alert records for
 * qualifying drives. Each CheckPrecondition method reads only the first sample of every drive's
 * ordered sample sequence and returns true if at least one drive meets its rule. Most rules also
 * have a Preprocess overload that takes one drive's key and samples, looks up that drive's Eppid
 * in the static SMART info and copies the relevant values and parameters into an alert item
 * stamped with the current UTC time. Preprocess does not recheck the rule, so callers pair it with
 * drives that satisfy the matching precondition.
 */
namespace Torritix.TechHub.Plugins;

using Common;
using Common.Attributes;
using Common.Utilities.BaseClasses;
using Datatypes;
using Exceptions;
using Metadata;
using Sdk.Common.Identifiers;
using AnalyticsDatatypes;

public partial class StorageAlerter : BaseAlerterPlugin
{
    #region Alert - RawReadErrorRateCrossThreshold
    /// <summary>
    /// Qualifies a drive when both Normal and Threshold are positive and Normal is at or below
    /// Threshold, for example Normal 50 and Threshold 51 qualify while Normal 0 does not. A missing
    /// RawReadErrorRate makes the lifted comparisons false, so that drive is skipped.
    /// </summary>
    private bool CheckPreconditionRawReadErrorRateCrossThreshold(RawReadErrorRateCrossThresholdAlertDependencies dependencies)
    {
        // First() throws on an empty sample sequence, so every drive entry must hold at least one
        // sample.
        var preconditionMet = dependencies.SmartDynamicInfo.Any(kvp => kvp.Value.First().Data.RawReadErrorRate?.Normal > 0 && kvp.Value.First().Data.RawReadErrorRate?.Threshold > 0
            && kvp.Value.First().Data.RawReadErrorRate?.Normal <= kvp.Value.First().Data.RawReadErrorRate?.Threshold);
        return preconditionMet;
    }

    /// <summary>
    /// Eppid is null when no static entry has the same ItemId. RawReadErrorRate is read without a
    /// null check here, so it relies on the attribute being present, as the precondition requires.
    /// </summary>
    private AlertDatatypeItem<StorageRawReadErrorRateCrossThresholdAlert> Preprocess(RawReadErrorRateCrossThresholdAlertParameters parameters,
        RawReadErrorRateCrossThresholdAlertDependencies dependencies, KeyValuePair<ItemId, IOrderedEnumerable<CollectionSample<SmartDynamicInfo>>> kvp)
    {
        var alert = new StorageRawReadErrorRateCrossThresholdAlert
        {
            Eppid = dependencies.SmartStaticInfo.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.Eppid,
            RawReadErrorRateNormalized = kvp.Value.First().Data.RawReadErrorRate.Normal,
            RawReadErrorRateThreshold = kvp.Value.First().Data.RawReadErrorRate.Threshold
        };
        // The timestamp is the time the alert is built, not the time of the sample.
        return new AlertDatatypeItem<StorageRawReadErrorRateCrossThresholdAlert>(alert, kvp.Key, DateTimeOffset.UtcNow);
    }
    #endregion

    #region Alert - SpinUpTimeCrossThreshold
    /// <summary>
    /// Applies the same rule as the raw read error rate check to SpinUpTime: both values must be
    /// positive and Normal must not exceed Threshold.
    /// </summary>
    private bool CheckPreconditionSpinUpTimeCrossThreshold(SpinUpTimeCrossThresholdAlertDependencies dependencies)
    {
        var preconditionMet = dependencies.SmartDynamicInfo.Any(kvp => kvp.Value.First().Data.SpinUpTime?.Normal > 0 && kvp.Value.First().Data.SpinUpTime?.Threshold > 0
            && kvp.Value.First().Data.SpinUpTime?.Normal <= kvp.Value.First().Data.SpinUpTime?.Threshold);
        return preconditionMet;
    }
    #endregion

    #region Alert - ReallocatedSectorCountCrossThreshold
    private bool CheckPreconditionReallocatedSectorCountCrossThreshold(ReallocatedSectorCountCrossThresholdAlertParameters parameters,
        ReallocatedSectorCountCrossThresholdAlertDependencies dependencies)
    {
        // The padding widens the threshold, for example Normal 10, Threshold 8 and padding 5 give
        // 10 <= 13, so the drive qualifies even though Normal is above the raw threshold.
        var preconditionMet = dependencies.SmartDynamicInfo.Any(kvp => kvp.Value.First().Data.ReallocSectorCount?.Normal > 0
                                                                       && kvp.Value.First().Data.ReallocSectorCount?.Threshold > 0
                                                                       && kvp.Value.First().Data.ReallocSectorCount?.Normal <= kvp.Value.First().Data.ReallocSectorCount?.Threshold + parameters.ReallocSectorCountThresholdPadding);
        return preconditionMet;
    }

    private AlertDatatypeItem<StorageReallocatedSectorCountCrossThresholdAlert> Preprocess(ReallocatedSectorCountCrossThresholdAlertParameters parameters,
        ReallocatedSectorCountCrossThresholdAlertDependencies dependencies, KeyValuePair<ItemId, IOrderedEnumerable<CollectionSample<SmartDynamicInfo>>> kvp)
    {
        // The padding is stored with the alert so the reported values show how the comparison was
        // made.
        var alert = new StorageReallocatedSectorCountCrossThresholdAlert
        {
            Eppid = dependencies.SmartStaticInfo.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.Eppid,
            ReallocSectorCountNormalized = kvp.Value.First().Data.ReallocSectorCount.Normal,
            ReallocSectorCountThreshold = kvp.Value.First().Data.ReallocSectorCount.Threshold,
            ReallocSectorCountThresholdPadding = parameters.ReallocSectorCountThresholdPadding
        };
        return new AlertDatatypeItem<StorageReallocatedSectorCountCrossThresholdAlert>(alert, kvp.Key, DateTimeOffset.UtcNow);
    }
    #endregion

    #region Alert - HighProgramEraseCycleCount
    private bool CheckPreconditionHighProgramEraseCycleCount(HighProgramEraseCycleCountAlertParameters parameters, HighProgramEraseCycleCountAlertDependencies dependencies)
    {
        // The >= 0 test also rejects a missing attribute, because null compared with 0 is false;
        // it also keeps the ulong cast from wrapping a negative value. A drive with Normal 15 and
        // a parameter of 20 qualifies.
        var preconditionMet = dependencies.SmartDynamicInfo.Any(kvp => kvp.Value.First().Data.ProgramEraseCycleCount?.Normal >= 0
                                                                       && (ulong)(kvp.Value.First().Data.ProgramEraseCycleCount?.Normal ?? 0) <= parameters.HighProgramEraseCycleCountThresholdInNormalizedValue);
        return preconditionMet;
    }

    private AlertDatatypeItem<StorageHighProgramEraseCycleCountAlert> Preprocess(HighProgramEraseCycleCountAlertParameters parameters, HighProgramEraseCycleCountAlertDependencies dependencies,
        KeyValuePair<ItemId, IOrderedEnumerable<CollectionSample<SmartDynamicInfo>>> kvp)
    {
        // Eppid stays null when the static info has no entry for this drive.
        var eppid = dependencies.SmartStaticInfo.FirstOrDefault(ds => ds.ItemId == kvp.Key)?.Data.Eppid;
        var alert = new StorageHighProgramEraseCycleCountAlert
        {
            Eppid = eppid,
            HighProgramEraseCycleCountThresholdInNormalizedValue = parameters.HighProgramEraseCycleCountThresholdInNormalizedValue,
            ProgramEraseCycleCountInNormalizedValue = (ulong?)kvp.Value.First().Data.ProgramEraseCycleCount.Normal
        };
        return new AlertDatatypeItem<StorageHighProgramEraseCycleCountAlert>(alert, kvp.Key, DateTimeOffset.UtcNow);
    }
    #endregion

    #region Alert - HighReservedBlockCounts
    private bool CheckPreconditionHighReservedBlockCounts(HighReservedBlockCountsAlertParameters parameters,
        HighReservedBlockCountsAlertDependencies dependencies)
    {
        // Three conditions must all hold: Normal within 0 to 100 inclusive, and RawValue within
        // TripOnValue and ExtremeLimitValue inclusive. With TripOnValue 10 and ExtremeLimitValue
        // 1000, a raw value of 50 qualifies but 5 or 5000 does not; a missing attribute fails
        // every test.
        var preconditionMet = dependencies.SmartDynamicInfo.Any(kvp => kvp.Value.First().Data.ReallocSectorCount?.Normal is >= 0 and <= 100
                                                                       && ((ulong?)kvp.Value.First().Data.ReallocSectorCount?.RawValue) >= parameters.HighReservedBlockCounts.TripOnValue
                                                                       && ((ulong?)kvp.Value.First().Data.ReallocSectorCount?.RawValue) <= parameters.HighReservedBlockCounts.ExtremeLimitValue);
        return preconditionMet;
    }

    private AlertDatatypeItem<StorageHighReservedBlocksAlert> Preprocess(HighReservedBlockCountsAlertParameters parameters,
        HighReservedBlockCountsAlertDependencies dependencies, KeyValuePair<ItemId, IOrderedEnumerable<CollectionSample<SmartDynamicInfo>>> kvp)
    {
        // Unlike the other alerts, this one reports the raw reallocated sector count rather than
        // the normalized value, matching what the precondition compared.
        var alert = new StorageHighReservedBlocksAlert
        {
            TripOnValue = parameters.HighReservedBlockCounts.TripOnValue,
            ExtremeLimitValue = parameters.HighReservedBlockCounts.ExtremeLimitValue,
            Eppid = dependencies.SmartStaticInfo.FirstOrDefault(ds => ds.ItemId == kvp.Key)?.Data.Eppid,
            ReallocatedSectorCount = kvp.Value.First().Data.ReallocSectorCount?.RawValue
        };
        return new AlertDatatypeItem<StorageHighReservedBlocksAlert>(alert, kvp.Key, DateTimeOffset.UtcNow);
    }
    #endregion

    #region Alert - HighUnexpectedPowerLossCount
    private bool CheckPreconditionHighUnexpectedPowerLossCount(HighUnexpectedPowerLossCountAlertParameters parameters, HighUnexpectedPowerLossCountAlertDependencies dependencies)
    {
        // A missing threshold aborts the whole check before any drive is examined, instead of
        // letting every lifted comparison silently return false.
        if (!parameters.HighUnexpectedPowerLossCountThreshold.HasValue)
        {
            throw new DtpExceptionOutputException("HighUnexpectedPowerLossCountThreshold parameter is null or has no value.");
        }

        // Compares the normalized value, not a raw count, with the threshold; Normal 3 against a
        // threshold of 5 qualifies, and a missing attribute fails the >= 0 test.
        var preconditionMet = dependencies.SmartDynamicInfo.Any(kvp => kvp.Value.First().Data.UnexpectedPowerLossCount?.Normal >= 0
                                                                       && (ulong?)(kvp.Value.First().Data.UnexpectedPowerLossCount?.Normal) <= parameters.HighUnexpectedPowerLossCountThreshold);
        return preconditionMet;
    }

    private AlertDatatypeItem<StorageHighUnexpectedPowerLossCountAlert> Preprocess(HighUnexpectedPowerLossCountAlertParameters parameters,
        HighUnexpectedPowerLossCountAlertDependencies dependencies, KeyValuePair<ItemId, IOrderedEnumerable<CollectionSample<SmartDynamicInfo>>> kvp)
    {
        // The count stored here is the normalized value cast to ulong, the same value the
        // precondition compared.
        var alert = new StorageHighUnexpectedPowerLossCountAlert
        {
            Eppid = dependencies.SmartStaticInfo.FirstOrDefault(ds => ds.ItemId == kvp.Key)?.Data.Eppid,
            HighUnexpectedPowerLossCountThreshold = parameters.HighUnexpectedPowerLossCountThreshold,
            UnexpectedPowerLossCount = (ulong?)kvp.Value.First().Data.UnexpectedPowerLossCount?.Normal
        };
        return new AlertDatatypeItem<StorageHighUnexpectedPowerLossCountAlert>(alert, kvp.Key, DateTimeOffset.UtcNow);
    }
    #endregion

    #region Alert - SSDWearOutIndicatorCrossThreshold
    private bool CheckPreconditionSSDWearOutIndicatorCrossThreshold(SSDWearOutIndicatorCrossThresholdAlertParameters parameters,
        SSDWearOutIndicatorCrossThresholdAlertDependencies dependencies)
    {
        // Follows the reallocated sector rule: both values positive and Normal at or below
        // Threshold plus padding, for example Normal 5, Threshold 10 and padding 0 qualify.
        var preconditionMet = dependencies.SmartDynamicInfo.Any(kvp =>
            kvp.Value.First().Data.SsdWearOutIndicator?.Normal > 0
            && kvp.Value.First().Data.SsdWearOutIndicator?.Threshold > 0
            && kvp.Value.First().Data.SsdWearOutIndicator?.Normal <= kvp.Value.First().Data.SsdWearOutIndicator?.Threshold + parameters.SsdWearOutIndicatorThresholdPadding);
        return preconditionMet;
    }

    private AlertDatatypeItem<StorageSsdWearOutIndicatorCrossThresholdAlert> Preprocess(SSDWearOutIndicatorCrossThresholdAlertParameters parameters,
        SSDWearOutIndicatorCrossThresholdAlertDependencies dependencies, KeyValuePair<ItemId, IOrderedEnumerable<CollectionSample<SmartDynamicInfo>>> kvp)
    {
        // The endurance field comes from a separate attribute that the precondition never checks;
        // it is null when that attribute is absent, while SsdWearOutIndicator itself is read
        // without a null check.
        var alert = new StorageSsdWearOutIndicatorCrossThresholdAlert
        {
            Eppid = dependencies.SmartStaticInfo.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.Eppid,
            SsdWearOutIndicatorNormalized = kvp.Value.First().Data.SsdWearOutIndicator.Normal,
            SsdWearOutIndicatorThreshold = kvp.Value.First().Data.SsdWearOutIndicator.Threshold,
            SsdWearOutIndicatorThresholdPadding = parameters.SsdWearOutIndicatorThresholdPadding,
            SsdWearOutIndicatorPercentageUsedEnduranceMethod = kvp.Value.First().Data.PercentageUsedEnduranceIndicator?.Normal
        };
        return new AlertDatatypeItem<StorageSsdWearOutIndicatorCrossThresholdAlert>(alert, kvp.Key, DateTimeOffset.UtcNow);
    }
    #endregion
}
