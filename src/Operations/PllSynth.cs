using System;
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.Data;

using Agilent.SAFaultDetectives.TestLib;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.Apa.MfgTools.MfgUtils;


namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    /// <summary>
    /// Implements a simple Pll Synthesizer Self Test
    /// </summary>
	[DesignerCategory("Code")]
    [CalTestAlgorithm(200, "PLL Synthesizer Test", OperationTypeEnum.Both, OperationRecoverTypeEnum.None)]
    class PllSynth : SelfTestMeasurementModule
    {


        #region  Private fields
        private CSVDrivingData drivingdata;
        private CSVDrivingData configPadB;
        private System.Collections.ArrayList reqSubTests;
        private Agilent.Apa.MfgTools.SlugUtils.SlugNames mNames;
        #endregion

        #region Constructors
		
		/// <summary>
		/// Required by the designer for hosting the component.
		/// </summary>
		/// <remarks>
		/// This constructor is the primary constructor, and should be used for general instantiation.
		/// </remarks>
		/// <param name="container">The container for this module.</param>
		public PllSynth(IContainer container) : base(container)
		{
		}

		/// <summary>
		/// Designer use only.
		/// </summary>
		/// <remarks>
		/// This constructor is provided so that the component will work when added to the toolbox 
		/// and dragged onto the designer.
		/// </remarks>
        public PllSynth()
            : base()
        {
        }
			
		#endregion

        #region Operation Overrides
        /// <summary>
        /// Occurs at the start of an operation that uses the module, after creating the operation dialog and before calling 
        /// UserRun. 
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            
            // The names are looked up here, per operation, because mDut is only bound after
            // assembly.
            mNames = SlugUtilities.GetNames(mDut);
            Status = PrimaryOutcome.Pass;

            // Both CSV files are read from the working directory each time setup runs. A missing
            // file makes setup throw, so UserRun is never reached.
            drivingdata = new CSVDrivingData(SelfTestUtils.WorkingDirectory + @"\csv\PllSynth.csv");
            configPadB = new CSVDrivingData(SelfTestUtils.WorkingDirectory + @"\csv\config_PADB.csv");


            // Each key row is one frequency step. The row count sets the progress total and the
            // sizes of the result arrays.
            reqSubTests = drivingdata.GetKeyDataList();
        }

        /// <summary>
        /// Run method for this operation.
        /// </summary>
        /// <param name="vars"></param>
        /// <returns>PrimaryOutcome, Pass or Fail.</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            //Setup for progress bar.
            SetProgressBarTotalSteps(reqSubTests.Count);
            ////Record each status for each line
            string units, det_node;
            double ll, ul,ll2,ul2, freq, uncty,scaling;
            double[] measurement = new double[reqSubTests.Count];
            double[] measureuncty = new double[reqSubTests.Count];
            double[] lowerlimit = new double[reqSubTests.Count];
            double[] upperlimit = new double[reqSubTests.Count];
            double[] phasedet = new double[reqSubTests.Count];
            double[] frequency = new double[reqSubTests.Count];
            char[] tunefail = new char[reqSubTests.Count];
            char[] phasefail = new char[reqSubTests.Count];
            DateTime startTime_PllSynth = DateTime.Now;
            //Drop source power
            SelfTestUtils.Default_out(1000, mDut);
            //check for new VCO
            Boolean bL9 = NewVCO();

            // An exception on one row marks the whole run as Fail. The loop then continues with
            // the next row.
            for (int i = 0; i < reqSubTests.Count; i++)
            {
                try
                {
                    string KeyLabel = reqSubTests[i].ToString();
                    drivingdata.GetData(KeyLabel, "Lower Limits", out ll);
                    drivingdata.GetData(KeyLabel, "Upper Limits", out ul);
                    drivingdata.GetData(KeyLabel, "Lower Limits newVCO", out ll2);
                    drivingdata.GetData(KeyLabel, "Upper Limits newVCO", out ul2);
                    drivingdata.GetData(KeyLabel, "Frequency", out freq);
                    drivingdata.GetData(KeyLabel, "Uncty", out uncty);
                    drivingdata.GetData(KeyLabel, "Units", out units);
                    drivingdata.GetData(KeyLabel, "Detection Node", out det_node);
                    drivingdata.GetData(KeyLabel, "Abus Scaling Factor", out scaling);
                    int interrupts = 0;

                    // On the new VCO the tune voltage sits higher, so the newVCO limits replace
                    // the standard ones for logging and status.
                    if (bL9)//if l9 - use hihgher vTune range
                    {
                        ul = ul2;
                        ll = ll2;
                    }

                    measureuncty[i] = 0;
                    frequency[i] = freq;
                    phasedet[i] = 0;
                    lowerlimit[i] = ll;
                    upperlimit[i] = ul;


                    //write the VCO freq
                    SelfTestUtils.WriteVCOFreqMHz(freq, mDut);
                    
                    //clear the interrupt latches
                    mDut.WriteLatch("CRFS INT_CLR_ALL", 255);

                    // This runs right after the latches are cleared, so only interrupts raised
                    // since the frequency write are seen.
                    interrupts = (int)mDut.ReadLatch("CRFS INT_ALL");
                    measurement[i] = SelfTestUtils.ReadAndAverage(det_node, mDut);
                    // Bit 3 of the interrupt latch is the phase-detector flag. For example, 0x0C
                    // gives (12 & 8) >> 3 = 1, which is a phase fail.
                    phasedet[i] = ((interrupts & 8) >> 3);

                    tunefail[i] = 'P';
                    phasefail[i] = 'P';

                    if (phasedet[i] == 1)
                        phasefail[i] = 'F';
                    // A reading fails outside the limit window chosen above. The comparison is
                    // exclusive, so a value equal to a limit counts as outside.
                    if (measurement[i] <= ll || measurement[i] >= ul)
                        tunefail[i] = 'F';

                    //report fails
                    if (tunefail[i] == 'F' || phasefail[i] == 'F')
                        Status = PrimaryOutcome.Fail;

                    //write to window
                    string text = freq.ToString() + " MHz, Vtune: " + measurement[i] + ", Pass/Fail(vtune/phasedet): (" + tunefail[i] + "/" + phasefail[i] + ")";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, text);

                    if (tunefail[i] == 'P' && phasefail[i] == 'P')
                        StatusService.UpdateConditionStatus(this, freq.ToString(), measurement[i], ul, ll, CalTestStatusEnum.Pass);
                    else
                        StatusService.UpdateConditionStatus(this, freq.ToString(), measurement[i], ul, ll, CalTestStatusEnum.Fail);

                }
                catch (Exception ex)
                {
                    LoggingUtils.logErrorMessage(OperationName, ex.Message);
                    Status = PrimaryOutcome.Fail;
                }

                IncrementProgress();
            }
            TimeSpan PllSynthDuration = DateTime.Now - startTime_PllSynth;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, "Test Duration: " + PllSynthDuration.ToString());
            return Status;
        }
        //check for L9
        private bool NewVCO()
        {
            // Tunes to 5750 MHz and reads Vtune there. A reading closer to 10.93 than to 14.2
            // means the new VCO. For example, 11.5 gives a distance of 2.7 from 14.2 against 0.57
            // from 10.93, so the result is true.
            mDut.SynthFrequency_MHz = 5750;
            double vtune = SelfTestUtils.ReadAndAverage("ABUS_VCO_VTUNE", mDut);

            if (Math.Abs(vtune - 14.2) > Math.Abs(vtune - 10.93))
                return true;

            return false;
        }
        /// <summary>
        /// Occurs after running an operation that uses this module. This method does not run if the UserRun, UserAssemble, or
        /// UserSetup methods cause an exception to occur.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();

        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Returns "F" if any entry is 'F', otherwise "P". An empty array gives "P".
        /// </summary>
        private string PassFail(char[] fails)
        {
            string returnstring = "";
            for (int i = 0; i < fails.Length; i++)
                returnstring += fails[i].ToString();
            if (returnstring.Contains("F"))
                return "F";
            return "P";

        }
        
        #endregion
    }


}
