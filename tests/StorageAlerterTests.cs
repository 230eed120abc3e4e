/*
 * Runs the storage alerter through Host.Round the same way the example host does. Each round's
 * JSON is built from the shared Parameters block and from samples made by the helpers below. Tests
 * pick reports by alert id, which is either the name of an [AlertMethod] or the id given to
 * AddAlert. A report with a payload means raised, one with neither payload nor error means
 * cleared, and one with an error means the run failed. Tests that call Round twice rely on the
 * plug-in keeping its raised alerts between rounds.
 */
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Plugins;

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>Each alert through the host's round, on a plug-in started as the host starts it.</summary>
    public class StorageAlerterTests
    {
        /// <summary>
        /// Keyed by the parameter record names, since Host looks each type up by its Name. A
        /// parameters type that is missing here, such as ReliabilityAlertParameters, is
        /// deserialised from an empty object, so its values take their defaults.
        /// </summary>
        private const string Parameters = """
            { "HighWriteActivityAlertParameters": { "WriteThresholdInGb": 1.5 },
              "HighWearLevelingCountAlertParameters": { "HighWearLevelingCountThreshold": 3000, "HighWearLevelingCountCeiling": 10000, "DiskModelNameContains": [ "SSDSC2KB" ] },
              "HighReservedBlockCountsAlertParameters": { "UsedReservedBlockCountRatioThreshold": 1.0, "HighReservedBlockCounts": { "TripOnValue": 100, "ExtremeLimitValue": 1000 } },
              "ReallocatedSectorCountCrossThresholdAlertParameters": { "ReallocSectorCountThresholdPadding": 5 },
              "HighProgramEraseCycleCountAlertParameters": { "HighProgramEraseCycleCountThresholdInNormalizedValue": 10 },
              "HighUnexpectedPowerLossCountAlertParameters": { "HighUnexpectedPowerLossCountThreshold": 5 },
              "SSDWearOutIndicatorCrossThresholdAlertParameters": { "SsdWearOutIndicatorThresholdPadding": 5 } }
            """;

        /// <summary>
        /// xUnit creates a new test class instance for each test, so every test starts with a fresh
        /// plugin and nothing raised; only rounds within one test share state.
        /// </summary>
        private readonly StorageAlerter plugin = new(new Agent());

        /// <summary>
        /// Puts the fixed parameters and the samples fragment, whose datatype arrays are keyed by
        /// datatype name, together into one round's JSON.
        /// </summary>
        private List<AlertReport> Round(string samples) => Host.Round(plugin, $$"""{ "Parameters": {{Parameters}}, "Samples": { {{samples}} } }""");

        /// <summary>
        /// The day only orders a disk's samples, because the base class groups them per disk,
        /// newest first. Fields left out of data deserialise to null or zero.
        /// </summary>
        private static string Sample(string id, string data, string day = "07") =>
            $$"""{ "ItemId": { "Id": "{{id}}" }, "Timestamp": "2026-12-{{day}}T00:00:00Z", "Data": { {{data}} } }""";

        /// <summary>
        /// Wraps the health fields in the HealthInfo object that SmartNvmeInfo holds.
        /// </summary>
        private static string Nvme(string id, string health, string day = "07") => Sample(id, $$""" "HealthInfo": { {{health}} } """, day);

        /// <summary>
        /// Keeps only reports that carry a payload, which leaves out clears and errors.
        /// </summary>
        private static List<string> Raised(List<AlertReport> reports, string alertId) =>
            reports.Where(r => r.AlertId == alertId && r.Payload != null).Select(r => r.ItemId.Id).ToList();

        [Fact]
        public void HighWriteActivityReportsADiskThatWroteItsThresholdOrMore()
        {
            // ssd1 writes 2536 - 1000 = 1536 MB between its two samples and hdd1 writes 1635 - 100
            // = 1535 MB. These straddle 1.5 × 1024 = 1536 MB, so the test expects exactly reaching
            // the threshold to count.
            var reports = Round($$"""
                "PhysicalDiskDynamicInfo": [ {{Sample("ssd1", "\"ByteWriteInMB\": 1000", "01")}}, {{Sample("ssd1", "\"ByteWriteInMB\": 2536", "02")}},
                    {{Sample("hdd1", "\"ByteWriteInMB\": 100", "01")}}, {{Sample("hdd1", "\"ByteWriteInMB\": 1635", "02")}} ]
                """);

            Assert.Equal(["ssd1"], Raised(reports, "EvaluateHighWriteActivityAlert"));
        }

        [Fact]
        public void HighWearLevelingCountReportsOnlyListedModels()
        {
            // Both disks have a raw count of 3500, inside the 3000 to 10000 range, so only the
            // model decides: ssd1's name contains SSDSC2KB and ssd2's does not.
            var reports = Round($$"""
                "SmartStaticInfo": [ {{Sample("ssd1", "\"ModelName\": \"INTEL SSDSC2KB480G8\"")}}, {{Sample("ssd2", "\"ModelName\": \"SAMSUNG MZ7LH480\"")}} ],
                "SmartDynamicInfo": [ {{Sample("ssd1", "\"WearLevelingCount\": { \"RawValue\": 3500 }")}}, {{Sample("ssd2", "\"WearLevelingCount\": { \"RawValue\": 3500 }")}} ]
                """);

            Assert.Equal(["ssd1"], Raised(reports, "EvaluateHighWearLevelingCountAlert"));
        }

        [Fact]
        public void NvmeReliabilityReportsASpareBelowItsThresholdAsCritical()
        {
            // nvme1 has 5 spare against a threshold of 10. Assert.Single allows only one report
            // for this alert, so nvme2 must raise nothing.
            var reports = Round($$"""
                "SmartNvmeInfo": [ {{Nvme("nvme1", "\"AvailableSpare\": 5, \"AvailableSpareThreshold\": 10, \"PercentageUsed\": 40")}},
                    {{Nvme("nvme2", "\"AvailableSpare\": 100, \"AvailableSpareThreshold\": 10, \"PercentageUsed\": 3")}} ]
                """);

            var report = Assert.Single(reports, r => r.AlertId == "EvaluateReliabilityAlert");
            Assert.Equal("nvme1", report.ItemId.Id);
            Assert.Equal(HealthStatusLevel.Critical, ((StorageReliabilityAlert)report.Payload!).StatusLevel);
        }

        [Fact]
        public void ReliabilityLevelPutsTheSpareBeforeTheEnduranceUsed()
        {
            // spent is below its spare threshold and worn is not, while both have used 100 of
            // their endurance, so the spare is what sets Critical rather than Warning. fine has
            // its spare equal to its threshold and 99 used, and is expected to raise nothing.
            var reports = Round($$"""
                "SmartNvmeInfo": [ {{Nvme("spent", "\"AvailableSpare\": 5, \"AvailableSpareThreshold\": 10, \"PercentageUsed\": 100")}},
                    {{Nvme("worn", "\"AvailableSpare\": 50, \"AvailableSpareThreshold\": 10, \"PercentageUsed\": 100")}},
                    {{Nvme("fine", "\"AvailableSpare\": 10, \"AvailableSpareThreshold\": 10, \"PercentageUsed\": 99")}} ]
                """);

            var levels = reports.Where(r => r.AlertId == "EvaluateReliabilityAlert")
                .ToDictionary(r => r.ItemId.Id, r => ((StorageReliabilityAlert)r.Payload!).StatusLevel);
            Assert.Equal(new Dictionary<string, HealthStatusLevel> { ["spent"] = HealthStatusLevel.Critical, ["worn"] = HealthStatusLevel.Warning }, levels);
        }

        /// <summary>
        /// Builds two samples of one drive at the same temperature. Both give the first thermal
        /// management time as 1000, and only the later sample gives the second counter, set to the
        /// seconds passed in, so that counter is the only one that differs across the pair.
        /// </summary>
        private static string Week(string id, int kelvin, long secondsAtThermalManagement) =>
            Nvme(id, $"\"CompositeTemperature\": {kelvin}, \"TotalTimeForThermalManagementTemperature1\": 1000", "01") + ", "
            + Nvme(id, $"\"CompositeTemperature\": {kelvin}, \"TotalTimeForThermalManagementTemperature1\": 1000, \"TotalTimeForThermalManagementTemperature2\": {secondsAtThermalManagement}");

        [Fact]
        public void ThermalHealthStatusReportsAHotDriveButNotACoolOne()
        {
            // Only nvme1 has static SMART information, and the test expects the payload's Eppid to
            // come from it.
            var reports = Round($$"""
                "SmartStaticInfo": [ {{Sample("nvme1", "\"Eppid\": \"EPPID-NVME1\"")}} ],
                "SmartNvmeInfo": [ {{Week("nvme1", 363, 0)}}, {{Week("nvme2", 310, 0)}} ]
                """);

            var report = Assert.Single(reports, r => r.AlertId == "EvaluateThermalHealthStatusAlert");
            var alert = (StorageThermalHealthStatusAlert)report.Payload!;
            Assert.Equal(("nvme1", "EPPID-NVME1"), (report.ItemId.Id, alert.Eppid));
            // 363 K minus 273.15 gives 89.85, so the payload carries the temperature in Celsius.
            Assert.Equal(89.85, alert.CompositeTemperature, 6);
        }

        [Fact]
        public void ThermalLevelWeighsTemperatureAndWeeklyTimeAtThermalManagement()
        {
            // 361 K is 87.85 °C, 354 K is 80.85 °C and 300 K is 26.85 °C. The 3000 and 3100
            // seconds straddle the expected boundary for time at thermal management: 3100 alone
            // makes a cool drive Critical and lifts a warm one from Warning to Critical, while
            // cool at 3000 gets no report.
            var reports = Round($$"""
                "SmartNvmeInfo": [ {{Week("hot", 361, 0)}}, {{Week("warm", 354, 3000)}}, {{Week("warmAndBusy", 354, 3100)}},
                    {{Week("coolAndBusy", 300, 3100)}}, {{Week("cool", 300, 3000)}} ]
                """);

            var levels = reports.Where(r => r.AlertId == "EvaluateThermalHealthStatusAlert")
                .ToDictionary(r => r.ItemId.Id, r => ((StorageThermalHealthStatusAlert)r.Payload!).StatusLevel);
            Assert.Equal(new Dictionary<string, HealthStatusLevel>
            {
                ["hot"] = HealthStatusLevel.Critical,
                ["warm"] = HealthStatusLevel.Warning,
                ["warmAndBusy"] = HealthStatusLevel.Critical,
                ["coolAndBusy"] = HealthStatusLevel.Critical
            }, levels);
        }

        [Fact]
        public void SpinUpTimeReportsACrossedHddButNotAHealthyHddOrAnSsd()
        {
            // hdd1's normalised 20 is below its threshold of 21 and hdd2's 97 is well above it.
            // ssd1 has no SpinUpTime attribute, so that attribute is null.
            var reports = Round($$"""
                "SmartDynamicInfo": [ {{Sample("hdd1", "\"SpinUpTime\": { \"Normal\": 20, \"Threshold\": 21 }")}},
                    {{Sample("hdd2", "\"SpinUpTime\": { \"Normal\": 97, \"Threshold\": 21 }")}}, {{Sample("ssd1", "\"WearLevelingCount\": { \"RawValue\": 1 }")}} ]
                """);

            Assert.Equal(["hdd1"], Raised(reports, "EvaluateSpinUpTimeCrossThresholdAlert"));
        }

        [Fact]
        public void HighReservedBlockCountsIsRaisedThenClearedOnTheAgentStartedPlugin()
        {
            // Read as used over unused, 60/40 gives 1.5, above the 1.0 threshold, while 30/70
            // gives about 0.43, below it.
            var first = Round($$"""
                "SmartDynamicInfo": [ {{Sample("ssd1", "\"UsedReservedBlockCountTotal\": { \"RawValue\": 60 }, \"UnusedReservedBlockCount\": { \"RawValue\": 40 }")}} ]
                """);
            var second = Round($$"""
                "SmartDynamicInfo": [ {{Sample("ssd1", "\"UsedReservedBlockCountTotal\": { \"RawValue\": 30 }, \"UnusedReservedBlockCount\": { \"RawValue\": 70 }")}} ]
                """);

            // The second round reports the same disk with neither payload nor error, which is a
            // clear; it depends on the raised entry kept from the first round.
            Assert.Equal(["ssd1"], Raised(first, "StorageHighReservedBlockCounts"));
            var cleared = Assert.Single(second, r => r.AlertId == "StorageHighReservedBlockCounts");
            Assert.Equal(("ssd1", null, null), (cleared.ItemId.Id, cleared.Payload, cleared.Error));
        }

        /// <summary>
        /// Each row pairs a disk that meets the alert's condition with one that misses it.
        /// Reallocated 41 equals 36 plus the 5 padding and 42 does not. Program/erase 10 meets its
        /// threshold of 10 and 11 does not. Reserved blocks raw 1000 equals ExtremeLimitValue and
        /// 1001 is past it. Power loss 5 meets its threshold of 5 and 6 does not.
        /// </summary>
        [Theory]
        [InlineData("StorageRawReadErrorRateCrossThreshold", "\"RawReadErrorRate\": { \"Normal\": 40, \"Threshold\": 44 }", "\"RawReadErrorRate\": { \"Normal\": 100, \"Threshold\": 44 }")]
        [InlineData("StorageReallocatedSectorCountCrossThreshold", "\"ReallocSectorCount\": { \"Normal\": 41, \"Threshold\": 36 }", "\"ReallocSectorCount\": { \"Normal\": 42, \"Threshold\": 36 }")]
        [InlineData("StorageHighProgramEraseCycleCount", "\"ProgramEraseCycleCount\": { \"Normal\": 10 }", "\"ProgramEraseCycleCount\": { \"Normal\": 11 }")]
        [InlineData("StorageHighReservedBlocks", "\"ReallocSectorCount\": { \"Normal\": 100, \"RawValue\": 1000 }", "\"ReallocSectorCount\": { \"Normal\": 100, \"RawValue\": 1001 }")]
        [InlineData("StorageHighUnexpectedPowerLossCount", "\"UnexpectedPowerLossCount\": { \"Normal\": 5 }", "\"UnexpectedPowerLossCount\": { \"Normal\": 6 }")]
        [InlineData("StorageSsdWearOutIndicatorCrossThreshold", "\"SsdWearOutIndicator\": { \"Normal\": 6, \"Threshold\": 10 }", "\"SsdWearOutIndicator\": { \"Normal\": 99, \"Threshold\": 10 }")]
        public void PreconditionAlertIsRaisedOnTheDiskThatCrossesItAlone(string alertId, string crossed, string quiet)
        {
            var reports = Round($$"""
                "SmartStaticInfo": [ {{Sample("crossed", "\"Eppid\": \"EPPID-1\"")}} ],
                "SmartDynamicInfo": [ {{Sample("crossed", crossed)}}, {{Sample("quiet", quiet)}} ]
                """);

            // Single also shows that the quiet disk gets no report, not even a clear, since it was
            // never raised.
            var report = Assert.Single(reports, r => r.AlertId == alertId);
            Assert.Equal("crossed", report.ItemId.Id);
            Assert.Equal("EPPID-1", (string?)report.Payload!.GetType().GetProperty("Eppid")!.GetValue(report.Payload));
        }

        [Fact]
        public void PreconditionAlertIsClearedOnceItStopsHolding()
        {
            // 30 is at or below 36 plus the 5 padding, so the first round raises hdd1; 90 is above
            // it, so the second round clears it.
            Round($$""" "SmartDynamicInfo": [ {{Sample("hdd1", "\"ReallocSectorCount\": { \"Normal\": 30, \"Threshold\": 36 }")}} ] """);
            var second = Round($$""" "SmartDynamicInfo": [ {{Sample("hdd1", "\"ReallocSectorCount\": { \"Normal\": 90, \"Threshold\": 36 }")}} ] """);

            var cleared = Assert.Single(second, r => r.AlertId == "StorageReallocatedSectorCountCrossThreshold");
            Assert.Equal(("hdd1", null, null), (cleared.ItemId.Id, cleared.Payload, cleared.Error));
        }

        [Fact]
        public void PowerLossAlertWithoutItsThresholdIsReportedAsAnError()
        {
            // There is no Parameters section, so every parameters type is read from an empty
            // object and the nullable threshold stays null. The exception that follows is caught
            // by the base class and reported against the disk instead of ending the round.
            var reports = Host.Round(plugin, $$"""{ "Samples": { "SmartDynamicInfo": [ {{Sample("ssd1", "\"UnexpectedPowerLossCount\": { \"Normal\": 1 }")}} ] } }""");

            var error = Assert.Single(reports, r => r.AlertId == "StorageHighUnexpectedPowerLossCount");
            Assert.Equal(("ssd1", "HighUnexpectedPowerLossCountThreshold parameter is null or has no value."), (error.ItemId.Id, error.Error));
        }

        [Fact]
        public void MissingNvmeSamplesAreReportedAsAnErrorAndTheRoundGoesOn()
        {
            // No SmartNvmeInfo samples are given, so the reliability alert's error names that
            // datatype, while the spin-up alert is still raised in the same round.
            var reports = Round($$"""
                "SmartDynamicInfo": [ {{Sample("hdd1", "\"SpinUpTime\": { \"Normal\": 20, \"Threshold\": 21 }")}} ]
                """);

            var error = Assert.Single(reports, r => r.AlertId == "EvaluateReliabilityAlert");
            Assert.Contains("SmartNvmeInfo", error.Error);
            Assert.Equal(["hdd1"], Raised(reports, "EvaluateSpinUpTimeCrossThresholdAlert"));
        }
    }
}
