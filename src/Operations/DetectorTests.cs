/*
 * Runs the detector self-test. UserSetup loads the sub-test rows from a CSV and sets the device to
 * a default output state. UserRun then measures each row in turn and scores it. For most rows it
 * reads the detection node twice, around a change of filter (and for one row, of attenuator AT1),
 * and takes the second reading minus the first as logAmp. One row takes both levels from a
 * range-finding call instead. Each logAmp is checked against the row's limits and reported to the
 * status service, and any failure or exception turns the overall outcome to Fail.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.SAFaultDetectives.TestLib;
using Agilent.TMFramework.ComponentModel;
namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    /// <summary>
    /// Summary description for DetectorTests.
    /// </summary>
  [CalTestAlgorithm(201, "Detector Tests"),DesignerCategory("Code")]
  internal class DetectorTests : SelfTestMeasurementModule
    {
      /// <summary>
      /// Row data keyed by sub-test name; UserRun reads each row's limits, frequency, node and
      /// report columns from it.
      /// </summary>
      private CSVDrivingData drivingdata;
      private CSVDrivingData configPadB;
      /// <summary>
      /// Sub-test keys from the driving CSV, in the order UserRun runs them; its count also sets
      /// the progress bar length.
      /// </summary>
      private System.Collections.ArrayList reqSubTests;
       

        public DetectorTests(System.ComponentModel.IContainer container)
            : base(container)
        {
            /// <summary>
            /// Required for Windows.Forms Class Composition Designer support
            /// </summary>
        }

        public DetectorTests()
        {

        }

        protected override void UserSetup()
        {
            base.UserSetup();

             // The outcome starts at Pass because UserRun only ever moves it to Fail, so a run
             // with no failing or throwing row returns Pass.
             base.Status = PrimaryOutcome.Pass;

             drivingdata = new CSVDrivingData(SelfTestUtils.WorkingDirectory + @"\csv\DetectorTests.csv");
             configPadB = new CSVDrivingData(SelfTestUtils.WorkingDirectory +  @"\csv\config_PADB.csv");
             // UserRun reads this list's count before doing anything else, so it depends on this
             // setup having run first.
             reqSubTests = drivingdata.GetKeyDataList();
             DateTime Start = DateTime.Now;
             SelfTestUtils.Default_out(947.0, mDut);
           

        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // One step per row; IncrementProgress runs once per row even when the row throws, so
            // the bar still reaches its end.
            base.SetProgressBarTotalSteps(reqSubTests.Count);


            string DetectionNode;
            string Units;
            string TestName;
            string YAxisLabel;
            char[] output = new char[reqSubTests.Count];

            double Frequency = 0.0;
            double Lower_Limit;
            double Upper_Limit;

            // These keep their values across iterations. A key that matches no case throws and
            // fails that sub-test.
            double measurement = 0.0;
            double measurement1 = 0.0;
            double logAmp = 0.0;

            // Start is taken before the diodes are railed, so the logged duration includes that
            // step.
            DateTime Start = DateTime.Now;
            // Railed once before the loop, so every sub-test below measures with the diodes in
            // this state.
            SelfTestUtils.RailPinDiodes(mDut);

            for(int count = 0; count < reqSubTests.Count; count++ )
            {
                try
                {
              
                   
                    // If any of these reads throws, control jumps to the catch, so the row is
                    // logged and fails without a condition status entry.
                    string KeyName = reqSubTests[count].ToString();
                    
                    drivingdata.GetData(KeyName, "Lower Limit", out Lower_Limit);
                    drivingdata.GetData(KeyName, "Upper Limit", out Upper_Limit);
                    drivingdata.GetData(KeyName, "Test Frequency", out Frequency);
                    drivingdata.GetData(KeyName, "Detection Node", out DetectionNode);
                    drivingdata.GetData(KeyName, "Units", out Units);
                    drivingdata.GetData(KeyName, "PADB Test Name", out TestName);
                    drivingdata.GetData(KeyName, "PADB Y Axis Label", out YAxisLabel);
                    // The key must match a case exactly, including case of letters; any other key
                    // reaches the default and throws.
                    switch (KeyName)
                    {
                        case "ABUS_DET_SYNTH":
                            SelfTestUtils.EnableFilter1("EXT LO", mDut);
                            // The first reading is taken before SetFilterBank1 and the second
                            // after it, so logAmp is after minus before; -30.0 then -12.5 gives
                            // 17.5.
                            measurement = SelfTestUtils.ReadAverageConvert2Relative_dBm(
                                     DetectionNode,
                                     Frequency,
                                     mDut);
                            SelfTestUtils.SetFilterBank1(Frequency, mDut);
                            measurement1 = SelfTestUtils.ReadAverageConvert2Relative_dBm(
                                     DetectionNode,
                                     Frequency,
                                     mDut);
                            logAmp = measurement1 - measurement;
                            break;
                        // Same steps as ABUS_DET_SYNTH; only this row's node, frequency and limits
                        // differ.
                        case "ABUS_DET_LO":
                            SelfTestUtils.EnableFilter1("EXT LO", mDut);
                            measurement = SelfTestUtils.ReadAverageConvert2Relative_dBm(
                                     DetectionNode,
                                     Frequency,
                                     mDut);
                            SelfTestUtils.SetFilterBank1(Frequency, mDut);
                            measurement1 = SelfTestUtils.ReadAverageConvert2Relative_dBm(
                                     DetectionNode,
                                     Frequency,
                                     mDut);
                            logAmp = measurement1 - measurement;
                            break;

                        case "ABUS_DET_MOD":
                            SelfTestUtils.EnableFilter1("EXT LO", mDut);
                            // AT1 is 12 for the first reading and back to 0 before the second, so
                            // the difference covers both the filter and the attenuator change, and
                            // AT1 is left at 0 for later rows.
                            SelfTestUtils.setAT1orAT2(12, "AT1", mDut);
                            measurement = SelfTestUtils.ReadAverageConvert2Relative_dBm(
                                     DetectionNode,
                                     Frequency,
                                     mDut);
                            SelfTestUtils.SetFilterBank1(Frequency, mDut);
                            SelfTestUtils.setAT1orAT2(0, "AT1", mDut);
                            measurement1 = SelfTestUtils.ReadAverageConvert2Relative_dBm(
                                     DetectionNode,
                                     Frequency,
                                     mDut);
                            logAmp = measurement1 - measurement;
                            break;

                        // Both levels come from one range-finding call, whose readings run from
                        // most attenuation to least, so logAmp is index 4 minus index 3.
                        case "ABUS_DET_MOD_FLT":
                        
                            double[] g = SelfTestUtils.EstablishAccurateDetectorRange(mDut);
                            measurement1 = g[4];
                            measurement = g[3];
                            // With g[3] = -25.0 and g[4] = -10.0, logAmp is 15.0.
                            logAmp = measurement1 - measurement;
                            break;
                        default:
                            throw new ArgumentException("No subtest named " + KeyName);
                    }
                    // Logs the second reading, the first and their difference, each to two
                    // decimals.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, KeyName + " : ((" + measurement1.ToString("F2") + ") - (" + measurement.ToString("F2") + ")) = " + logAmp.ToString("F2"));
                    // Both bounds are strict: with limits 10 and 20, a logAmp of exactly 20.00
                    // fails.
                    if (logAmp > Lower_Limit && logAmp < Upper_Limit)
                    {
                        StatusService.UpdateConditionStatus(this, KeyName, logAmp, Upper_Limit, Lower_Limit, CalTestStatusEnum.Normal);
                        output[count] = 'P';
                    }
                    else
                    {
                        StatusService.UpdateConditionStatus(this, KeyName, logAmp, Upper_Limit, Lower_Limit, CalTestStatusEnum.Fail);
                        // One failing row makes the whole run Fail, but the loop goes on to the
                        // remaining rows.
                        Status = PrimaryOutcome.Fail;
                        output[count] = 'F';
                    }
                }
                  
                
                catch (Exception exc)
                {
                    LoggingUtils.logErrorMessage(this.OperationName, exc.Message);
                    // Unlike a limit failure, no condition status is reported for this key.
                    Status = PrimaryOutcome.Fail;
                }
                IncrementProgress();
            }

            TimeSpan duration = DateTime.Now - Start;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, "Test Duration: " + duration.ToString());
            // Pass only if every row was inside its limits and none threw.
            return base.Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
    }
}
