// One test for each operation, run through the start on the shipped driving files and the shipped
// bench, or on a bench written for the test.
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Tests run one after another because parallelization is off for the assembly: Run.Example
    /// swaps the process-wide console, and one test rewrites a shipped driving file.
    /// </summary>
    public class OperationTests
    {
        /// <summary>
        /// Passes when the record names equal the driving file's row keys in order, no record is
        /// Fail (Normal is allowed), the output says "Status: PASS", and the outcome reads Pass
        /// under any of its printed names.
        /// </summary>
        private static void AssertRowsPass(Run run, string drivingFile)
        {
            Assert.Equal(Run.DrivingRows(drivingFile), run.Records.Select(record => record[0]));
            Assert.All(run.Records, record => Assert.NotEqual("Fail", record[4]));
            Assert.Contains("Status: PASS", run.Output);
            Assert.Equal("Pass", run.Outcome);
        }

        [Fact]
        public void CommunicationTestReportsEachFirmwareRevision()
        {
            AssertRowsPass(Run.Example("", "101"), "CommunicationTest");
        }

        [Fact]
        public void PowerSupplyReportsEachSupply()
        {
            AssertRowsPass(Run.Example("", "102"), "PowerSupply");
        }

        [Fact]
        public void CarrierTestsPassWithEveryLockBitSet()
        {
            // Only the number of records is checked, not their names. The error tests expect a
            // record named "Synthesizer PLL - Lock bit = 0", which is not a plain row key.
            Run run = Run.Example("", "103");
            Assert.Equal(Run.DrivingRows("CarrierTests").Count, run.Records.Count);
            Assert.Contains("Status: PASS", run.Output);
            Assert.Equal("Pass", run.Outcome);
        }

        [Fact]
        public void PllSynthPassesNewVcoAndFailsOldVcoOutsideItsWindow()
        {
            Run run = Run.Example("", "200");
            Assert.Equal(Run.DrivingRows("PllSynth").Count, run.Records.Count);
            Assert.All(run.Records, record => Assert.Equal("Pass", record[4]));

            // 16.5 V reads as the old VCO; it lies inside the new VCO's window but outside the old one's.
            Run oldVco = Run.Example("", "200", Run.Bench("ABUS_VCO_VTUNE,16.5,,"));
            // Field 3 is the upper limit: each record reports 16, which is below the 16.5 V
            // reading, and each record fails.
            Assert.All(oldVco.Records, record => Assert.Equal("16", record[3]));
            Assert.All(oldVco.Records, record => Assert.Equal("Fail", record[4]));
            Assert.Equal("Fail", oldVco.Outcome);
        }

        [Fact]
        public void DetectorTestsReportPositiveRisesBetweenTheirLimits()
        {
            Run run = Run.Example("", "201");
            Assert.Equal(Run.DrivingRows("DetectorTests"), run.Records.Select(record => record[0]));
            // Each datum must lie strictly between its lower and upper limits. double.Parse reads
            // the fields in the current culture, which this test leaves unchanged, and the failure
            // message lists the whole record.
            foreach (string[] record in run.Records)
                Assert.True(double.Parse(record[1]) < double.Parse(record[2]) && double.Parse(record[2]) < double.Parse(record[3]), string.Join(" ", record));
            Assert.Equal("Pass", run.Outcome);
        }

        [Fact]
        public void FilterBank1ReportsEachBandAboveItsFloor()
        {
            AssertRowsPass(Run.Example("", "300"), "FilterBank1");
        }

        [Fact]
        public void ModulatorLevelingReportsEveryPointOfEachNode()
        {
            Run run = Run.Example("", "400");
            // The shipped file gives sixteen records; one of them is the ABUS_Q_N reading taken
            // with the latch at 70000.
            Assert.Equal(16, run.Records.Count);
            Assert.Contains(run.Records, record => record[0] == "LO Level DAC ABUS_Q_N @ 70000" && record[4] == "Pass");
            Assert.Contains("Status: PASS", run.Output);
            Assert.Equal("Pass", run.Outcome);

            // A node whose trace leaves its band fails the operation.
            Run offTrace = Run.Example("", "400", Run.Bench("ABUS_Q_N", "ABUS_Q_N,0.2,,"));
            Assert.Equal("Fail", offTrace.Outcome);

            // Trace limits below zero, on nodes that read below zero, keep their band around the limit.
            string drivingFile = Path.Combine(Path.GetDirectoryName(typeof(Run).Assembly.Location), "csv", "ModulatorLeveling.csv");
            string shipped = File.ReadAllText(drivingFile);
            try
            {
                // The file has one row. The latch steps through 0, 10000, 20000 and 30000 (four
                // points) and is read on four nodes, with trace limits from -0.5 to -0.2 and
                // margins of 10, giving 4 × 4 = 16 records.
                File.WriteAllText(drivingFile, "Test Name,Latch,Min,Max,Step,Detection Nodes,Trace Limit,Limit Margin\n" +
                    "LO Level DAC,CRFS PRESTO_LO_LEVEL_DAC,0,30000,10000,ABUS_I_P;ABUS_I_N;ABUS_Q_P;ABUS_Q_N,-0.5;-0.4;-0.3;-0.2,10;10;10;10\n");
                // The bench sets all four I/Q offset DAC latches to 0.
                Run belowZero = Run.Example("", "400", Run.Bench("CRFS PRESTO_I_P_OFFSET_DAC,0,,", "CRFS PRESTO_I_N_OFFSET_DAC,0,,",
                                                                 "CRFS PRESTO_Q_P_OFFSET_DAC,0,,", "CRFS PRESTO_Q_N_OFFSET_DAC,0,,"));
                Assert.Equal(16, belowZero.Records.Count);
                Assert.All(belowZero.Records, record => Assert.Equal("Pass", record[4]));
                Assert.Equal("Pass", belowZero.Outcome);
            }
            finally
            {
                File.WriteAllText(drivingFile, shipped);
            }
        }

        [Fact]
        public void IQModulatorReportsEachOffsetDacSetting()
        {
            AssertRowsPass(Run.Example("", "500"), "IQmod");
        }

        [Fact]
        public void AT123ReportsEachAttenuatorStep()
        {
            AssertRowsPass(Run.Example("", "501"), "AT123");
        }

        [Fact]
        public void FilterBank2ReportsEachBandAboveItsFloor()
        {
            AssertRowsPass(Run.Example("", "600"), "FilterBank2");
        }

        [Fact]
        public void AlcReportsEachDacAndTheIntegratorHold()
        {
            AssertRowsPass(Run.Example("", "700"), "ALC");
        }

        [Fact]
        public void RFPathReportsEachPathRow()
        {
            AssertRowsPass(Run.Example("", "801"), "RFPath");
        }

        [Fact]
        public void OutputAttenuatorsReportEachAttenuatorAgainstTheReference()
        {
            AssertRowsPass(Run.Example("", "802"), "OutputAtten");

            // An 8 dB step that inserts 12 dB fails its own row alone.
            Run wrongStep = Run.Example("", "802", Run.Bench("Output Attenuator 4,12,,"));
            Assert.Equal(new[] { "AT5_8dB" }, wrongStep.Records.Where(record => record[4] == "Fail").Select(record => record[0]));
            Assert.Equal("Fail", wrongStep.Outcome);
        }

        [Fact]
        public void SnoopyVerificationSweepsEveryPortOfTheShortSweepBoard()
        {
            // Typing 1 takes the first button of the connection prompt and lets the sweep run;
            // typing 2 aborts it, as the error tests show. The count is 8 × 2 × 11 + 7 × 2 × 11 =
            // 176 + 154 = 330 records, while the progress bar counts 176 steps.
            Run run = Run.Example("1\n", "850");
            Assert.Equal(8 * 2 * 11 + 7 * 2 * 11, run.Records.Count);
            Assert.Contains("Progress: 176 of 176 steps", run.Output);
            Assert.Equal("Pass", run.Outcome);

            // A station whose decimal separator is a comma reads the instrument's period-decimal replies alike.
            Assert.Equal("Pass", Run.InCulture("de-DE", () => Run.Example("1\n", "850")).Outcome);
        }

        [Fact]
        public void SnoopyAcpStepsEveryPowerOnEachPath()
        {
            Run run = Run.Example("1\n", "851");
            // The count is 4 × 21 × 2 = 168 records; the name checked here ends with the input
            // amplitude -13.
            Assert.Equal(4 * 21 * 2, run.Records.Count);
            Assert.Contains(run.Records, record => record[0] == "CH4 ACP External Loopback Adj Meas @Inp Ampl-13");
            Assert.Equal("Pass", run.Outcome);
        }

        [Fact]
        public void SnoopyTrigSeqReadsEachPortPair()
        {
            Run run = Run.Example("1\n", "852");
            Assert.Equal(24, run.Records.Count);
            Assert.Equal("Pass", run.Outcome);

            // A station whose decimal separator is a comma reads the instrument's period-decimal replies alike.
            Assert.Equal("Pass", Run.InCulture("de-DE", () => Run.Example("1\n", "852")).Outcome);
        }

        [Fact]
        public void SnoopyTrigSeqVer2ReadsEachPortAtThreeLevels()
        {
            Run run = Run.Example("1\n", "853");
            Assert.Equal(24, run.Records.Count);
            Assert.Equal("Pass", run.Outcome);

            // A station whose decimal separator is a comma reads the instrument's period-decimal replies alike.
            Assert.Equal("Pass", Run.InCulture("de-DE", () => Run.Example("1\n", "853")).Outcome);
        }

        [Fact]
        public void SnoopyTrigSeqVer2PretestReadsEachPortWhereItIsCabled()
        {
            Run run = Run.Example("1\n", "854");
            Assert.Equal(24, run.Records.Count);
            // Here every record must Pass, not only the outcome.
            Assert.All(run.Records, record => Assert.Equal("Pass", record[4]));
            Assert.Equal("Pass", run.Outcome);

            // A station whose decimal separator is a comma reads the instrument's period-decimal replies alike.
            Assert.Equal("Pass", Run.InCulture("de-DE", () => Run.Example("1\n", "854")).Outcome);
        }

        [Fact]
        public void RedBaronBlankingReportsBlankingAndPeak()
        {
            Run run = Run.Example("1\n", "855");
            // There must be exactly two records, in this order, and the progress bar counts one
            // step for each.
            Assert.Equal(new[] { "Blanking Delta", "Max Waveform Ampl" }, run.Records.Select(record => record[0]));
            Assert.Contains("Progress: 2 of 2 steps", run.Output);
            Assert.Equal("Pass", run.Outcome);

            // A station whose decimal separator is a comma reads the instrument's period-decimal replies alike.
            Assert.Equal("Pass", Run.InCulture("de-DE", () => Run.Example("1\n", "855")).Outcome);
        }
    }
}
