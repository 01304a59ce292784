/*
 * Runs the ALC self-test rows from the ALC driving file and checks each measurement against that
 * row's limits. UserSetup loads the file and its row keys. UserRun then walks the rows in file
 * order. For each row it reads the limits, latch name, detection node and ALC state, drives the
 * device through the matching case and checks the result. The helpers share the device handle and
 * the name table that UserSetup fills, so UserSetup must run before UserRun. A failing or throwing
 * row sets Status to Failed, the loop goes on, and nothing in UserRun sets Status back to Pass.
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
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
#endregion

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    /// <summary>
    /// ALC SelfTest: compares raw ABUS results to the limits in the driving file and reports pass/fail.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(700, "ALC", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.Retry)]

    class ALC : SelfTestMeasurementModule
    {
        #region Local Variables
        /// <summary>
        /// Driving file rows keyed by subtest name; its key list gives both the run order and the
        /// row count.
        /// </summary>
        private CSVDrivingData drivingdata;
        private CSVDrivingData configPadB;
        private ArrayList reqSubTests;
        /// <summary>
        /// Latch and register names for this device, looked up in UserSetup and read by every
        /// helper that writes latches.
        /// </summary>
        SlugNames mNames;
         #endregion

        #region Constructors
        public ALC(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public ALC()
            : base()
        {
        }
        #endregion

        #region Module Setup
        protected override void UserSetup()
        {
            base.UserSetup();
            // The name table must be filled before any helper runs, since DefaultALC and ToggleALC
            // read their latch names from it.
            mNames = SlugUtilities.GetNames(mDut);
            // The run starts as Pass and each failed or throwing row lowers it to Failed.
            Status = PrimaryOutcome.Pass;

            drivingdata = new CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\ALC.csv");
            configPadB = new CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
            // One entry per driving-file row, in file order; the loop in UserRun visits each key
            // once.
            reqSubTests = drivingdata.GetKeyDataList();
        }


        #endregion
        #region User Run
        public override  PrimaryOutcome UserRun(object[] vars)
        {
            // One progress step per row; the step is taken after the catch block, so a row that
            // throws still advances the bar.
            base.SetProgressBarTotalSteps(reqSubTests.Count);
            string PADBtestname, PADBunit, detectionNode, latch, onoff, units;
            double uncty, upper, lower;
            // A row whose name matches no case below throws and fails that row.
            double measuredValue = -200;
            double[] arrayval;
            // Per-row result character, indexed like reqSubTests; a row that throws keeps its
            // default '\0'.
            char[] subtestPassFail = new char[reqSubTests.Count];

            // Puts the module in its default output state before the first row.
            SelfTestUtils.Default_out(750, mDut);


                // Start time for the duration written after the loop.
                DateTime start = DateTime.Now;
                // read from subtests from csv
                for (int i = 0; i < reqSubTests.Count; i++)
                {
                    // this is the main try catch, if problem is caught, create a new ErrorMessage Data Logging and move on to the next subtest.
                    try
                    {
                        // the name of the subtest, it must be spelled the same way as in the csv driving file.
                        string subtestObj = reqSubTests[i].ToString();
                        drivingdata.GetData(subtestObj, "Lower Limits", out lower);
                        drivingdata.GetData(subtestObj, "Upper Limits", out upper);
                        drivingdata.GetData(subtestObj, "Detection Node", out detectionNode);
                        drivingdata.GetData(subtestObj, "DAC", out latch);
                        drivingdata.GetData(subtestObj, "ALC", out onoff);
                        drivingdata.GetData(subtestObj, "Uncty", out uncty);
                        drivingdata.GetData(subtestObj, "Units", out units);
                        drivingdata.GetData(subtestObj, "PADB Test Name", out PADBtestname);
                        drivingdata.GetData(subtestObj, "PADB Y Axis Label", out PADBunit);
                        // this switch statement is the actual work 
                        switch (subtestObj)
                        {
	                    // Sets the ALC latches to their defaults, applies the row's ALC state and
	                    // steps AT3 down before sweeping the row's latch.
	                    case "Bulk Resistance DAC": // Bulk Resistance DAC
                                DefaultALC();
                                ToggleALC(onoff);
                                SetALCDetPoint(mDut);
                                // With min 0, max 4096 and step 4095, the sweep gives two
                                // readings: slot 0 at latch value 0 and slot 1 at 4095.
                                arrayval = changeAndMeasure(latch, detectionNode, 0, 4096, 4095);
                                measuredValue = Math.Abs(arrayval[0] - arrayval[1]);
                                // The absolute difference is scaled by 1000, so readings of 0.512
                                // and 0.498 give 14.
                                measuredValue = measuredValue * 1000;
                                // SetALCDetPoint left the attenuators changed, so the default
                                // output is restored before the next row.
                                SelfTestUtils.Default_out(750, mDut);
                                break;
	                    // These four rows share one path and report the signed reading at latch 0
	                    // minus the reading at 4095. Readings of 1.2 then 0.4 give 0.8, and the
	                    // reverse gives -0.8, so the limits must allow for the sign.
	                    case "Log Offset DAC":  // Log Offset DAC
	                    case "Mod Bias DAC": // Mod Bias DAC
                        case "Mod Offset DAC":  // Mod Offset DAC
                        case "Ref DAC":  // Ref DAC
                                    DefaultALC();
                                    ToggleALC(onoff);
                                    arrayval = changeAndMeasure(latch, detectionNode, 0, 4096, 4095);
                                    measuredValue = arrayval[0] - arrayval[1];
                                    break;
                        // Starts from Default_out instead of DefaultALC, and reports the absolute
                        // change at the node between latch values 0 and 4095.
                        case "Ref Control":  // Ref Control
                                    SelfTestUtils.Default_out(1000, mDut);
                                    ToggleALC(onoff);
                                    mDut.WriteLatch(latch, 0);
                                    double measurement1 = SelfTestUtils.ReadAndAverage(detectionNode, mDut);
                                    mDut.WriteLatch(latch, 4095);
                                    double measurement2 = SelfTestUtils.ReadAndAverage(detectionNode, mDut);
                                    measuredValue = Math.Abs(measurement2 - measurement1);
                                    break;
                        case "Integrator Hold Mode":  // Integrator Hold Mode
                                    DefaultALC();
                                    int latchval = (int)mDut.ReadLatch(mNames.HWControlReg4);
                                    // Clears bit 4 (0x10), the same change ToggleALC("ON") makes;
                                    // for example 0x0013 becomes 0x0003.
                                    latchval = latchval & 0xFFEF;
                                    mDut.WriteLatch(mNames.HWControlReg4, latchval);
                                    mDut.WriteLatch("CRFS PRESTO_ALC_DET_OFS_DAC",0);
                                    double measurement3, measurement4;
                                    measurement3 = SelfTestUtils.ReadAndAverage("ABUS_ALC_LOG_DET", mDut);
                                    mDut.WriteLatch("CRFS PRESTO_ALC_DET_OFS_DAC",4095);
                                    measurement4 = SelfTestUtils.ReadAndAverage("ABUS_ALC_LOG_DET", mDut);
                                    mDut.WriteLatch("CRFS PRESTO_ALC_DET_OFS_DAC",0);
                                    latchval = (int)mDut.ReadLatch(mNames.HWControlReg1);
                                    // Sets bit 1 (0x02) of control register 1; the value is
                                    // written only after measurement5 is read.
                                    latchval = latchval | 0x02;
                                    double measurement5 = mDut.ReadAbus("ABUS_ALC_LOG_DET", 1, 10, 1);
                                    mDut.WriteLatch(mNames.HWControlReg1, latchval);
                                    double measurement6 = SelfTestUtils.ReadAndAverage("ABUS_ALC_LOG_DET", mDut);
                                    // The result is the reading just after the register write
                                    // minus the reading 15 s later. For example 2.10 then 2.05
                                    // gives 0.05. This row alone adds at least 15 s to the run.
                                    System.Threading.Thread.Sleep(15000);
                                    double measurement7 = SelfTestUtils.ReadAndAverage("ABUS_ALC_LOG_DET", mDut);
                                    measuredValue = measurement6 - measurement7;
                                    break;
                        default:
                                    throw new ArgumentException("No subtest named " + subtestObj);
                        }
                        // Only 'P' counts as a pass; any other character from CheckWithinLimits
                        // takes the fail branch.
                        subtestPassFail[i] = SelfTestUtils.CheckWithinLimits(lower, measuredValue, upper);
                        if (subtestPassFail[i] == 'P')
                            StatusService.UpdateConditionStatus(this, subtestObj, measuredValue, upper, lower, CalTestStatusEnum.Pass);
                        else
                        {
                            StatusService.UpdateConditionStatus(this, subtestObj, measuredValue, upper, lower, CalTestStatusEnum.Fail);
                            this.Status = PrimaryOutcome.Failed;
                        }
                        string DebugStr = String.Concat("Subtest: ", subtestObj, ", Measured Value: ", measuredValue.ToString("N4"));
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, DebugStr);
                    } // end try
                    catch (Exception cae)
                    {
                        // Logs the message plus any inner message. No condition status is written
                        // for this row, so it is reported only through the log and Status.
                        LoggingUtils.logErrorMessage(OperationName,cae.Message + " : " + (cae.InnerException != null ? cae.InnerException.Message : String.Empty));
                        this.Status = PrimaryOutcome.Failed;
                    }
                    IncrementProgress();
                } //end main for loop
                TimeSpan testdur = DateTime.Now - start;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Test Duration: " + testdur.ToString());
                return this.Status;  
        }
        #endregion
        #region Module Tear Down
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
        #endregion
        
        #region Helper Methods
        /// <summary>
        /// Sets AT1 and AT2 to 2, then lowers AT3 one step at a time from 24 until the ALC detector
        /// reading is at or below -0.03.
        /// </summary>
        private void SetALCDetPoint(ISlugAdjustment dut)
        {
            SelfTestUtils.setAT1orAT2(2, "AT1", dut);
            SelfTestUtils.setAT1orAT2(2, "AT2", dut);
            SelfTestUtils.setAT3(24, dut);
            // get reading from ALC Det
            double measurement = SelfTestUtils.ReadAndAverage("ABUS_ALC_DETECTOR",dut);
            int startAT = 24;
            // A reading of -0.01 at AT3 24 moves AT3 to 23 and reads again. The loop stops either
            // when the reading reaches -0.03 or below, or when AT3 reaches 2. In the second case
            // the method returns even if the reading is still above the target, after at most 22
            // steps.
            while (measurement > -.03)
            {
                if (startAT == 2)
                {
                    return;
                }
                else
                {
                    startAT--;
                    SelfTestUtils.setAT3(startAT, dut);
                    measurement = SelfTestUtils.ReadAndAverage("ABUS_ALC_DETECTOR",dut);
                }
            }
            return;
        }

        /// <summary>
        /// Writes the latch at min, min+step and so on while below max, reading the node after each
        /// write. Each reading is stored at slot i / step, so with min 0 the k-th reading lands in
        /// slot k. The array size is (max - min) / step + 1; with 0, 4096, 4095 that is 2.
        /// </summary>
        private double[] changeAndMeasure(string changingLatch, string abusNode, int min, int max, int step)
        {
            int numvals = (max - min) / step + 1;
            double[] array = new double[numvals];
            int cnt = 0;

            for (int i = min; i < max; i = i + step)
            {
                cnt = i / step;
                mDut.WriteLatch(changingLatch, i);
                array[cnt] = SelfTestUtils.ReadAndAverage(abusNode,mDut);

            }
            return array;
        }

        /// <summary>
        /// Same sweep as changeAndMeasure, but it reads two nodes at each latch value: row 0 holds
        /// the first node's readings and row 1 the second's, at the same column index.
        /// </summary>
        private double[,] changeAndMeasureTwice(string changingLatch, string abusNode, string abusNode2, int min, int max, int step)
        {
            int numvals = (max - min) / step + 1;
            double[,] array = new double[2,numvals];
            int cnt = 0;

            for (int i = min; i < max; i = i + step)
            {
                cnt = i / step;
                mDut.WriteLatch(changingLatch, i);
                array[0,cnt] = SelfTestUtils.ReadAndAverage(abusNode,mDut);
                array[1,cnt] = SelfTestUtils.ReadAndAverage(abusNode2,mDut);
            }
            return array;
        }

        /// <summary>
        /// Writes fixed values to seven ALC latches, so each DAC row starts from the same state
        /// whatever earlier rows changed.
        /// </summary>
        private void DefaultALC()
        {
            mDut.WriteLatch(mNames.BulkRDacNAme, 2300);
            mDut.WriteLatch(mNames.DetOffDacName, 1870);
            mDut.WriteLatch(mNames.LogOffDacName, 2048);
            mDut.WriteLatch(mNames.TCLatchName, 20);
            mDut.WriteLatch(mNames.AlcRefDacName, 1700);
            mDut.WriteLatch(mNames.AlcModBiasDacName, 4095);
            mDut.WriteLatch(mNames.AlcModOffsetDacName, 0);
        }

        /// <summary>
        /// Reads control register 4 and changes only bit 4 (0x10): "ON" clears it and "OFF" sets
        /// it. From 0x0025, "ON" gives 0x0025 and "OFF" gives 0x0035.
        /// </summary>
        private void ToggleALC(string state)
        {
            int latchval = (int)mDut.ReadLatch(mNames.HWControlReg4);
            if (state == "ON")
                latchval = latchval & 0xFFEF;
            else if (state == "OFF")
                latchval = (latchval & 0xFFEF) | 0x10;
            else
                latchval = latchval & 0xFFFF;

            mDut.WriteLatch(mNames.HWControlReg4, latchval);
        }
        #endregion
    }
}
