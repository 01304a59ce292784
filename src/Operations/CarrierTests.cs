/*
 * Reads one latch per row of a CSV driving table, compares it with that row's expected integer
 * value and reports each row to the status service and the log. UserSetup loads the table and its
 * row keys, and UserRun walks those keys in order, so UserSetup must run first. A mismatch or an
 * exception sets the outcome to Error, and the progress bar advances once per row either way.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.SAFaultDetectives.TestLib;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using System.Runtime.CompilerServices;


namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    [DesignerCategory("Code")]

    [CalTestAlgorithm(103, "Carrier Tests")]
    internal class CarrierTests : SelfTestMeasurementModule
    {
        /// <summary>
        /// Driving table keyed by row name; UserRun reads its Latch and Expected Value columns.
        /// </summary>
        private CSVDrivingData drivingdata;
        private CSVDrivingData configPadB;
        private ArrayList reqSubTests;

        public CarrierTests(IContainer container) : base(container)
        { }
        public CarrierTests()
        { }

        protected override void UserSetup()
        {
            base.UserSetup();
            // Pass stays the outcome unless a row fails or throws.
            Status = PrimaryOutcome.Pass;
            //csvData
            drivingdata = new CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\CarrierTests.csv");
            configPadB = new CSVDrivingData(SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
            // Row keys from the driving table; their order sets the order of latch reads in
            // UserRun.
            reqSubTests = drivingdata.GetKeyDataList();

            DateTime now = DateTime.Now;
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // One progress step per row, matched by the IncrementProgress call that runs even
            // after a caught exception.
            SetProgressBarTotalSteps(reqSubTests.Count);

            string latch;
            int    expValue;
            double latchValue = 0;
            char[] status = new char[reqSubTests.Count];

            for (int defSubtest = 0; defSubtest < reqSubTests.Count; defSubtest++)
            {
                try
                {
                    string rowName = reqSubTests[defSubtest].ToString();
                    drivingdata.GetData(rowName, "Latch", out latch);
                    drivingdata.GetData(rowName, "Expected Value", out expValue);

                    latchValue = mDut.ReadLatch(latch);
                    // expValue is promoted to double, so this is exact equality: a read of 1.0
                    // against an expected 1 passes, and 0.999 fails.
                    if (latchValue == expValue)
                    {
                        status[defSubtest] = 'P';
                        // The expected value fills both limit arguments, so the recorded band is a
                        // single point.
                        StatusService.UpdateConditionStatus(this, rowName + " - Lock bit = " + latchValue.ToString(), 
                                                            latchValue, expValue, expValue, CalTestStatusEnum.Pass);
                    }
                    else 
                    {
                        status[defSubtest] = 'F';
                        StatusService.UpdateConditionStatus(this, rowName + " - Lock bit = " + latchValue.ToString(),
                                                            latchValue, expValue, expValue, CalTestStatusEnum.Fail);

                        // Error, not Fail, is the outcome for a mismatch, and nothing in the loop
                        // sets it back to Pass, so one bad row marks the whole run.
                        base.Status = PrimaryOutcome.Error;
                    }
                    string message = rowName + " - Lock bit = " + latchValue.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Information, message);
                }
                catch (Exception eDefSubtest)
                {
                    // An exception from a lookup or the read ends only this row; the loop moves on
                    // to the next key.
                    LoggingUtils.logErrorMessage(OperationName, eDefSubtest.Message);
                    Status = PrimaryOutcome.Error;
                }

                IncrementProgress();
            }
                // Pass only if every row matched without throwing.
                return Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
    }
}
