#region Using directives

using Agilent.Etms.MeasurementDrivers.Interfaces;
using System;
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
    /// Measures each output attenuator step against a reference power level.
    /// </summary>
    [CalTestAlgorithm(802, "Output Attenuators", OperationTypeEnum.Generic, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    class OutputAtten : SelfTestMeasurementModule
    {
        AgSF.CSVDrivingData drivingdata;
        AgSF.CSVDrivingData configPadB;
        System.Collections.ArrayList reqSubTests;

        // Example resource declaration...
        [AgSys.Resource(AgSys.ResourceKind.RfSourceReference, "SA")]
        private ISpectrumAnalyzer sa;

        // Device specific signal names
        // Only needed by operations that directly access the DUT.
        private AgSL.SlugNames mNames;

        /// <summary>
        /// Constructor for the operation when the Component is built
        /// using the Designer.  This constructor is never used.
        /// </summary>
        public OutputAtten(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor for the operation when USBTap reflection is being
        /// used.  This constructor is always used.
        /// </summary>
        public OutputAtten()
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
            // *** DO NOT EDIT THE USER ASSEMBLE METHOD ***
            // *** DO NOT ADD STATEMENTS TO THIS METHOD ***
            // put any user-assemble specific statements in the UserSetup() method below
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
            // put lineup specific set-up statements here.
            base.UserSetup();
            sa.ClearErrorQueue();
            mNames = AgSL.SlugUtilities.GetNames(mDut);

            Status = AgTMF.PrimaryOutcome.Passed;
            drivingdata = new AgSF.CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\OutputAtten.csv");
            configPadB = new AgSF.CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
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
            base.SetProgressBarTotalSteps(reqSubTests.Count);

            // Common variables
            String units, padbTestName, padbYAxisLabel;
            double lowerLimits, upperLimits, frequency, uncty, Attenuation;
            double refvalue = -200.00;
            double measvalue = -200.00;
            double outvalue = -200.00;

            DateTime startTime = DateTime.Now;
            drivingdata.GetData("AT4_30dB", "Frequency", out frequency);
            SelfTestUtils.Default_out(frequency, mDut);
            SelfTestUtils.ChangeOutputAttenuation(0x9FFE, mDut);
            sa.Attenuation_dB = 20;
            MiscUtils.sleep(500);
            double scalar_Ref = SelfTestUtils.FindSignalAndMeasure(frequency, -20.0, 30.0, 20, sa);
            SelfTestMeasurementModule.Debugging("Determining reference power point", 1, "SA", scalar_Ref);

            // Used to determine individual results
            for (int i = 0; i < reqSubTests.Count; i++)
            {

                try
                {
                    String subTest = reqSubTests[i].ToString();
                    drivingdata.GetData(subTest, "Lower Limits", out lowerLimits);
                    drivingdata.GetData(subTest, "Upper Limits", out upperLimits);
                    drivingdata.GetData(subTest, "Frequency", out frequency);
                    drivingdata.GetData(subTest, "Attenuator", out Attenuation);
                    drivingdata.GetData(subTest, "Uncty", out uncty);
                    drivingdata.GetData(subTest, "Units", out units);
                    drivingdata.GetData(subTest, "PADB Test Name", out padbTestName);
                    drivingdata.GetData(subTest, "PADB Y Axis Label", out padbYAxisLabel);
                    switch (subTest)
                    {

                        case "AT4_30dB":
                        case "AT5_16dB":
                        case "AT5_8dB":
                        case "AT5_4dB":
                        case "AT5_2dB":
                        case "AT6_30dB":
                        case "AT7_16dB":
                        case "AT7_8dB":
                        case "AT7_4dB":
                        case "AT7_2dB":

                            SelfTestUtils.ChangeOutputAttenuation(Attenuation, mDut);
                            measvalue = SelfTestUtils.FindSignalAndMeasure(frequency, -30.0, 30.0, 3, sa); // use faster sweep, no need to find preciese peak
                            if (SelfTestUtils.WithinTolerance(refvalue, measvalue, 10.0)) // re-find signal if there are not changes between two consecutive sweeps
                                measvalue = SelfTestUtils.FindSignalAndMeasure(frequency, -50.0, 30.0, 5, sa);
                            
                            refvalue = measvalue;                            
                            outvalue = scalar_Ref - measvalue;
                            SelfTestMeasurementModule.Debugging(subTest, 2, "SA", scalar_Ref, measvalue, outvalue, "Reference point - power measured with attenuator on", lowerLimits, upperLimits);
                            break;

                        case "Bypass":
                            SelfTestUtils.ChangeOutputMode("Bypass",mDut);
                            measvalue = SelfTestUtils.FindSignalAndMeasure(frequency, -30.0, 30.0, 3, sa); // use fast sweep, no need to find preciese peak
                            outvalue = scalar_Ref - measvalue;                            
                            SelfTestMeasurementModule.Debugging(subTest, 2, "SA", scalar_Ref, measvalue, outvalue, "Reference point - power measured through bypass path", lowerLimits, upperLimits);
                            break;
                        default:
                            throw new ArgumentException("No subtest named " + subTest);
                    }
                    if (outvalue < upperLimits && outvalue > lowerLimits)
                    {
                        StatusService.UpdateConditionStatus(this, subTest, outvalue, upperLimits, lowerLimits, CalTestStatusEnum.Pass);
                    }
                    else
                    {
                        StatusService.UpdateConditionStatus(this, subTest, outvalue, upperLimits, lowerLimits, CalTestStatusEnum.Fail);
                        Status = AgTMF.PrimaryOutcome.Failed;
                    }
                    String message = subTest +
                        "\tRef: " + scalar_Ref.ToString("N2") +
                        "\tMeas: " + measvalue.ToString("N2") +
                        "\tDelta: " + outvalue.ToString("N2");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, message);
                }
                catch (Exception e)
                {
                    LoggingUtils.logErrorMessage(OperationName, e.Message + " : " + (e.InnerException != null ? e.InnerException.Message : ""));
                    Status = AgTMF.PrimaryOutcome.Failed;
                }
                IncrementProgress();
            }
            this.UserCleanup();
            TimeSpan timeSpan = DateTime.Now - startTime;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Test Duration: " + timeSpan.ToString());

            return Status;
        }

        // Ensure all resources are released, and all used variables are cleared.
        protected override void UserCleanup()
        {
            base.UserCleanup();
            SelfTestUtils.PresetSA(sa);
            sa.SweepContinuousState = true;
        }
    } // end of skeleton operation
}
