/*
 * Checks the I/Q offset section row by row from the IQmod driving file. UserSetup loads the file
 * and its row keys. For each row, UserRun writes the four offset DACs from the row's DAC Settings,
 * reads all four I/Q ABUS nodes and checks the one named by the row's Detection Node against the
 * row's limits. A bad row is logged and sets Status to Failed while the loop continues.
 * UserCleanup writes fixed values to the four DACs, so the offsets end in one known state after
 * the run.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.CRFSourceCalibration;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.Xml.Serialization;
using Agilent.SAFaultDetectives.TestLib;


namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    /// <summary>
    /// IQMod SelfTest: compares raw ABUS results to configuration file information, reports pass/fail, and changes INIT_DAC values if needed.
    /// </summary>
    [CalTestAlgorithm(500, "IQ Modulator", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.Retry)]
    [DesignerCategory("Code")]
    class IQMod : SelfTestMeasurementModule
    {
        #region Local Variables
        // CSV file holding data about what to capture/save and the boundries to check against.
        private CSVDrivingData drivingdata;
        private CSVDrivingData configPadB;

        // For storing the test names found in the CSV file.
        private ArrayList reqSubTests;
        /// <summary>
        /// Device latch names, filled in UserSetup and read by both ChangeIQDac overloads.
        /// </summary>
        SlugNames mNames;
        #endregion

        #region Constructors
        public IQMod(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public IQMod()
            : base()
        {
        }
        #endregion

        #region Module Setup
        protected override void UserSetup()
        {
            base.UserSetup();
            // ChangeIQDac needs this name table, so UserSetup must run before UserRun and
            // UserCleanup.
            mNames = SlugUtilities.GetNames(mDut);

            Status = PrimaryOutcome.Pass;

            drivingdata = new CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\IQmod.csv");
            configPadB = new CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
            reqSubTests = drivingdata.GetKeyDataList();
            DateTime start = DateTime.Now;

        }
        #endregion

        #region User Run
        /// <summary>
        /// Sets the four I/Q offset DACs as each row's DAC Settings select and checks the reading of
        /// the row's node against its limits.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // One step per row, taken after the catch block, so rows that throw still advance
            // progress.
            base.SetProgressBarTotalSteps(reqSubTests.Count);
            string detectionNode;
            double upper, lower, measuredValue;
            ArrayList dacSettings;
            // The nodes in the order ReadIQAbus returns them.
            string[] iqNodes = { "ABUS_I_P", "ABUS_I_N", "ABUS_Q_P", "ABUS_Q_N" };
            char[] subtestPassFail = new char[reqSubTests.Count];

            DateTime start = DateTime.Now;
            for (int i = 0; i < reqSubTests.Count; i++)
            {
                try
                {
                    string subtestObj = reqSubTests[i].ToString();
                    drivingdata.GetData(subtestObj, "DAC Settings", out dacSettings);
                    drivingdata.GetData(subtestObj, "Detection Node", out detectionNode);
                    drivingdata.GetData(subtestObj, "Lower Limits", out lower);
                    drivingdata.GetData(subtestObj, "Upper Limits", out upper);

                    // The row's node name selects its index in ReadIQAbus's result; for example
                    // "ABUS_Q_P" gives 2. Any other name throws, so the row fails without touching
                    // the DACs.
                    int node = Array.IndexOf(iqNodes, detectionNode);
                    if (node < 0)
                        throw new ArgumentException("Detection Node " + detectionNode + " of " + subtestObj + " is not an I/Q node");

                    // Needs at least four entries in DAC Settings; fewer raise an index exception
                    // that the catch block logs as a failed row.
                    ChangeIQDac(dacSettings);
                    // All four nodes are read on every row, and only the one at the chosen index
                    // is checked.
                    measuredValue = ReadIQAbus()[node];

                    // Only 'P' counts as a pass; any other result marks the row and the run
                    // failed.
                    subtestPassFail[i] = SelfTestUtils.CheckWithinLimits(lower, measuredValue, upper);
                    if (subtestPassFail[i] == 'P')
                        StatusService.UpdateConditionStatus(this, subtestObj, measuredValue, upper, lower, CalTestStatusEnum.Pass);
                    else
                    {
                        StatusService.UpdateConditionStatus(this, subtestObj, measuredValue, upper, lower, CalTestStatusEnum.Fail);
                        this.Status = PrimaryOutcome.Failed;
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Concat("Subtest: ", subtestObj, ", Measured Value: ", measuredValue.ToString("N4")));
                }
                catch (Exception iqe)
                {
                    // Only the outer exception message is logged here, without any inner
                    // exception.
                    LoggingUtils.logErrorMessage(OperationName, iqe.Message);
                    this.Status = PrimaryOutcome.Failed;
                }
                IncrementProgress();
            }
            TimeSpan testdur = DateTime.Now - start;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Test Duration: " + testdur.ToString());
            return this.Status;
        }
        #endregion

        #region Module Tear Down
        protected override void UserCleanup()
        {
            base.UserCleanup();
            // Writes raw values, not the scaled ones: I_P and Q_P to 0, I_N and Q_N to 65535.
            ChangeIQDac(0, 65535, 0, 65535);
        } 
        #endregion

        #region Helper Methods
        /// <summary>
        /// Reads I_P, I_N, Q_P, Q_N in that order; iqNodes in UserRun relies on this order.
        /// </summary>
        private double[] ReadIQAbus()
        {
            double[] ReadVal = new double[4];
            ReadVal[0] = SelfTestUtils.ReadAndAverage("ABUS_I_P", mDut);
            ReadVal[1] = SelfTestUtils.ReadAndAverage("ABUS_I_N", mDut);
            ReadVal[2] = SelfTestUtils.ReadAndAverage("ABUS_Q_P", mDut);
            ReadVal[3] = SelfTestUtils.ReadAndAverage("ABUS_Q_N", mDut);
            return ReadVal;
        }

        /// <summary>
        /// Parses the first four entries as Int16, so a non-numeric entry or one outside the Int16
        /// range throws and fails the row. Each entry of 0 or more is multiplied by 65535 before
        /// writing: "1" writes 65535, "0" writes 0, and "-1" leaves that DAC unchanged.
        /// </summary>
        private void ChangeIQDac(ArrayList DacVals)
        {
            int I_P = (Convert.ToInt16(DacVals[0].ToString()));
            int I_N = (Convert.ToInt16(DacVals[1].ToString()));
            int Q_P = (Convert.ToInt16(DacVals[2].ToString()));
            int Q_N = (Convert.ToInt16(DacVals[3].ToString()));
            if (I_P >= 0)
                mDut.WriteLatch(mNames.IPOffsetDacName, I_P * 65535);
            if (I_N >= 0)
                mDut.WriteLatch(mNames.INOffsetDacName, I_N * 65535);
            if (Q_P >= 0)
                mDut.WriteLatch(mNames.QPOffsetDacName, Q_P * 65535);
            if (Q_N >= 0)
                mDut.WriteLatch(mNames.QNOffsetDacName, Q_N * 65535);
        }

        /// <summary>
        /// Writes the given values as they are; a negative argument leaves that DAC unchanged.
        /// </summary>
        private void ChangeIQDac(int I_P, int I_N, int Q_P, int Q_N)
        {
            if (I_P >= 0)
                mDut.WriteLatch(mNames.IPOffsetDacName, I_P);
            if (I_N >= 0)
                mDut.WriteLatch(mNames.INOffsetDacName, I_N);
            if (Q_P >= 0)
                mDut.WriteLatch(mNames.QPOffsetDacName, Q_P);
            if (Q_N >= 0)
                mDut.WriteLatch(mNames.QNOffsetDacName, Q_N);
        }
        #endregion
    }
}
