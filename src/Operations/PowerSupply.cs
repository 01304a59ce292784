#region Using directives

using Agilent.Etms.MeasurementDrivers.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AgSF = Agilent.SAFaultDetectives.TestLib;
using AgSL = Agilent.Apa.MfgTools.SlugUtils;
using AgSlug = Agilent.Etms.MeasurementDrivers.Interfaces;
using AgSys = Agilent.TMDeveloper.ComponentModel;
using AgTMF = Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;

#endregion Using directives

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    /// <summary>
    /// Checks the power supply voltages against the limits in PowerSupply.csv.
    /// </summary>
    [CalTestAlgorithm(102, "Power Supply Tests", OperationTypeEnum.Generic, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    class PowerSupply : SelfTestMeasurementModule
    {
        AgSF.CSVDrivingData drivingdata;
        AgSF.CSVDrivingData configPadB;
        System.Collections.ArrayList reqSubTests;

        // Device specific signal names
        // Only needed by operations that directly access the DUT.
        private AgSL.SlugNames mNames;

        // Example resource declaration...
        [AgSys.Resource(AgSys.ResourceKind.RfSourceReference, "SA")]
        private ISpectrumAnalyzer sa;

        /// <summary>
        /// Constructor for the operation when the Component is built
        /// using the Designer.  This constructor is never used.
        /// </summary>
        public PowerSupply(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor for the operation when USBTap reflection is being
        /// used.  This constructor is always used.
        /// </summary>
        public PowerSupply()
            : base()
        {
        }

        /// <summary>
        /// Override this method to assemble the environment for the component.
        /// NOTE!  This method assumes that the "Assemble" method has been called
        /// by the UFP.
        /// </summary>
        protected override void UserAssemble()
        {

            base.UserAssemble();

            // Get all the submodules here.

            sa = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));

        }

        /// <summary>
        /// User setup method. This method is where the LINEUP for the
        /// operation should be performed.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            // The operation starts as passed and only a failing or throwing subtest sets it to
            // failed. Nothing in UserRun sets it back to passed.
            Status = AgTMF.PrimaryOutcome.Passed;
            mNames = AgSL.SlugUtilities.GetNames(mDut);
            drivingdata = new AgSF.CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\PowerSupply.csv");
            configPadB = new AgSF.CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
            // Subtests run in the key order of PowerSupply.csv. An empty file gives zero progress
            // steps and an empty loop, and the operation still returns passed.
            reqSubTests = drivingdata.GetKeyDataList();

            DateTime startTime = DateTime.Now;
        }

        /// <summary>
        /// User module run method. This method is the start
        /// where the operation really begins.
        /// </summary>
        /// <param name="vars">
        /// An optional array of objects which can be operation dependant.
        /// Use this object array to pass data in and back out to the
        /// executives.
        /// </param>
        /// <returns>
        /// The status of the operation.
        /// </returns>
        public override AgTMF.PrimaryOutcome UserRun(object[] vars)
        {
            // One progress step per CSV row. IncrementProgress runs after the try/catch, so the
            // bar still reaches the total when a row throws.
            base.SetProgressBarTotalSteps(reqSubTests.Count);

            // Common variables
            String units, detectionNode, padbTestName, padbYAxisLabel;
            double lowerLimits, upperLimits, uncty;
            double abusScaleFactor;
            System.Collections.ArrayList actuals = new System.Collections.ArrayList();
            System.Collections.ArrayList results = new System.Collections.ArrayList();
            System.Collections.ArrayList resultFrom = new System.Collections.ArrayList();
            // status and output hold one slot per row and are indexed by row.
            System.Collections.Generic.List<char> status = new System.Collections.Generic.List<char>(new char[reqSubTests.Count]);
            System.Collections.Generic.List<double> output = new System.Collections.Generic.List<double>(new double[reqSubTests.Count]);

            // Duration is timed from the start of the run only; setup time is not included.
            DateTime startTime = DateTime.Now;

            // Used to determine individual results
            for (int i = 0; i < reqSubTests.Count; i++)
            {
                try
                {
                    String subTest = reqSubTests[i].ToString();
                    // A missing column or unparsable cell throws here. The whole row is then
                    // reported as failed through the catch and gets no condition status.
                    drivingdata.GetData(subTest, "Lower Limits", out lowerLimits);
                    drivingdata.GetData(subTest, "Upper Limits", out upperLimits);
                    drivingdata.GetData(subTest, "Abus Scale Factor", out abusScaleFactor);
                    drivingdata.GetData(subTest, "Detection Node", out detectionNode);
                    drivingdata.GetData(subTest, "Uncty", out uncty);
                    drivingdata.GetData(subTest, "Units", out units);
                    drivingdata.GetData(subTest, "PADB Test Name", out padbTestName);
                    drivingdata.GetData(subTest, "PADB Y Axis Label", out padbYAxisLabel);



                    // The reading is averaged from the named detection node and compared as
                    // returned.
                    output[i] = SelfTestUtils.ReadAndAverage(detectionNode, mDut);

                    // Both limits are inclusive here, unlike the strict comparisons in MaxPower
                    // and OutputAtten. A reading exactly on a limit passes.
                    if (output[i] >= lowerLimits && output[i] <= upperLimits)
                        status[i] = 'P';
                    else
                        status[i] = 'F';

                    // The format pads to two integer digits, e.g. 3.3 logs as "03.30" and -5.2 as
                    // "-05.20".
                    String message = subTest + " : \t" + "Measured Value: " +
                        string.Format("{0:00.00}", output[i]) + ",  " +
                        "Pass/Fail: " + status[i].ToString();

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, message);
                    if (status[i] == 'P')
                        StatusService.UpdateConditionStatus(this, subTest, output[i], upperLimits, lowerLimits, CalTestStatusEnum.Pass);
                    else
                    {
                        StatusService.UpdateConditionStatus(this, subTest, output[i], upperLimits, lowerLimits, CalTestStatusEnum.Fail);
                        // One failing row fails the operation, but the loop keeps going so every
                        // row still gets its own status.
                        Status = AgTMF.PrimaryOutcome.Failed;
                    }
                }
                catch (Exception e)
                {
                    // Only the outer message is logged here.
                    LoggingUtils.logErrorMessage(OperationName, e.Message);
                    Status = AgTMF.PrimaryOutcome.Failed;
                }
                IncrementProgress();
            }

            TimeSpan timeSpan = DateTime.Now - startTime;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Test Duration: " + timeSpan.ToString());

            // Returns the status kept across all rows; per-row results go through StatusService.
            return Status;

        }

        // Ensure all resources are released, and all used variables are cleared.
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
    }
    // end of skeleton operation
}
