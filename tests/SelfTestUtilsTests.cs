// The rules of the module's shared utilities that the operations rest on.
using System.Collections.Generic;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Stubs.Instruments;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test drives the shared utilities against a BenchSource built on the default bench, then
    /// reads the same latches back to check which bits or fields changed.
    /// </summary>
    public class SelfTestUtilsTests
    {
        // Each ABUS reading is one more than the last: 1, 2, 3 ...
        private class RisingSource : ISlugAdjustment
        {
            /// <summary>
            /// Starts at 0 and is pre-incremented in ReadAbus, so the first reading returned is 1.
            /// </summary>
            private double reading;
            public double ReadAbus(string node, int averages, double range, double scale) { return ++reading; }
            public int TimeOut_ms { get; set; }
            public double SynthFrequency_MHz { get; set; }
            public string SlugSerialNumber { get { return ""; } }
            public string CarrierSerialNumber { get { return ""; } }
            public double MaxFrequency_MHz { get { return 0; } }
            public void WriteDevice(string command) { }
            public string ReadDevice() { return ""; }
            public double ReadLatch(string latch) { return 0; }
            public void WriteLatch(string latch, double value) { }
            public void LockLatch(string latch) { }
            public void UnlockLatch(string latch) { }
            public void HostAlignmentsOff() { }
            public void HostSingleSweep() { }
            public void WriteCalArray(string calArrayName, List<double> array) { }
            public List<double> GetCalArray(string calArrayName) { return null; }
            public int GetCalArraySize(string calArrayName) { return 0; }
            public void StoreCal(string calArrayName) { }
            public void RefreshCals() { }
            public void OperationComplete(int timeout_ms) { }
        }

        /// <summary>
        /// xUnit creates a new instance of the test class for every test, so each test starts with
        /// a fresh BenchSource and no latch values left from another test.
        /// </summary>
        private readonly BenchSource dut = new BenchSource(new Bench(Bench.DefaultPath));

        [Fact]
        public void ReadAndAverageDropsTheFirstReadingAndAveragesTen()
        {
            // Eleven reads give 1 to 11. Dropping the first leaves 2 to 11, which sum to 65, and
            // 65 / 10 = 6.5. A different number of reads or no drop would give another mean.
            Assert.Equal(6.5, SelfTestUtils.ReadAndAverage("ABUS_ANY", new RisingSource()));
        }

        [Fact]
        public void LimitsAndToleranceIncludeTheirEdges()
        {
            // The middle argument is the value and the outer two are the limits. A value equal to
            // either limit passes, and anything even 0.001 outside fails with 'F'.
            Assert.Equal('P', SelfTestUtils.CheckWithinLimits(1, 1, 2));
            Assert.Equal('P', SelfTestUtils.CheckWithinLimits(1, 2, 2));
            Assert.Equal('F', SelfTestUtils.CheckWithinLimits(1, 2.001, 2));
            Assert.Equal('F', SelfTestUtils.CheckWithinLimits(1, 0.999, 2));
            // A distance from nominal exactly equal to the tolerance still passes. Exceeding it by
            // 0.5 fails.
            Assert.True(SelfTestUtils.WithinTolerance(10, 0, 10));
            Assert.False(SelfTestUtils.WithinTolerance(-10.5, 0, 10));
        }

        /// <summary>
        /// Bit 4 is 0x10. "ON" clears it (0xFFFF becomes 0xFFEF) and "OFF" sets it (0x0001 becomes
        /// 0x0011). Lowercase "on" leaves the register unchanged, so the state match is
        /// case-sensitive.
        /// </summary>
        [Theory]
        [InlineData("ON", 0xFFFF, 0xFFEF)]
        [InlineData("OFF", 0x0001, 0x0011)]
        [InlineData("on", 0x1234, 0x1234)]
        public void ToggleAlcSetsOrClearsBit4OfHWControlReg4(string state, int before, int after)
        {
            // Seeding the register first means any change seen afterwards can only come from
            // ToggleALC.
            dut.WriteLatch("CRFS HW_CONTROL_REG4", before);
            SelfTestUtils.ToggleALC(state, dut);
            Assert.Equal(after, dut.ReadLatch("CRFS HW_CONTROL_REG4"));
        }

        [Theory]
        [InlineData("Bypass", 0x7ABC)]
        [InlineData("OutputAttenuator", 0x9ABC)]
        [InlineData("TG", 0xAABC)]
        public void ChangeOutputModeReplacesTheTopNibbleOfHWControlReg1(string mode, int after)
        {
            // The low twelve bits 0xABC must survive in every case. The starting nibble 3 matches
            // no mode, so each result shows a real replacement: Bypass gives 7, OutputAttenuator
            // gives 9, TG gives 0xA.
            dut.WriteLatch("CRFS HW_CONTROL_REG1", 0x3ABC);
            SelfTestUtils.ChangeOutputMode(mode, dut);
            Assert.Equal(after, dut.ReadLatch("CRFS HW_CONTROL_REG1"));
        }

        [Theory]
        [InlineData(375, 1, 0)]
        [InlineData(376, 0, 1)]
        [InlineData(9000, 0, 4)]
        public void DefaultOutPicksTheBandAndFilterBank2ByFrequency(double frequency, int band, int filter)
        {
            // The band boundary lies between 375 and 376 MHz. At or below it, band 1 and filter 0
            // are used; above it, band 0 is used and the filter rises with frequency, for example
            // to 4 at 9000 MHz.
            SelfTestUtils.Default_out(frequency, dut);
            Assert.Equal(band, dut.ReadLatch("CRFS BAND_SELECT"));
            Assert.Equal(filter, dut.ReadLatch("CRFS FILTER_BANK2_SEL"));
            Assert.Equal(frequency, dut.SynthFrequency_MHz);
            // A top nibble of 7 is the Bypass value from the ChangeOutputMode test, so Default_out
            // always leaves the output in Bypass.
            Assert.Equal(0x7, (int)dut.ReadLatch("CRFS HW_CONTROL_REG1") >> 12);
        }

        [Theory]
        [InlineData(3900, 1)]
        [InlineData(3901, 2)]
        [InlineData(7000, 5)]
        public void FilterBank1SelectsTheBandAboveTheExternalLo(double frequency, int select)
        {
            SelfTestUtils.SetFilterBank1(frequency, dut);
            Assert.Equal(select, dut.ReadLatch("CRFS FILTER_BANK1_SEL"));
            // "EXT LO" resets the selection to 0 whatever SetFilterBank1 chose, and any other name
            // such as "LO" throws.
            SelfTestUtils.EnableFilter1("EXT LO", dut);
            Assert.Equal(0, dut.ReadLatch("CRFS FILTER_BANK1_SEL"));
            Assert.Throws<System.ArgumentException>(() => SelfTestUtils.EnableFilter1("LO", dut));
        }

        [Fact]
        public void DetectorRangeStepsAT3FromMostAttenuationToLeast()
        {
            // The test expects five detector readings in strictly rising order, with the AT3 latch
            // left at 0 afterwards.
            double[] readings = SelfTestUtils.EstablishAccurateDetectorRange(dut);
            Assert.Equal(5, readings.Length);
            for (int i = 1; i < readings.Length; i++)
                Assert.True(readings[i] > readings[i - 1]);
            Assert.Equal(0, dut.ReadLatch("CRFS AT3"));
        }
    }
}
