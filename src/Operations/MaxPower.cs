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
    /// Measures the maximum output power at each frequency point listed in MaxPower.csv.
    /// </summary>
    [CalTestAlgorithm(803, "Max Power", OperationTypeEnum.Generic, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    class MaxPower : SelfTestMeasurementModule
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
        public MaxPower(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor for the operation when USBTap reflection is being
        /// used.  This constructor is always used.
        /// </summary>
        public MaxPower()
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
            drivingdata = new AgSF.CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\MaxPower.csv");
            configPadB = new AgSF.CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
            reqSubTests = drivingdata.GetKeyDataList();
            DateTime startTime = DateTime.Now;
            SelfTestUtils.PresetSA(sa);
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
            string units;
            string requiredOption;
            double lowerLimits, upperLimits, frequency, uncty;
            double measuredValue = -200.00;
            double[] startPowerLevel = new double[reqSubTests.Count];
            double[] intermediatePowerLevel = new double[reqSubTests.Count];
            double[] endPowerLevel = new double[reqSubTests.Count];
            double[] powerDifference = new double[reqSubTests.Count];

            DateTime startTime = DateTime.Now;
            SelfTestUtils.Default_out(1000.0, mDut);

            // Only the corrections will change the offset, the IP will do the attenuation.
            mDut.WriteLatch(mNames.HWControlReg1, 0x9FFE);

            // bypass Output Attenuators
            ChangeOutputMode("Bypass");

            // set the start attenuation to 40 dB
            sa.Attenuation_dB = 40;
            sa.ReferenceLevel_dBm = 30;

            // rail IQ offsets to ensure no correction damage
            AgSL.SlugUtilities.RailIQOffsets(mDut);

            // enable attenuator banks
            SelfTestUtils.setAT1orAT2(0, "AT1", mDut);
            SelfTestUtils.setAT1orAT2(0, "AT2", mDut);

            // enable Attenuator 3
            SelfTestUtils.setAT3(0, mDut);

            // bypass TOPS analog attenuators
            SelfTestUtils.setTOPSattenuation(0, "AT1", mDut);
            SelfTestUtils.setTOPSattenuation(0, "AT2", mDut);

            // set PRESTO DAC values
            mDut.WriteLatch("CRFS PRESTO_ALC_MOD_OFFSET_DAC", 0);
            mDut.WriteLatch("CRFS PRESTO_ALC_MOD_BIAS_DAC", 4095);


            for (int i = 0; i < reqSubTests.Count; i++)
            {
                try
                {
                    string subTest = reqSubTests[i].ToString();
                    drivingdata.GetData(subTest, "Lower Limits", out lowerLimits);
                    drivingdata.GetData(subTest, "Upper Limits", out upperLimits);
                    drivingdata.GetData(subTest, "Frequency", out frequency);
                    drivingdata.GetData(subTest, "Uncty", out uncty);
                    drivingdata.GetData(subTest, "Units", out units);
                    drivingdata.GetData(subTest, "Required Options", out requiredOption);

                    if (frequency <= mDut.MaxFrequency_MHz || (SelfTestUtils.IgnoreOptions=="On"))
                    {


                        SelfTestUtils.SetSynthFreqMHz(frequency, mDut);

                        // switch to the correct band
                        if (frequency <= 375.0)
                            SelfTestUtils.SwitchBand("HET", mDut);
                        else
                            SelfTestUtils.SwitchBand("RF", mDut);

                        // set bank 2 filter selects
                        SelfTestUtils.SetFilterBank2(frequency, mDut);

                        // get this values
                        measuredValue = SelfTestUtils.FindSignalAndMeasure(frequency, -10.0, 30.0, 10, sa);

                        if (measuredValue < upperLimits && measuredValue > lowerLimits)
                        {
                            StatusService.UpdateConditionStatus(this, subTest, measuredValue, upperLimits, lowerLimits, CalTestStatusEnum.Pass);
                        }
                        else
                        {
                            StatusService.UpdateConditionStatus(this, subTest, measuredValue, upperLimits, lowerLimits, CalTestStatusEnum.Fail);
                            Status = AgTMF.PrimaryOutcome.Failed;
                        }
                        String message = "Running subtest: " + subTest + ", Measured Value: " + measuredValue.ToString() + ";  dBm";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, message);
                    }
                    else
                    {
                        String message = "Test point skipped, frequency point not optioned";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, message);
                    }
                }
                catch (Exception e)
                {
                    LoggingUtils.logErrorMessage(OperationName, e.Message + " : " + (e.InnerException != null ? e.InnerException.Message : ""));
                    Status = AgTMF.PrimaryOutcome.Failed;
                }
                IncrementProgress();
            }

            SelfTestUtils.Default_out(1000.0, mDut);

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

        // Deals with switching the mode of the outputs of the block
        private void ChangeOutputMode(String mode)
        {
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

            int curvalue = (int)mDut.ReadLatch(mNames.HWControlReg1);
            int value = ((curvalue & 0xfff) | (newValue << 12));

            mDut.WriteLatch(mNames.HWControlReg1, value);
        }
        private void ChangeOutputAttenuation(int attenuators)
        {
            int curvalue = (int)mDut.ReadLatch(mNames.HWControlReg1);
            int mode = curvalue & 0x3;
            int value = 0x9000 | (attenuators << 2) | mode;

            mDut.WriteLatch(mNames.HWControlReg1, value);
        }
    } // end of skeleton operation
}
