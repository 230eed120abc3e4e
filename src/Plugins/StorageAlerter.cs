using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Analyzes System Support Assist Storage Data
    /// </summary>
    public partial class StorageAlerter : BaseAlerterPlugin
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="agent"></param>
        public StorageAlerter(IAgent agent) : this()
        {
        }

        #region Alerts

        /// <summary>
        /// Evaluates whether or not to report a StorageReliabilityAlert
        /// The summarized alert content to report
        /// </summary>
        /// <param name="itemId">The item identifier for which the evaluation is to be made - could be a specific server identifier or 'All' (for master collections) </param>
        /// <param name="parameters">The parameters supplied for evaluation (configured using the Parameters configuration of each plugin</param>
        /// <param name="dependencies">The telemetry and analytics data required for the evaluation</param>
        /// <param name="ct">The optional trigger for cancelling the execution </param>
        [AlertMethod]
        private List<AlertDatatypeItem<StorageReliabilityAlert>> EvaluateReliabilityAlert(ItemId itemId, ReliabilityAlertParameters parameters, ReliabilityAlertDependencies dependencies, CancellationToken ct)
        {
            // No NVMe samples at all is an error rather than an empty result.
            if (dependencies.SmartNvmeInfo.Any() != true)
            {
                throw new InsufficientAnalyticsDependenciesException(nameof(dependencies.SmartNvmeInfo));
            }

            // Keeps only the newest sample of each disk.
            var nvmes = dependencies.SmartNvmeInfo
                .GroupBy(s => s.ItemId)
                .Select(group => group.OrderByDescending(smart => smart.Timestamp).First());

            // A specific item narrows the result to that disk. Otherwise every disk is evaluated.
            if (itemId.IsSpecific)
            {
                nvmes = nvmes.Where(sn => sn.ItemId == itemId);
            }

            return nvmes.Where(sn => CrossAlertThreshold(sn.Data.HealthInfo))
            .Select(sn =>
            {
                // Null when the disk has no static SMART record.
                var eppid = dependencies.SmartStaticInfo.FirstOrDefault(ss => ss.ItemId == sn.ItemId)?.Data.Eppid;
                return new AlertDatatypeItem<StorageReliabilityAlert>(
                    new StorageReliabilityAlert()
                    {
                        Eppid = eppid,
                        StatusLevel = EvaluateReliabilityStatusLevel(sn.Data.HealthInfo),
                        AvailableSpareSpace = sn.Data.HealthInfo.AvailableSpare,
                        PercentageUsed = sn.Data.HealthInfo.PercentageUsed,
                    },
                    sn.ItemId,
                    DateTimeOffset.UtcNow);
            })
            .ToList();
        }

        /// <summary>
        /// Evaluates whether or not to report a SpinUpTimeCrossThreshold alert
        /// </summary>
        /// <param name="itemId">The item identifier for which the evaluation is to be made - could be a specific server identifier or 'All' (for master collections)</param>
        /// <param name="parameters">The parameters supplied for evaluation (configured using the Parameters configuration of each plugin)</param>
        /// <param name="dependencies">The telemetry and analytics data required for the evaluation</param>
        /// <param name="ct">The optional trigger for cancelling the execution</param>
        [AlertMethod]
        private List<AlertDatatypeItem<StorageSpinUpTimeCrossThresholdAlert>> EvaluateSpinUpTimeCrossThresholdAlert(ItemId itemId, SpinUpTimeCrossThresholdParameters parameters, SpinUpTimeCrossThresholdAlertDependencies dependencies, CancellationToken ct)
        {
            // Unlike CheckPreconditionSpinUpTimeCrossThreshold, this filter does not exclude
            // zeros: normalized 0 with threshold 0 alerts. A missing SpinUpTime makes the lifted
            // comparison false, so that disk is skipped.
            if (dependencies.SmartDynamicInfo.Any() != true)
            {
                throw new InsufficientAnalyticsDependenciesException(nameof(dependencies.SmartDynamicInfo));
            }

            return dependencies.SmartDynamicInfo
                .Where(kvp => kvp.Value.First().Data.SpinUpTime?.Normal <= kvp.Value.First().Data.SpinUpTime?.Threshold)
                .Select(kvp =>
                {
                    // Attempt to find the corresponding SmartStaticInfo based on the key
                    var eppid = dependencies.SmartStaticInfo.FirstOrDefault(ss => ss.ItemId == kvp.Key)?.Data.Eppid;

                    return new AlertDatatypeItem<StorageSpinUpTimeCrossThresholdAlert>(
                new StorageSpinUpTimeCrossThresholdAlert()
                {
                    Eppid = eppid,
                    SpinUpTimeNormalized = kvp.Value.First().Data.SpinUpTime.Normal,
                    SpinUpTimeThreshold = kvp.Value.First().Data.SpinUpTime.Threshold,
                },
                kvp.Key,
                DateTimeOffset.UtcNow);
                }).ToList();
        }

        /// <summary>
        /// Evaluates whether or not to report a StorageThermalHealthStatusAlert
        /// </summary>
        /// <param name="itemId">The item identifier for which the evaluation is to be made - could be a specific server identifier or 'All' (for master collections)</param>
        /// <param name="parameters">The parameters supplied for evaluation (configured using the Parameters configuration of each plugin)</param>
        /// <param name="dependencies">The telemetry and analytics data required for the evaluation</param>
        /// <param name="ct">The optional trigger for cancelling the execution</param>
        [AlertMethod]
        private List<AlertDatatypeItem<StorageThermalHealthStatusAlert>> EvaluateThermalHealthStatusAlert(ItemId itemId, ThermalHealthStatusAlertParameters parameters, ThermalHealthStatusAlertDependencies dependencies, CancellationToken ct)
        {
            // Unpacks through the record's Deconstruct.
            var (smartNvmeInfo, smartStaticInfo) = dependencies;
            if (smartNvmeInfo.Any() != true)
            {
                throw new InsufficientAnalyticsDependenciesException(nameof(dependencies.SmartNvmeInfo));
            }

            // Oldest first, so First() is the start of the window and Last() the end. The
            // percentage always divides by a full week, whatever span the samples actually cover.
            // A disk with a single sample gives 0 percent.
            var weeks = smartNvmeInfo
                .GroupBy(s => s.ItemId)
                .Select(group => group.OrderBy(smart => smart.Timestamp).ToList());

            if (itemId.IsSpecific)
            {
                weeks = weeks.Where(week => week.First().ItemId == itemId);
            }

            return weeks.Where(week => CrossAlertThreshold(week.First().Data.HealthInfo, week.Last().Data.HealthInfo))
            .Select(week =>
            {
                var (infoDay1, infoDay7) = (week.First().Data.HealthInfo, week.Last().Data.HealthInfo);
                return new AlertDatatypeItem<StorageThermalHealthStatusAlert>(
                    new StorageThermalHealthStatusAlert()
                    {
                        Eppid = smartStaticInfo.FirstOrDefault(ss => ss.ItemId == week.First().ItemId)?.Data.Eppid,
                        StatusLevel = EvaluateThermalHealthStatusLevel(infoDay1, infoDay7),
                        CompositeTemperature = KelvinToCelsius(infoDay7.CompositeTemperature ?? 0),
                        WeeklyTTTMTPercentage = WeeklyTTTMTPercentage(infoDay1, infoDay7),
                    },
                    week.First().ItemId,
                    DateTimeOffset.UtcNow);
            })
            .ToList();
        }

        #endregion

        #region Reliability Methods
        /// <summary>
        /// Evaluate whether the reliability status level reaches the warning level.
        /// </summary>
        /// <param name="info">Health information of the drive</param>
        /// <returns>true if the reliability level is warning or higher.  false otherwise</returns>
        private static bool CrossAlertThreshold(NvmeHealthInfo info)
        {
            return EvaluateReliabilityStatusLevel(info) >= HealthStatusLevel.Warning;
        }

        /// <summary>
        /// Evaluate the reliability components and give back a level
        /// </summary>
        /// <param name="info">Health information of the drive</param>
        /// <returns>Critical when the available spare is below the drive's spare threshold, Warning when its rated endurance is used up, Normal otherwise</returns>
        private static HealthStatusLevel EvaluateReliabilityStatusLevel(NvmeHealthInfo info)
        {
            // Checked first, so a spare below its threshold gives Critical even when
            // PercentageUsed is 100 or more. Example: spare 5 with threshold 10 is Critical.
            if (info.AvailableSpare < info.AvailableSpareThreshold)
            {
                return HealthStatusLevel.Critical;
            }

            // PercentageUsed can exceed 100, and >= treats every such value as Warning.
            return info.PercentageUsed >= 100 ? HealthStatusLevel.Warning : HealthStatusLevel.Normal;
        }
        #endregion

        #region Thermal Methods
        /// <summary>
        /// Evaluate whether the thermal health status level reaches the warning level.
        /// </summary>
        /// <param name="infoDay1">Health information of the first day</param>
        /// <param name="infoDay7">Health information of the seventh day</param>
        /// <returns>true if the thermal level is warning or higher.  false otherwise</returns>
        private static bool CrossAlertThreshold(NvmeHealthInfo infoDay1, NvmeHealthInfo infoDay7)
        {
            return EvaluateThermalHealthStatusLevel(infoDay1, infoDay7) >= HealthStatusLevel.Warning;
        }

        /// <summary>
        /// Evaluate the thermal components and give back a level
        /// </summary>
        /// <param name="infoDay1"></param>
        /// <param name="infoDay7"></param>
        /// <returns></returns>
        private static HealthStatusLevel EvaluateThermalHealthStatusLevel(NvmeHealthInfo infoDay1, NvmeHealthInfo infoDay7)
        {
            // Above 80 and below 87 °C, the result is Warning at 0.5 percent or less and otherwise
            // Critical. At 87 °C or more it is Critical. At 80 °C or less it is Normal at 0.5
            // percent or less and otherwise Critical. Examples: 85 °C with 0.3% is Warning, 85 °C
            // with 1% is Critical, 60 °C with 1% is Critical.
            var celsius = KelvinToCelsius(infoDay7.CompositeTemperature ?? 0);
            if (celsius > 80 && celsius < 87)
            {
                if (WeeklyTTTMTPercentage(infoDay1, infoDay7) <= 0.5)
                {
                    return HealthStatusLevel.Warning;
                }
            }
            else if (celsius >= 87)
            {
                return HealthStatusLevel.Critical;
            }
            else if (WeeklyTTTMTPercentage(infoDay1, infoDay7) <= 0.5)
            {
                return HealthStatusLevel.Normal;
            }

            // Reached for the 80–87 °C band, and for 80 °C or below, when the percentage is above
            // 0.5. Both cases give Critical.
            if (WeeklyTTTMTPercentage(infoDay1, infoDay7) > 0.5)
            {
                return HealthStatusLevel.Critical;
            }
            else
            {
                return HealthStatusLevel.Normal;
            }
        }

        /// <summary>
        /// Convert a temperature in kelvin to degrees Celsius
        /// </summary>
        /// <param name="kelvin">The temperature in kelvin</param>
        /// <returns>The temperature in degrees Celsius</returns>
        private static double KelvinToCelsius(double kelvin)
        {
            // Example: 353.15 K is 80 °C.
            return kelvin - 273.15;
        }

        /// <summary>
        /// The share of a week that the drive spent at its thermal management temperatures, in percent
        /// </summary>
        /// <param name="infoDay1">Health information of the first day</param>
        /// <param name="infoDay7">Health information of the seventh day</param>
        /// <returns>The growth of the time at thermal management temperatures 1 and 2 over 604,800 seconds, times 100</returns>
        private static double WeeklyTTTMTPercentage(NvmeHealthInfo infoDay1, NvmeHealthInfo infoDay7)
        {
            // The growth of both thermal management timers between the first and last sample, with
            // a missing timer counted as 0.
            var seconds = (infoDay7.TotalTimeForThermalManagementTemperature1 ?? 0) + (infoDay7.TotalTimeForThermalManagementTemperature2 ?? 0)
                - (infoDay1.TotalTimeForThermalManagementTemperature1 ?? 0) - (infoDay1.TotalTimeForThermalManagementTemperature2 ?? 0);
            // The double literal forces floating-point division. Example: 3024 s / 604800 × 100 =
            // 0.5 percent, exactly the Warning limit.
            return seconds / 604800.0 * 100;
        }

        #endregion
    }
}
