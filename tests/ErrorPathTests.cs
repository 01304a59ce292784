// The error paths the operations take: a reading the instrument can't give, and a cancelled
// connection prompt.
using Xunit;

namespace Tests
{
    public class ErrorPathTests
    {
        [Fact]
        public void ANodeMissingFromTheBenchFailsItsRowAndTheOthersStillRun()
        {
            // A bare name in Run.Bench drops that row from the shipped bench, so operation 102
            // cannot read ABUS_P5V: it logs the error, writes a record for every other row of
            // PowerSupply.csv but none for that one, and ends in Fail.
            Run run = Run.Example("", "102", Run.Bench("ABUS_P5V"));
            Assert.Contains("ERROR in Power Supply Tests: ABUS node ABUS_P5V is not on the bench", run.Output);
            Assert.Equal(Run.DrivingRows("PowerSupply").Count - 1, run.Records.Count);
            Assert.Equal("Fail", run.Outcome);
        }

        [Fact]
        public void AnUnsetLockBitIsAnError()
        {
            // The lock-bit row fails as a record, yet the outcome of the whole operation is Error
            // rather than Fail.
            Run run = Run.Example("", "103", Run.Bench("CRFS SYNTH_PLL_LOCK,0,,"));
            Assert.Contains(run.Records, record => record[0] == "Synthesizer PLL - Lock bit = 0" && record[4] == "Fail");
            Assert.Equal("Error", run.Outcome);
        }

        [Theory]
        [InlineData("850")]
        [InlineData("851")]
        [InlineData("852")]
        [InlineData("853")]
        [InlineData("854")]
        [InlineData("855")]
        public void ACancelledConnectionPromptFailsWithoutMeasuring(string operation)
        {
            // Typing 2 picks the second button of the connection prompt, and no status record is
            // written afterwards.
            Run run = Run.Example("2\n", operation);
            Assert.Contains("User aborted the connection prompt", run.Output);
            Assert.Empty(run.Records);
            Assert.Equal("Fail", run.Outcome);
        }
    }
}
