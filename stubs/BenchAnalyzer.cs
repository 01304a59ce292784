// Stand-in for the spectrum analyzer (a device): its peak reads the bench level "SA <MHz>" for the
// centre frequency when the bench has one, else "SA Level".
using System.Globalization;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Stubs.Instruments
{
    public class BenchAnalyzer : ISpectrumAnalyzer
    {
        private readonly Bench bench;

        public BenchAnalyzer(Bench bench)
        {
            this.bench = bench;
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
            string level;
            if (!bench.TryGetValue("SA " + CenterFrequency_MHz.ToString(CultureInfo.InvariantCulture), out level))
                level = bench.Value("SA Level");
            return double.Parse(level, CultureInfo.InvariantCulture);
        }
    }
}
