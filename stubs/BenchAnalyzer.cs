// Stand-in for the spectrum analyzer (a device), cabled to the source's output: its peak reads the
// level the source puts out at the centre frequency. That is the bench node "SA <MHz>" when the bench
// has rows of that name, else "SA Level", summed like an ABUS node (Value + Gain x the latch's current
// value), less each output attenuator step switched in: when bits 12-15 of CRFS HW_CONTROL_REG1 hold
// 9 (OutputAttenuator mode), each clear bit n of bits 2-11 inserts the bench row "Output Attenuator n"
// in dB. Bypass and the other modes insert none.
using System.Globalization;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Stubs.Instruments
{
    public class BenchAnalyzer : ISpectrumAnalyzer
    {
        private const int OutputAttenuatorMode = 0x9;

        private readonly Bench bench;
        private readonly BenchSource source;

        public BenchAnalyzer(Bench bench, BenchSource source)
        {
            this.bench = bench;
            this.source = source;
            Preset();
        }

        public double Attenuation_dB { get; set; }
        public double ReferenceLevel_dBm { get; set; }
        public double CenterFrequency_MHz { get; set; }
        public bool SweepContinuousState { get; set; }

        public void ClearErrorQueue()
        {
        }

        public void Preset()
        {
            Attenuation_dB = 10;
            ReferenceLevel_dBm = 0;
            CenterFrequency_MHz = 1000;
            SweepContinuousState = true;
        }

        public double MeasurePeak_dBm()
        {
            string node = "SA " + CenterFrequency_MHz.ToString(CultureInfo.InvariantCulture);
            if (bench.Rows(node).Count == 0)
                node = "SA Level";
            double level = source.ReadAbus(node, 1, 0, 1);
            int register = (int)source.ReadLatch(SlugUtilities.GetNames(source).HWControlReg1);
            if (register >> 12 == OutputAttenuatorMode)
                for (int bit = 2; bit <= 11; bit++)
                    if (((register >> bit) & 1) == 0)
                        level -= bench.Number("Output Attenuator " + bit);
            return level;
        }
    }
}
