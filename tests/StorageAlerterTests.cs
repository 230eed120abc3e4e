using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Plugins;

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>Each job through the host's round, on a plug-in started as the host starts it.</summary>
    public class StorageAlerterTests
    {
        private const string Parameters = """
            { "HighWriteActivityAlertParameters": { "WriteThresholdInGb": 1 },
              "HighWearLevelingCountAlertParameters": { "HighWearLevelingCountThreshold": 3000, "HighWearLevelingCountCeiling": 10000, "DiskModelNameContains": [ "SSDSC2KB" ] },
              "HighReservedBlockCountsAlertParameters": { "UsedReservedBlockCountRatioThreshold": 1.0, "HighReservedBlockCounts": { "TripOnValue": 100, "ExtremeLimitValue": 1000 } } }
            """;

        private readonly StorageAlerter plugin = new(new Agent());

        private List<AlertReport> Round(string samples) => Host.Round(plugin, $$"""{ "Parameters": {{Parameters}}, "Samples": { {{samples}} } }""");

        private static string Sample(string id, string data, string day = "07") =>
            $$"""{ "ItemId": { "Id": "{{id}}" }, "Timestamp": "2026-12-{{day}}T00:00:00Z", "Data": { {{data}} } }""";

        private static string Nvme(string id, string health, string day = "07") => Sample(id, $$""" "HealthInfo": { {{health}} } """, day);

        private static List<string> Raised(List<AlertReport> reports, string alertId) =>
            reports.Where(r => r.AlertId == alertId && r.Payload != null).Select(r => r.ItemId.Id).ToList();

        [Fact]
        public void HighWriteActivityReportsADiskThatWroteAGigabyteOrMore()
        {
            var reports = Round($$"""
                "PhysicalDiskDynamicInfo": [ {{Sample("ssd1", "\"ByteWriteInMB\": 1000", "01")}}, {{Sample("ssd1", "\"ByteWriteInMB\": 2024", "02")}},
                    {{Sample("hdd1", "\"ByteWriteInMB\": 100", "01")}}, {{Sample("hdd1", "\"ByteWriteInMB\": 1100", "02")}} ]
                """);

            Assert.Equal(["ssd1"], Raised(reports, "EvaluateHighWriteActivityAlert"));
        }

        [Fact]
        public void HighWearLevelingCountReportsOnlyListedModels()
        {
            var reports = Round($$"""
                "SmartStaticInfo": [ {{Sample("ssd1", "\"ModelName\": \"INTEL SSDSC2KB480G8\"")}}, {{Sample("ssd2", "\"ModelName\": \"SAMSUNG MZ7LH480\"")}} ],
                "SmartDynamicInfo": [ {{Sample("ssd1", "\"WearLevelingCount\": { \"RawValue\": 3500 }")}}, {{Sample("ssd2", "\"WearLevelingCount\": { \"RawValue\": 3500 }")}} ]
                """);

            Assert.Equal(["ssd1"], Raised(reports, "EvaluateHighProgramEraseCycleCountAlert"));
        }

        [Fact]
        public void NvmeReliabilityReportsASpareBelowItsThresholdAsCritical()
        {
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
            var reports = Round($$"""
                "SmartNvmeInfo": [ {{Nvme("spent", "\"AvailableSpare\": 5, \"AvailableSpareThreshold\": 10, \"PercentageUsed\": 100")}},
                    {{Nvme("worn", "\"AvailableSpare\": 50, \"AvailableSpareThreshold\": 10, \"PercentageUsed\": 100")}},
                    {{Nvme("fine", "\"AvailableSpare\": 10, \"AvailableSpareThreshold\": 10, \"PercentageUsed\": 99")}} ]
                """);

            var levels = reports.Where(r => r.AlertId == "EvaluateReliabilityAlert")
                .ToDictionary(r => r.ItemId.Id, r => ((StorageReliabilityAlert)r.Payload!).StatusLevel);
            Assert.Equal(new Dictionary<string, HealthStatusLevel> { ["spent"] = HealthStatusLevel.Critical, ["worn"] = HealthStatusLevel.Warning }, levels);
        }

        [Fact]
        public void SpinUpTimeReportsACrossedHddButNotAHealthyHddOrAnSsd()
        {
            var reports = Round($$"""
                "SmartDynamicInfo": [ {{Sample("hdd1", "\"SpinUpTime\": { \"Normal\": 20, \"Threshold\": 21 }")}},
                    {{Sample("hdd2", "\"SpinUpTime\": { \"Normal\": 97, \"Threshold\": 21 }")}}, {{Sample("ssd1", "\"WearLevelingCount\": { \"RawValue\": 1 }")}} ]
                """);

            Assert.Equal(["hdd1"], Raised(reports, "EvaluateSpinUpTimeCrossThresholdAler"));
        }

        [Fact]
        public void HighReservedBlockCountsIsRaisedThenClearedOnTheAgentStartedPlugin()
        {
            var first = Round($$"""
                "SmartDynamicInfo": [ {{Sample("ssd1", "\"UsedReservedBlockCountTotal\": { \"RawValue\": 60 }, \"UnusedReservedBlockCount\": { \"RawValue\": 40 }")}} ]
                """);
            var second = Round($$"""
                "SmartDynamicInfo": [ {{Sample("ssd1", "\"UsedReservedBlockCountTotal\": { \"RawValue\": 30 }, \"UnusedReservedBlockCount\": { \"RawValue\": 70 }")}} ]
                """);

            Assert.Equal(["ssd1"], Raised(first, "StorageHighReservedBlockCounts"));
            var cleared = Assert.Single(second, r => r.AlertId == "StorageHighReservedBlockCounts");
            Assert.Equal(("ssd1", null, null), (cleared.ItemId.Id, cleared.Payload, cleared.Error));
        }

        [Fact]
        public void MissingNvmeSamplesAreReportedAsAnErrorAndTheRoundGoesOn()
        {
            var reports = Round($$"""
                "SmartDynamicInfo": [ {{Sample("hdd1", "\"SpinUpTime\": { \"Normal\": 20, \"Threshold\": 21 }")}} ]
                """);

            var error = Assert.Single(reports, r => r.AlertId == "EvaluateReliabilityAlert");
            Assert.Contains("SmartNvmeInfo", error.Error);
            Assert.Equal(["hdd1"], Raised(reports, "EvaluateSpinUpTimeCrossThresholdAler"));
        }
    }
}
