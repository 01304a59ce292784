// Stand-in for the instrument drivers' Agilent.Etms.MeasurementDrivers.Interfaces: the interfaces of
// the source under test and of the spectrum analyzer, with the members the module calls.
using System.Collections.Generic;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public interface IInstrument
    {
        int TimeOut_ms { get; set; }
        void WriteDevice(string command);
        string ReadDevice();
    }

    public interface ISourceAdjustment : IInstrument
    {
        double ReadLatch(string latch);
        void WriteLatch(string latch, double value);
        void LockLatch(string latch);
        void UnlockLatch(string latch);
    }

    public interface ISlugAdjustment : ISourceAdjustment
    {
        string SlugSerialNumber { get; }
        string CarrierSerialNumber { get; }
        double MaxFrequency_MHz { get; }
        double SynthFrequency_MHz { get; set; }
        void HostAlignmentsOff();
        void HostSingleSweep();
        double ReadAbus(string node, int averages, double range, double scale);
        void WriteCalArray(string calArrayName, List<double> array);
        List<double> GetCalArray(string calArrayName);
        int GetCalArraySize(string calArrayName);
        void StoreCal(string calArrayName);
        void RefreshCals();
        void OperationComplete(int timeout_ms);
    }

    public interface ISpectrumAnalyzer
    {
        double Attenuation_dB { get; set; }
        double ReferenceLevel_dBm { get; set; }
        double CenterFrequency_MHz { get; set; }
        bool SweepContinuousState { get; set; }
        void ClearErrorQueue();
        void Preset();
        double MeasurePeak_dBm();
    }
}
