/*
 * Runs the RF path self-test rows from the RFPath driving file and measures the source output with
 * a spectrum analyzer submodule. UserAssemble fetches the analyzer. UserSetup clears its error
 * queue, loads the driving file and presets the analyzer. UserRun then walks the rows in file
 * order, sets the device for each row's case and takes one or two analyzer readings. Cases with
 * two readings report their difference, which must fall strictly inside the row's limits. After
 * the loop UserRun calls UserCleanup, which presets the analyzer again and turns continuous sweep
 * back on.
 */
#region Using Directives
using System;
using System.ComponentModel;
using System.Collections;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.SAFaultDetectives.TestLib;
using Agilent.CalTest.Modules.CRFSourceCalibration;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
#endregion

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    /// <summary>
    /// RFPath SelfTest: measures the RF output with a spectrum analyzer, compares it to the limits in the driving file and reports pass/fail.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(801, "RF Path", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.Retry)]

    class RFPath : SelfTestMeasurementModule
    {
        #region Local Variables
        private CSVDrivingData drivingdata;
        private CSVDrivingData configPadB;
        private ArrayList reqSubTests;
        SlugNames mNames;

        #region Submodule
        /// <summary>
        /// Filled by UserAssemble through the submodule service under the same name "SA".
        /// </summary>
        [Resource(ResourceKind.Submodule, "SA")]
        ISpectrumAnalyzer sa;
        #endregion
         #endregion

        #region Constructors
        public RFPath(System.ComponentModel.IContainer container)
            : base(container)
        {

        }
        public RFPath()
            : base()
        {
        }
        #endregion
        #region Module Setup
        protected override void UserAssemble()
        {
            base.UserAssemble();

            sa = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));            
        }
        
        /// <summary>
        /// Calls the analyzer at once, so UserAssemble must already have set sa.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            sa.ClearErrorQueue();
            Status = PrimaryOutcome.Pass;
            mNames = SlugUtilities.GetNames(mDut);

            drivingdata = new CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\RFPath.csv");
            configPadB = new CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
            reqSubTests = drivingdata.GetKeyDataList();
            DateTime start = DateTime.Now;
            // preset the spectrum analyzer, this pretty much changes the spectrum analyzer from a potentially different state to a known state in order to get the best measurement.
            SelfTestUtils.PresetSA(sa);
        }
        #endregion
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // One step per row, taken after the catch block, so rows that throw still advance
            // progress.
            base.SetProgressBarTotalSteps(reqSubTests.Count);
            string attenuator, units;
            char subtestPassFail;
            double measuredValue = -200;
            double frequency, upper, lower;
            int value;
            // Shared by the paired-reading cases; each case assigns m1 and m2 before using them,
            // so values left over from an earlier row are not read.
            double m1 = -200, m2 = -200;
            DateTime start = DateTime.Now;
            // default out the mod
            SelfTestUtils.Default_out(1000, mDut);


            // read from subtests from csv
            for (int i = 0; i < reqSubTests.Count; i++)
            {
                // this is the main try catch, if problem is caught, create a new ErrorMessage Data Logging and move on to the next subtest.
                try
                {
                    // the name of the subtest, it must be spelled the same way as in the csv driving file.
                    string subtestObj = reqSubTests[i].ToString();
                    // The pad setting and attenuator name are used only by the TOPS rows.
                    drivingdata.GetData(subtestObj, "Value", out value);
                    drivingdata.GetData(subtestObj, "Attenuator", out attenuator);
                    drivingdata.GetData(subtestObj, "Upper Limit", out upper);
                    drivingdata.GetData(subtestObj, "Lower Limit", out lower);
                    drivingdata.GetData(subtestObj, "Units", out units);
                    drivingdata.GetData(subtestObj, "Frequency", out frequency);
                    switch (subtestObj)
                    {
                        // Sets both TOPS pads to 5, rails the I/Q offsets and reports the single
                        // analyzer reading as the result.
                        case "RFPath":  
                            SelfTestUtils.Default_out(1800, mDut);
                            sa.ReferenceLevel_dBm = 30;
                            // set to default logger voltage reading 
                            SelfTestUtils.setTOPSattenuation(5, "AT1", mDut);
                            SelfTestUtils.setTOPSattenuation(5, "AT2", mDut); 
                            SlugUtilities.RailIQOffsets(mDut);
                            // turn mod on and find signal, saving the measured value
                            measuredValue = SelfTestUtils.FindSignalAndMeasure(frequency, -50, 30, 3, sa);
                            SelfTestMeasurementModule.Debugging(subtestObj, 1, "SA", measuredValue);
                            break;
                        case "HETBand":  
                            // Switches the band out and back, ending in HET, and measures there;
                            // the default output afterwards returns the module to its starting
                            // state for the next row.
                            SelfTestUtils.SwitchBand("HET", mDut);
                            SelfTestUtils.SwitchBand("RF", mDut);
                            SelfTestUtils.SwitchBand("HET", mDut);
                            // turn mod on and find signal, saving the measured value
                            measuredValue = SelfTestUtils.FindSignalAndMeasure(frequency, -50, 30, 3, sa);
                            SelfTestMeasurementModule.Debugging(subtestObj, 1, "SA", measuredValue);
                            SelfTestUtils.Default_out(1000, mDut);
                            break;
                        // Measures with both TOPS pads at 0, then sets only the row's pad to its
                        // Value and measures again. The result is the drop: m1 of -5 and m2 of -15
                        // give 10.
                        case "TOPS_AT1_5dB":  
                        case "TOPS_AT1_10dB":  
                        case "TOPS_AT1_15dB":
                        case "TOPS_AT2_5dB":  
                        case "TOPS_AT2_10dB":  
                        case "TOPS_AT2_15dB":  
                            // choose default
                            SelfTestUtils.setTOPSattenuation(0,"AT1", mDut);
                            SelfTestUtils.setTOPSattenuation(0,"AT2", mDut);

                            // get measurement
                            m1 = SelfTestUtils.FindSignalAndMeasure(frequency, -25, 30, 3, sa);
                            SelfTestMeasurementModule.Debugging(subtestObj, 1, "SA", m1);  
                            // set attenuator pad to proper database postion
                            SelfTestUtils.setTOPSattenuation(value, attenuator, mDut);
                            // get measurement
                            m2 = SelfTestUtils.FindSignalAndMeasure(frequency, m1 - upper, m1, 3, sa);
                            measuredValue = m1 - m2;
                            SelfTestMeasurementModule.Debugging(subtestObj,2,"SA",m1, m2, measuredValue,"",lower,upper);  
                            break;
                        case "ALC_REF_DAC_CONTROL":  
                            // need to set freq to a db friendly out
                            SelfTestUtils.Default_out(frequency, mDut);
                            SelfTestUtils.ToggleALC("ON", mDut);
                            // need to set ALC parameters, which must be done in ALC mode
                            setALCatten();
                            mDut.WriteLatch(mNames.AlcRefDacName, 4095);
                            // Waits 1200 ms after each reference DAC write so the reading is taken
                            // after the level has moved.
                            MiscUtils.sleep(1200);
                            m1 = SelfTestUtils.FindSignalAndMeasure(frequency, -30, 15, 5, sa);
                            SelfTestMeasurementModule.Debugging(subtestObj, 1, "SA", m1);   
                            mDut.WriteLatch(mNames.AlcRefDacName, 0);
                            MiscUtils.sleep(1200);
                            // Searches from 30 below m1 up to m1; the signed result m1 - m2 is
                            // positive when DAC 0 gives the lower level.
                            m2 = SelfTestUtils.FindSignalAndMeasure(frequency, m1 - 30, m1, 5, sa);
                            measuredValue = m1 - m2;
                            SelfTestMeasurementModule.Debugging(subtestObj, 2, "SA", m1, m2, measuredValue, "",lower,upper);
                            break;
                        case "ALC_TC_DAC_CONTROL":  
                            // need to set freq to a db friendly out
                            SelfTestUtils.Default_out(frequency, mDut);
                            SelfTestUtils.ToggleALC("ON", mDut);
                            // need to set ALC parameters, which must be done in ALC mode
                            setALCatten();
                            mDut.WriteLatch(mNames.TCLatchName, 4095);
                            MiscUtils.sleep(600);
                            m1 = SelfTestUtils.FindSignalAndMeasure(frequency, -30, 15, 3, sa);
                            SelfTestMeasurementModule.Debugging(subtestObj,1,"SA", m1);
                            mDut.WriteLatch(mNames.TCLatchName, 0);
                            MiscUtils.sleep(600);
                            m2 = SelfTestUtils.FindSignalAndMeasure(frequency, -30, 15, 3, sa);
                            // When WithinTolerance(m1, m2, 10) is true, m2 is taken again with
                            // different search settings before the result is formed.
                            if (SelfTestUtils.WithinTolerance(m1, m2, 10))
                                m2 = SelfTestUtils.FindSignalAndMeasure(frequency, -25, 10, 5, sa);
                            // Absolute difference, so readings of -5 and -12 give 7 whichever DAC
                            // setting gave the higher level.
                            measuredValue = Math.Abs(m1 - m2);   
                            SelfTestMeasurementModule.Debugging(subtestObj, 2, "SA", m1, m2, measuredValue, "", lower, upper);
                            break;
                        default:
                            throw new ArgumentException("No subtest named " + subtestObj);
                    }
                    subtestPassFail = 'F';
                    // Both bounds are strict: with an upper limit of 12, a result of exactly 12
                    // fails.
                    if (measuredValue < upper && measuredValue > lower)
                    {
                        StatusService.UpdateConditionStatus(this, subtestObj, measuredValue, upper, lower, CalTestStatusEnum.Pass);
                        subtestPassFail = 'P';
                    }
                    else
                    {
                        StatusService.UpdateConditionStatus(this, subtestObj, measuredValue, upper, lower, CalTestStatusEnum.Fail);
                        this.Status = PrimaryOutcome.Failed;
                    }

                    if (subtestPassFail == 'F')
                        subtestPassFail = 'G';
                    string DebugStr = "Running subtest: " + subtestObj + ", Measured Value: " + measuredValue.ToString() + ";  dBm";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, DebugStr);
                } // end try
                catch (Exception aae)
                {
                    // Logs the message plus any inner message; the row gets no condition status,
                    // only the log entry and the Failed status.
                    LoggingUtils.logErrorMessage(OperationName,aae.Message + " : " + (aae.InnerException != null ? aae.InnerException.Message : String.Empty));
                    this.Status = PrimaryOutcome.Failed;
                }
                IncrementProgress();
            }
            // Presets the analyzer and restores continuous sweep before the duration is logged and
            // the status returned.
            UserCleanup();
            TimeSpan testdur = DateTime.Now - start;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Test Duration: " + testdur.ToString());
            return this.Status;
        }
        #region Module Tear Down
        protected override void UserCleanup()
        {
            base.UserCleanup();
            // Leaves the analyzer in its preset state with continuous sweep on after the run.
            SelfTestUtils.PresetSA(sa);
            sa.SweepContinuousState = true;
        }
        #endregion   
        #region Helper Methods
        /// <summary>
        /// Sets AT1 and AT2 to 8, AT3 to 5 and both TOPS pads to 5 before the ALC DAC rows take
        /// their readings.
        /// </summary>
        public void setALCatten()
        {
            SelfTestUtils.setAT1orAT2(8, "AT1", mDut);
            SelfTestUtils.setAT1orAT2(8, "AT2", mDut);
            SelfTestUtils.setAT3(5, mDut);
            SelfTestUtils.setTOPSattenuation(5, "AT1", mDut);
            SelfTestUtils.setTOPSattenuation(5, "AT2", mDut);
        }
        #endregion
    }
}
