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
    /// Self test operation for the attenuators 1, 2 and 3.
    /// </summary>
    [CalTestAlgorithm(501, "Attenuators1-2-3", OperationTypeEnum.Generic, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    class AT123 : SelfTestMeasurementModule
    {
        AgSF.CSVDrivingData drivingdata;
        AgSF.CSVDrivingData configPadB;
        System.Collections.ArrayList reqSubTests;
        System.Collections.ArrayList subStatus;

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
        public AT123(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor for the operation when USBTap reflection is being
        /// used.  This constructor is always used.
        /// </summary>
        public AT123()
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
            Status = AgTMF.PrimaryOutcome.Passed;
            mNames = AgSL.SlugUtilities.GetNames(mDut);
            drivingdata = new AgSF.CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\AT123.csv");
            configPadB = new AgSF.CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
            subStatus = new System.Collections.ArrayList();
            reqSubTests = drivingdata.GetKeyDataList();

            SelfTestUtils.Default_out(3.0, mDut);

            // set the attenuator banks
            SelfTestUtils.setTOPSattenuation(15, "AT1", mDut);
            SelfTestUtils.setTOPSattenuation(15, "AT2", mDut);
            // rail IQ offsets to ensure no correction damage
            AgSL.SlugUtilities.RailIQOffsets(mDut);
            // set required DAC latch values
            mDut.WriteLatch("CRFS PRESTO_VBLO_DAC", 18348);
            mDut.WriteLatch(mNames.IQQuadDacName, 34000);
            mDut.WriteLatch(mNames.PrelevelDacName, 32000);
            mDut.WriteLatch(mNames.AlcModBiasDacName, 3200);
            mDut.WriteLatch(mNames.AlcModOffsetDacName, 0);
        }

        /// <summary>
        /// For each row, measures the drop from the reference to the test attenuator settings both
        /// on the detector (relative) and on the analyzer (absolute), and checks the one nearer the
        /// centre of the limits.
        /// </summary>
        public override AgTMF.PrimaryOutcome UserRun(object[] vars)
        {
            base.SetProgressBarTotalSteps(reqSubTests.Count);

            System.Collections.ArrayList referenceSettings, testSettings;
            String detectionNode;
            double lowerLimits, upperLimits, frequency;
            double relative, absolute, measuredValue;

            DateTime startTime = DateTime.Now;
            for (int i = 0; i < reqSubTests.Count; i++)
            {
                try
                {
                    String subTest = reqSubTests[i].ToString();
                    drivingdata.GetData(subTest, "Reference Settings", out referenceSettings);
                    drivingdata.GetData(subTest, "Test Settings", out testSettings);
                    drivingdata.GetData(subTest, "Detection Node", out detectionNode);
                    drivingdata.GetData(subTest, "Frequency", out frequency);
                    drivingdata.GetData(subTest, "Lower Limits", out lowerLimits);
                    drivingdata.GetData(subTest, "Upper Limits", out upperLimits);
                    double[] reference = SelfTestUtils.ConvertArrayListToDouble(referenceSettings);
                    double[] test = SelfTestUtils.ConvertArrayListToDouble(testSettings);

                    // relative: the drop the detector sees, in dB
                    double referenceReading = initAT123(reference, detectionNode);
                    double testReading = initAT123(test, detectionNode);
                    relative = 10 * Math.Log10(referenceReading / testReading);

                    // absolute: the drop the analyzer sees, in dB
                    initAT123(reference);
                    double referenceLevel = SelfTestUtils.FindSignalAndMeasure(frequency, -50.0, 30.0, 3, sa);
                    initAT123(test);
                    double testLevel = SelfTestUtils.FindSignalAndMeasure(frequency, referenceLevel - upperLimits, referenceLevel, 3, sa);
                    absolute = referenceLevel - testLevel;

                    measuredValue = ChooseMeasurementMethod(relative, absolute, lowerLimits, upperLimits);
                    char rowStatus = SelfTestUtils.CheckWithinLimits(lowerLimits, measuredValue, upperLimits);
                    subStatus.Add(rowStatus);
                    StatusService.UpdateConditionStatus(this, subTest, measuredValue, upperLimits, lowerLimits, rowStatus == 'P' ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail);

                    String message = subTest + "\tRelative: " + relative.ToString("N2") + "\tAbsolute: " + absolute.ToString("N2") + "\tPass/Fail: " + rowStatus;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, message);
                }
                catch (Exception e)
                {
                    LoggingUtils.logErrorMessage(OperationName, e.Message + " : " + (e.InnerException != null ? e.InnerException.Message : ""));
                    subStatus.Add('F');
                }
                IncrementProgress();
            }

            if (CheckSubTestPassFail((char[])subStatus.ToArray(typeof(char))) == 'F')
                Status = AgTMF.PrimaryOutcome.Failed;

            TimeSpan timeSpan = DateTime.Now - startTime;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Test Duration: " + timeSpan.ToString());
            return Status;
        }

        double ChooseMeasurementMethod(double dRelativeResult, double dAbsoluteResult, double dLowerLimits, double dUpperLimits)
        {
            double dDesignCenter = (dUpperLimits + dLowerLimits) / 2;
            double dRelativeResultDeviation = Math.Abs(dRelativeResult - dDesignCenter);
            double dAbsoluteResultDeviation = Math.Abs(dAbsoluteResult - dDesignCenter);

            if (dRelativeResultDeviation > dAbsoluteResultDeviation)
                return dAbsoluteResult;
            else
                return dRelativeResult;
        }
        double ChooseMeasurementMethod(double dRelativeResult, double dAbsoluteResult, double dSaResult, double dLowerLimits, double dUpperLimits)
        {
            double dDesignCenter = (dUpperLimits + dLowerLimits) / 2;
            double dRelativeResultDeviation = Math.Abs(dRelativeResult - dDesignCenter);
            double dAbsoluteResultDeviation = Math.Abs(dAbsoluteResult - dDesignCenter);
            double dSaResultDeviation = Math.Abs(dSaResult - dDesignCenter);

            if (dRelativeResultDeviation > dAbsoluteResultDeviation || dRelativeResultDeviation > dSaResultDeviation)
                if (dAbsoluteResultDeviation > dSaResultDeviation)
                    return dSaResult;
                else
                    return dAbsoluteResult;
            else
                return dRelativeResult;
        }

        // Ensure all resources are released, and all used variables are cleared.
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        private char CheckSubTestPassFail(char[] status)
        {
            char retStatus = 'P';

            for (int i = 0; i < status.Length; i++)
            {
                if (status[i] == 'F')
                    retStatus = 'F';
            }
            return retStatus;
        }

        private double initAT123(double[] dAttenuatorSettings, string sDetectionNode)
        {
            SelfTestUtils.setAT1orAT2((int)dAttenuatorSettings[0], "AT1", mDut);
            SelfTestUtils.setAT1orAT2((int)dAttenuatorSettings[1], "AT2", mDut);
            SelfTestUtils.setAT3(dAttenuatorSettings[2], mDut);
            return ReadAndAverage(sDetectionNode, mDut);
        }

        private void initAT123(double[] dAttenuatorSettings)
        {
            SelfTestUtils.setAT1orAT2((int)dAttenuatorSettings[0], "AT1", mDut);
            SelfTestUtils.setAT1orAT2((int)dAttenuatorSettings[1], "AT2", mDut);
            SelfTestUtils.setAT3(dAttenuatorSettings[2], mDut);
            SelfTestUtils.ChangeOutputMode("Bypass", mDut);
        }

        private double ReadAndAverage(string sDetectionNode, AgSlug.ISlugAdjustment dut)
        {
            double dAverage = 0.0;
            double[] results = new double[10];

            dut.ReadAbus(sDetectionNode, 1, 5.0, 1.0);

            for (int i = 0; i < 10; i++)
            {
                results[i] = dut.ReadAbus(sDetectionNode, 1, 5.0, 1.0);
                dAverage += results[i];
            }
            dAverage /= 10;
            return dAverage;
        }
    }
    // end of skeleton operation
}
