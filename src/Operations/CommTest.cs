/*
 * Reads each sub-test name from the CommunicationTest CSV, reads the matching revision latch from
 * the device and compares it with that row's Minimum Version, reporting Pass or Fail for each row
 * through StatusService. UserSetup must run before UserRun, because it loads the driving data and
 * the list of sub-test names and resets Status to Passed. A row that fails its minimum, or that
 * throws, sets Status to Failed. The loop then moves on to the next row, and UserRun returns the
 * final Status.
 */
#define THROW_EXCEPTION_ON_ERROR
using System;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;

using Agilent.Etms.MeasurementDrivers.Interfaces;

using Spex           = Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer;

using Agilent.Apa.MfgTools.MfgUtils;


using Module    = Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using SelfTest  = Agilent.CalTest.Modules.CRFSourceSelfTest.Operations;
using TestLibrary = Agilent.SAFaultDetectives.TestLib;
using System.Reflection;

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    [CalTestAlgorithm(101, "Communication Test", OperationType = OperationTypeEnum.CalibrationAlgorithm)]
    [System.ComponentModel.DesignerCategory("Code")]
    internal class CommTest : SelfTestMeasurementModule
    {
        /// <summary>
        /// Loaded in UserSetup. Its key list gives the sub-test names, and each of its rows
        /// supplies a Minimum Version.
        /// </summary>
        TestLibrary.CSVDrivingData drivingdata;
        TestLibrary.CSVDrivingData configPadB;
        /// <summary>
        /// Sub-test names in the CSV's key order. The count sizes the progress bar and bounds the
        /// UserRun loop.
        /// </summary>
        System.Collections.ArrayList reqSubTests;

        /// <summary>
        /// Create an instance of the algorithm.
        /// </summary>
        /// <param name="container">The testplan container.</param>
        public CommTest(System.ComponentModel.IContainer container) : base(container) { }
        public CommTest() { }

        protected override void UserSetup()
        {
            base.UserSetup();
            // Status starts as Passed on each setup, and UserRun only ever lowers it to Failed, so
            // one failing row fails the whole operation.
            Status = PrimaryOutcome.Passed;

            drivingdata = new TestLibrary.CSVDrivingData(Module.SelfTestUtils.WorkingDirectory + "\\csv\\CommunicationTest.csv");
            configPadB = new TestLibrary.CSVDrivingData(Module.SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
            reqSubTests = drivingdata.GetKeyDataList();
        }

        public override PrimaryOutcome UserRun(Object[] vars)
        {
            SetProgressBarTotalSteps(reqSubTests.Count);
            // Declared outside the loop; a test name with no matching latch throws and fails its
            // row.
            int source = 0;
            double minVersion;

            for (int i = 0; i < reqSubTests.Count; i++)
            {
                try
                {
                    String testname = reqSubTests[i].ToString();
                    // If GetData throws here, the catch below logs the message and fails the run
                    // without reading any latch for this row.
                    drivingdata.GetData(testname, "Minimum Version", out minVersion);

                    switch (testname)
                    {
                        case "AnalogFPGA":
                            source = (int)mDut.ReadLatch("SRCC FPGA_REV_ANALOG");
                            break;
                        case "DigitalFPGA":
                            source = (int)mDut.ReadLatch("SRCC FPGA_REV_DIGITAL");
                            break;
                        case "CRFS_FPGA":
                            source = (int)mDut.ReadLatch("CRFS FPGA_CODE_REV");
                            break;
                        default:
                            throw new ArgumentException("No subtest named " + testname);
                    }

                    // The int latch value is compared with the double minimum, and equality
                    // passes; for example, revision 12 against a minimum of 12.0 passes, while 11
                    // fails.
                    if (source >= minVersion)
                    {
                        // The minimum is passed as both the upper and the lower limit of the
                        // condition.
                        StatusService.UpdateConditionStatus(this, testname, source, minVersion, minVersion, CalTestStatusEnum.Pass);
                    }
                    else
                    {
                        StatusService.UpdateConditionStatus(this, testname, source, minVersion, minVersion, CalTestStatusEnum.Fail);

                        Status = PrimaryOutcome.Failed;

                        // Error carries a message naming the condition only while
                        // PauseService.Check runs, and it is cleared afterwards so it does not
                        // carry over into later rows.
                        Error = new Exception(string.Format("Condition {0} is going to fail.", testname));

                        PauseService.Check(this);

                        Error = null;
                    }
                    string FullStringToLog = testname+" - Version: \t" + source.ToString();
                    // Logged at Chatter verbosity for passing and failing rows alike; a row that
                    // threw skips this line.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Chatter, FullStringToLog);
                }
                catch (Exception e)
                {
                    LoggingUtils.logErrorMessage(OperationName, e.Message);
                    Status = PrimaryOutcome.Failed;
                }
                // Progress advances once per row, including rows that threw, so it reaches the
                // total set at the start.
                IncrementProgress();
            }

            return Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
    }
}
