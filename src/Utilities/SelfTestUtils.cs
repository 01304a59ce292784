using System;
using System.Collections;
using System.IO;
using System.Globalization;

using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.SlugUtils;

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities
{
    /// <summary>
    /// Helpers shared by the self-test operations: the module's settings flags and debug prompt,
    /// ABUS averaging, limit checks, and the latch settings of the source's signal path.
    /// </summary>
    public static class SelfTestUtils
    {
        #region Module

        /// <summary>
        /// The module most recently constructed; set by its constructor.
        /// </summary>
        public static CRFSourceSelfTestModule mModule;

        /// <summary>
        /// The folder of the module's assembly, which holds the csv folder of driving files.
        /// </summary>
        public static string WorkingDirectory
        {
            get { return Path.GetDirectoryName(typeof(SelfTestUtils).Assembly.Location); }
        }

        /// <summary>
        /// The module's "Interactive Debug" settings flag.
        /// </summary>
        public static string InteractiveDebuggingStatus
        {
            get { return mModule.GetSettingsFlag("Interactive Debug"); }
        }

        /// <summary>
        /// The module's "Ignore Options" settings flag.
        /// </summary>
        public static string IgnoreOptions
        {
            get { return mModule.GetSettingsFlag("Ignore Options"); }
        }

        /// <summary>
        /// Shows the text through the module's sequence service with OK and Cancel, and returns the
        /// button chosen.
        /// </summary>
        public static int DebugPrompt(string title, string text)
        {
            ISequenceService sequenceService = (ISequenceService)((IServiceProvider)mModule).GetService(typeof(ISequenceService));
            return sequenceService.PopupDialogBox(title + "\n" + text, "OK", "Cancel", "", "", "");
        }

        #endregion
        #region Readings and limits

        /// <summary>
        /// Returns the mean of ten ABUS readings on the node; one reading is taken and dropped first.
        /// </summary>
        public static double ReadAndAverage(string sDetectionNode, ISlugAdjustment dut)
        {
            double dAverage = 0.0;

            dut.ReadAbus(sDetectionNode, 1, 5.0, 1.0);
            for (int iCount = 0; iCount < 10; iCount++)
                dAverage = dAverage + dut.ReadAbus(sDetectionNode, 1, 5.0, 1.0);

            return (dAverage / 10.0);
        }

        /// <summary>
        /// The averaged reading of the node in dB: 10 x log10 of the reading.
        /// </summary>
        public static double ReadAverageConvert2Relative_dBm(string sDetectionNode, double frequency, ISlugAdjustment dut)
        {
            return 10 * Math.Log10(ReadAndAverage(sDetectionNode, dut));
        }

        /// <summary>
        /// Steps AT3 down through five settings, most attenuation first, and returns the relative dBm
        /// reading of ABUS_DET_MOD_FLT at each.
        /// </summary>
        public static double[] EstablishAccurateDetectorRange(ISlugAdjustment dut)
        {
            double[] at3Settings = { 24, 18, 12, 6, 0 };
            double[] readings = new double[at3Settings.Length];
            for (int i = 0; i < at3Settings.Length; i++)
            {
                setAT3(at3Settings[i], dut);
                readings[i] = ReadAverageConvert2Relative_dBm("ABUS_DET_MOD_FLT", 0, dut);
            }
            return readings;
        }

        /// <summary>
        /// 'P' when the value lies within lower..upper, both limits included, else 'F'.
        /// </summary>
        public static char CheckWithinLimits(double lower, double value, double upper)
        {
            return (value >= lower && value <= upper) ? 'P' : 'F';
        }

        /// <summary>
        /// True when the two values differ by no more than the tolerance.
        /// </summary>
        public static bool WithinTolerance(double value1, double value2, double tolerance)
        {
            return Math.Abs(value1 - value2) <= tolerance;
        }

        public static double[] ConvertArrayListToDouble(ArrayList list)
        {
            double[] values = new double[list.Count];
            for (int i = 0; i < list.Count; i++)
                values[i] = Convert.ToDouble(list[i], CultureInfo.InvariantCulture);
            return values;
        }

        #endregion
        #region Source settings

        /// <summary>
        /// Puts the output in its default state at the frequency: synth tuned, band (HET at or below
        /// 375 MHz, else RF), filter bank 2, all attenuators at 0 and the output in bypass.
        /// </summary>
        public static void Default_out(double frequency, ISlugAdjustment dut)
        {
            SetSynthFreqMHz(frequency, dut);
            SwitchBand(frequency <= 375.0 ? "HET" : "RF", dut);
            SetFilterBank2(frequency, dut);
            setAT1orAT2(0, "AT1", dut);
            setAT1orAT2(0, "AT2", dut);
            setAT3(0, dut);
            setTOPSattenuation(0, "AT1", dut);
            setTOPSattenuation(0, "AT2", dut);
            ChangeOutputMode("Bypass", dut);
        }

        public static void SetSynthFreqMHz(double frequency, ISlugAdjustment dut)
        {
            dut.SynthFrequency_MHz = frequency;
        }

        public static void WriteVCOFreqMHz(double frequency, ISlugAdjustment dut)
        {
            dut.SynthFrequency_MHz = frequency;
        }

        /// <summary>
        /// Selects the HET or the RF band.
        /// </summary>
        public static void SwitchBand(string band, ISlugAdjustment dut)
        {
            dut.WriteLatch("CRFS BAND_SELECT", band == "HET" ? 1 : 0);
        }

        /// <summary>
        /// Sets attenuator AT1 or AT2 to the given dB.
        /// </summary>
        public static void setAT1orAT2(int attenuation, string attenuator, ISlugAdjustment dut)
        {
            dut.WriteLatch("CRFS " + attenuator, attenuation);
        }

        public static void setAT3(double attenuation, ISlugAdjustment dut)
        {
            dut.WriteLatch("CRFS AT3", attenuation);
        }

        /// <summary>
        /// Sets the TOPS analog pad AT1 or AT2 to the given dB.
        /// </summary>
        public static void setTOPSattenuation(int attenuation, string attenuator, ISlugAdjustment dut)
        {
            dut.WriteLatch("CRFS TOPS_" + attenuator, attenuation);
        }

        /// <summary>
        /// Rails the PIN diodes of the detector path.
        /// </summary>
        public static void RailPinDiodes(ISlugAdjustment dut)
        {
            dut.WriteLatch("CRFS PIN_DIODE_RAIL", 1);
        }

        // Filter bank 1 select codes: 0 routes the external LO, 1 to 5 are the bands that end at
        // these edges, in MHz.
        private static readonly double[] FilterBank1Edges = { 3900, 4500, 5100, 5700, 6300 };

        // Filter bank 2 select codes: 0 to 4 are the bands that end at these edges, in MHz.
        private static readonly double[] FilterBank2Edges = { 375, 750, 1500, 3000, 6000 };

        /// <summary>
        /// Selects a filter bank 1 path by name; the external LO is the one path selected by name.
        /// </summary>
        public static void EnableFilter1(string filter, ISlugAdjustment dut)
        {
            if (filter != "EXT LO")
                throw new ArgumentException("Filter bank 1 has no path named " + filter);
            dut.WriteLatch("CRFS FILTER_BANK1_SEL", 0);
        }

        public static void SetFilterBank1(double frequency, ISlugAdjustment dut)
        {
            dut.WriteLatch("CRFS FILTER_BANK1_SEL", Band(frequency, FilterBank1Edges) + 1);
        }

        public static void SetFilterBank2(double frequency, ISlugAdjustment dut)
        {
            dut.WriteLatch("CRFS FILTER_BANK2_SEL", Band(frequency, FilterBank2Edges));
        }

        /// <summary>
        /// The first band whose upper edge is at or above the frequency; the last band above that.
        /// </summary>
        private static int Band(double frequency, double[] edges)
        {
            int band = 0;
            while (band < edges.Length - 1 && frequency > edges[band])
                band++;
            return band;
        }

        /// <summary>
        /// Bit 0x10 of HWControlReg4 controls the ALC: "ON" clears it, "OFF" sets it, and any other
        /// string writes the register back unchanged.
        /// </summary>
        public static void ToggleALC(string state, ISlugAdjustment dut)
        {
            SlugNames names = SlugUtilities.GetNames(dut);
            int latchval = (int)dut.ReadLatch(names.HWControlReg4);
            if (state == "ON")
                latchval = latchval & 0xFFEF;
            else if (state == "OFF")
                latchval = (latchval & 0xFFEF) | 0x10;
            else
                latchval = latchval & 0xFFFF;

            dut.WriteLatch(names.HWControlReg4, latchval);
        }

        /// <summary>
        /// Puts the output mode (Bypass, OutputAttenuator or TG) into bits 12 to 15 of HWControlReg1.
        /// </summary>
        public static void ChangeOutputMode(String mode, ISlugAdjustment dut)
        {
            SlugNames names = SlugUtilities.GetNames(dut);
            int newValue = 0x0;
            switch (mode)
            {
                case "Bypass":
                    newValue = 0x7;
                    break;
                case "OutputAttenuator":
                    newValue = 0x9;
                    break;
                case "TG":
                    newValue = 0xa;
                    break;
            }

            int curvalue = (int)dut.ReadLatch(names.HWControlReg1);
            int value = ((curvalue & 0xfff) | (newValue << 12));

            dut.WriteLatch(names.HWControlReg1, value);
        }

        /// <summary>
        /// Writes a whole HWControlReg1 value, which sets the output attenuators.
        /// </summary>
        public static void ChangeOutputAttenuation(double registerValue, ISlugAdjustment dut)
        {
            dut.WriteLatch(SlugUtilities.GetNames(dut).HWControlReg1, registerValue);
        }

        #endregion
        #region Spectrum analyzer

        public static void PresetSA(ISpectrumAnalyzer sa)
        {
            sa.Preset();
        }

        /// <summary>
        /// Centres the analyzer on the frequency with its reference level at highLevel, and returns
        /// the average of the peak over the given number of sweeps.
        /// </summary>
        public static double FindSignalAndMeasure(double frequency, double lowLevel, double highLevel, int sweeps, ISpectrumAnalyzer sa)
        {
            sa.CenterFrequency_MHz = frequency;
            sa.ReferenceLevel_dBm = highLevel;
            double sum = 0;
            for (int i = 0; i < sweeps; i++)
                sum += sa.MeasurePeak_dBm();
            return sum / sweeps;
        }

        #endregion
    }
}
