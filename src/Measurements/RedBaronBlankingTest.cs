/*
 * Runs a two-check blanking verification. After the operator confirms the cabling, it sets the
 * source under test to play a looping waveform and sets the analyzer to measure its power over
 * time. It then reads the amplitude at a fixed marker time and at the trace peak. The difference
 * between those two readings and the peak amplitude are each checked against fixed limits. The
 * analyzer driver must be resolved in UserAssemble before UserRun uses mAnal, and the run's
 * overall pass or fail is reported through UpdateStatus.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.IO;
 using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.CRFSourceCalibration;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.SAFaultDetectives.TestLib;


namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Measurements
{
    /// <summary>
    /// Registers the step as algorithm 855, a verification operation whose recover type is
    /// Continue.
    /// </summary>
    [CalTestAlgorithm(855, "Red Baron Blanking Verification", OperationTypeEnum.Verification, OperationRecoverTypeEnum.Continue)]
    [DesignerCategory("Code")]
    class RedBaronBlankingTest : SelfTestMeasurementModule
    {

        /// <summary>
        /// Analyzer driver, looked up under the "ANAL" key and assigned in UserAssemble; it is null
        /// until then.
        /// </summary>
        [Resource(ResourceKind.MeasurementDriver, "ANAL")]
        protected ISlugAdjustment mAnal;


        /// <summary>
        /// Designer-style constructor that passes the component container to the base module.
        /// </summary>
        public RedBaronBlankingTest(IContainer container)
            : base(container)
        {
            //1) needs RFIO loopback cablle - Must use E6617-60021
            //2) BNC Tee to trigger 3 follow by same cable that lwvel trigger measurement to 1 of the tee. The other side for trigger 3.
            //3) Once it run, the ANAL must able to trigger , otherwise cannot proceed.

        }


        public RedBaronBlankingTest()
        {
        }

        protected override void UserSetup()
        {
            // We'll simply write a couple simple things to the log telling us the
            // name of the operation step, and the start time 
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Operation: " + OperationName);
            // Stamps the wall-clock start so the log shows when this step began.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Start Time - " + DateTime.Now.ToString());
        }

        // ----- Save the results to a file 
        private void res_file(int[] freq, string[] marker, string[] status)
        {

            // The relative file name resolves against the process working directory, and any
            // earlier copy is deleted so each write starts fresh.
            FileInfo t = new FileInfo("RedBaronBlankingTest.txt");
            if (t.Exists)
                t.Delete(); 
            StreamWriter sw = t.CreateText();
            // The row count comes from marker alone, so freq and status must each hold at least
            // that many entries or indexing throws.
            int n = marker.GetLength(0);
            for (int i = 0; i < n; i++)
                sw.WriteLine(Convert.ToString(freq[i]) + "," + marker[i] + "," + status[i]);
            sw.Flush();
            sw.Close();
        }


        protected override void UserAssemble()
        {
            // Base assembly runs first so the module's own resources are set up before the
            // analyzer submodule is fetched.
            base.UserAssemble();
            // This is necessary for measurement modules that use external source devices like an analyzer or scope
            // It displays a prompt for which analyzer driver to use, then stores the result in mAnal
            mAnal =
                (ISlugAdjustment)SubmoduleService.GetSubmodule(this, "ANAL", typeof(ISlugAdjustment));
        }

        // THIS IS WHERE THE ACTUAL MEASUREMENT TAKES PLACE
        public override PrimaryOutcome UserRun(object[] vars)
        {
            double upper = 0, lower = 0, meas = 0;
            string testName;
            int TotalTestStep = 1, sampleQty = 1;
            bool overallStatus = true;
            DateTime opStartTime = DateTime.Now;
            // Sized 1 × 1 × 2 = 2, one slot per check in the two-pass loop below.
            string[] measStatus = new string[(sampleQty * TotalTestStep * 2)];
            int resQty = 0;
            bool result_file = false;
            string res1 = null;

            // Limits for the negated blanking delta: it passes only between -70 and -57 inclusive,
            // meaning the blanked level must sit 57 to 70 below the peak.
            int blanking_pow_max=-57; 
			int blanking_pow_min=-70;

            // Peak waveform amplitude must fall between 3 and 8 inclusive.
            int wave_level_max=8;
            int wave_level_min=3;
            List<double> freqList = new List<double>(new double[] { 0 });
            // With one frequency and one sample this is 2, matching the two IncrementProgress
            // calls in the check loop.
            int totalSteps = TotalTestStep * freqList.Count * sampleQty * 2;
            SetProgressBarTotalSteps(totalSteps);

            ISequenceService seqService = (ISequenceService)GetService(typeof(ISequenceService));
            string testmsg = "Use qty. 2 of part num E6617-60021\n" +
                "1)  Conn. MPA Port0 to RF In, Left, use E6617-60021\n" + 
                "2)  Conn. BNC Tee To Trig 3 on MPA\n" +
                "3)  Conn. one side of Tee to Trig IN, Left\n" +
                "4)  Conn. other side of Tee to Trig 3, Right\n" +
                "5)  Conn. MPA RF IN to RF OUT, Right, use E6617-60021";

            // Any reply other than DecisionButton2 continues with the measurement; DecisionButton2
            // goes to the abort branch, which fails the step.
            if (seqService.PopupDialogBox(testmsg, "OK", "Cancel", "", "", "") != (int)PopupDialogResult.DecisionButton2)
            {

            try
            {
                // This flag is set here, and nothing in this method reads it afterwards.
                result_file = true;

                // Declare variables
                int freqStartPoint = 0;
                // freqStartPoint and freqEndPoint give a count of 10, which sizes selMeasVecStr.
                int freqEndPoint = 10;
                int sweepFreqInterval = 5000; //Set To a 5 GHz interval
                string selMeas = null;
                int sweepPower = 1;
                string[] selMeasVecStr = new string[(freqEndPoint - freqStartPoint)];
                string[] selMeasVec = new string[2000];
                double AmpBlanked = 100;
                double AmpPeak = -100;
                double blankingAmp = 0;
                int burstWidth = 5;// 5 u Second

                mDut.WriteDevice("SYST:PRES:USER:ALL");
                // freqStartPoint (0) is reused here as the source output level, so the source
                // plays at 0 dBm.
                mDut.WriteDevice("SOUR:POW:AMPL " + Convert.ToString(freqStartPoint) + " DBM");
                mDut.WriteDevice("SOUR:FREQ " + Convert.ToString(sweepFreqInterval) + " MHZ");
                mDut.WriteDevice("SOUR:POW:ALC OFF "); //Turn OFF auto level control
                mDut.WriteDevice("SOUR:RAD:ARB:WAV \"802.11AC_80MHZ_BCM.WFM\";*WAI");//Software fault must have *WAI
                mDut.WriteDevice("SOUR:RAD:ARB:STATE ON");
                mDut.WriteDevice("OUTP:STAT ON");
				////  Part B of calibration************************************
                mAnal.WriteDevice("SYST:PRES:USER:ALL");
                mAnal.WriteDevice("INST:SEL WLAN");
                mAnal.WriteDevice("CONF:PVT");
                mAnal.WriteDevice("RAD:STAN AC80");
                // The analyzer triggers from external input 1, which the tee wiring in the prompt
                // feeds from the source's trigger.
                mAnal.WriteDevice("TRIG:PVT:SOUR EXT1");

                mAnal.WriteDevice("SENS:FREQ:CENT " + Convert.ToString(sweepFreqInterval) + " MHZ");
                // The RF range is 0 + 12 = 12, leaving 12 of headroom above the 0 dBm source
                // level.
                mAnal.WriteDevice("SENS:POW:RF:RANG " + Convert.ToString(freqStartPoint + 12)); 
                mAnal.WriteDevice("PVT:BURS:TIME " + Convert.ToString(burstWidth) + " US");

                mAnal.WriteDevice("PVT:AVER:COUNT 100");
                mAnal.WriteDevice("PVT:AVER:STATE ON");
                mAnal.WriteDevice("INIT:CONT OFF");
                // The *OPC? query returns only after the averaged acquisition completes, so the
                // ReadDevice that follows blocks until the sweep is done.
                mAnal.WriteDevice("INIT;*OPC?");
       
                res1 = mAnal.ReadDevice();
			    // After the reference level changes, a second synchronized acquisition runs so the
			    // markers read a trace taken with the new scale.
			    mAnal.WriteDevice("DISP:PVT:VIEW1:WIND:TRACE:Y:SCALE:RLEVEL 10");
                mAnal.WriteDevice("INIT:CONT OFF");
                mAnal.WriteDevice("INIT;*OPC?");

                res1 = mAnal.ReadDevice();
                mAnal.WriteDevice("CALC:PVT:MARK1:STAT ON");
                // The marker is placed at 2 × 5 = 10 µs, twice the burst time, where the blanked
                // level is read.
                mAnal.WriteDevice("CALC:PVT:MARK1:X " + Convert.ToString(burstWidth * 2) + " US");
                
                //marker 1
                mAnal.WriteDevice("CALC:PVT:MARK1:Y?");
                // InvariantCulture parses the instrument's decimal-point reply no matter what
                // locale the PC uses.
                AmpBlanked = Convert.ToDouble(mAnal.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture);                
 
                // A peak search moves the same marker to the trace maximum, so it must follow the
                // blanked reading.
                mAnal.WriteDevice("CALC:PVT:MARK1:MAX");
                mAnal.WriteDevice("CALC:PVT:MARK1:Y?"); //Read the amplitude
                AmpPeak = Convert.ToDouble(mAnal.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture);
                // For example, a peak of 5 and a blanked reading of -60 give 65, which pass 0
                // negates to -65, inside -70..-57.
                blankingAmp = AmpPeak - AmpBlanked;
    


                for (int i = 0; i < 2; i++)
                {
                    if (i == 0)  // amplitude blank
                    {
                        testName = string.Format("Blanking Delta",
                        Convert.ToString(sweepFreqInterval), freqStartPoint);
                        // Negated so a deeper blank gives a more negative value that can be
                        // compared against the negative limits.
                        meas = -blankingAmp;
                        upper = blanking_pow_max;
                        lower = blanking_pow_min;

                    }
                    else  //amplitude max
                    {
                        testName = string.Format("Max Waveform Ampl",
                       Convert.ToString(sweepFreqInterval), freqStartPoint);
                        meas = AmpPeak;
                        upper = wave_level_max;
                        lower = wave_level_min;
                        
                    }
  		      
                    // Each check's result is reported on its own and also ANDed into
                    // overallStatus, so one failure fails the whole step.
                    bool measStatusBoolean = MiscUtils.CheckLimits(meas, lower, upper); //check
                    StatusService.UpdateConditionStatus(this, testName, meas, upper, lower, measStatusBoolean ? CalTestStatusEnum.Passed : CalTestStatusEnum.Failed);
                    overallStatus &= measStatusBoolean;
                    // Gives the framework a chance to pause between the two checks.
                    PauseService.Check(this);
                    IncrementProgress();

                    // Bounds are inclusive, the same as the pass/fail status sent just above.
                    if ((meas > upper) || (meas < lower))
                    {
                        measStatus[resQty] = "FAIL";
                    }
                    else
                    {
                        measStatus[resQty] = "PASS";
                    }
                    resQty += 1;
                    
                    }

            }
            catch (Exception ex)
            {
                // An instrument or parse error skips any checks still pending; the inner
                // exception's message is appended when one exists.
                LoggingUtils.logErrorMessage(OperationName, ex.Message + " : " + (ex.InnerException != null ? ex.InnerException.Message : ""));
                overallStatus = false;
            }
            
            finally
            {
            }
            }  //user pass connection
            else
            {
                // The operator declined the connection prompt, so nothing is measured and the step
                // fails.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "User aborted the connection prompt");
                 overallStatus = false;
            }
            // Both the abort path and the measured path reach this point, so the status is always
            // updated before the method returns.
            UpdateStatus(overallStatus);
            var opEndTime = DateTime.Now;
            var opTime = opEndTime - opStartTime;
            // The elapsed time from opStartTime is written only at Debug verbosity.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Test Duration: " + opTime.ToString());
            return Status;

        }
    }

}
