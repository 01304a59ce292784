// The module's part of a run: the operations it offers, its settings flags, its debug prompts and the
// layout of its status records.
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ListsTheTwentyOperationsWithTheirGroup()
        {
            // With no arguments the start prints one tab-separated line per operation (id, name,
            // group); TrimEnd lets a line end in whitespace such as a carriage return.
            Run run = Run.Example("");
            string[] lines = run.Output.Trim().Split('\n');
            Assert.Equal(20, lines.Length);
            Assert.Equal("101\tCommunication Test\tCRFSource Self-tests", lines[0].TrimEnd());
            Assert.Equal("855\tRed Baron Blanking Verification\tCRFSource Self-tests", lines[19].TrimEnd());
        }

        [Theory]
        [InlineData("Interactive Debug=Maybe")]
        [InlineData("Verbose=On")]
        public void RefusesAFlagOrValueTheModuleDoesNotList(string flag)
        {
            // Exit code 2 and the absence of any "Operation:" line show that the run stops before
            // an operation starts.
            Run run = Run.Example("", "101", flag);
            Assert.Equal(2, run.ExitCode);
            Assert.Contains("Refused", run.Output);
            Assert.DoesNotContain("Operation:", run.Output);
        }

        [Fact]
        public void IgnoreOptionsMeasuresMaxPowerAboveTheMaxFrequency()
        {
            // Without Ignore Options only four frequency rows are measured and three points are
            // skipped; with the flag on, every MaxPower.csv row is recorded, in file order.
            Run optioned = Run.Example("", "803");
            Assert.Equal(new[] { "100 MHz", "1000 MHz", "2000 MHz", "3000 MHz" }, optioned.Records.Select(record => record[0]));
            Assert.Equal(3, Regex.Matches(optioned.Output, "Test point skipped").Count);

            Run ignored = Run.Example("", "803", "Ignore Options=On");
            Assert.Equal(Run.DrivingRows("MaxPower"), ignored.Records.Select(record => record[0]));
            Assert.DoesNotContain("Test point skipped", ignored.Output);
        }

        [Fact]
        public void InteractiveDebugPromptsAndWaitsForAButton()
        {
            Run quiet = Run.Example("", "802");
            Assert.DoesNotContain("Determining reference power point", quiet.Output);

            // Twelve answers of 1 are typed, one for each prompt; every prompt lists Cancel as its
            // second button, so counting "2) Cancel" counts the prompts, which come to twelve
            // against eleven records.
            Run debugging = Run.Example(string.Concat(Enumerable.Repeat("1\n", 12)), "802", "Interactive Debug=On");
            Assert.Contains("Determining reference power point\nMeasurement read from SA\nMeasured Value: 15.2\n", debugging.Output);
            Assert.Equal(12, Regex.Matches(debugging.Output, @"  2\) Cancel").Count);
            Assert.Equal(11, debugging.Records.Count);
        }

        [Fact]
        public void StatusRecordsUseTheFixedWidthTabSeparatedLayout()
        {
            Run run = Run.Example("", "101");
            // Fields are padded to widths 20, 8, 10, 8 and 10. Records trims every field, so only
            // an exact string like this one checks the padding.
            Assert.Contains("AnalogFPGA          \t      10\t        12\t      10\t    Passed\n", run.Output);
        }
    }
}
