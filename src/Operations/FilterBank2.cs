/*
 * Measures, for each row of the FilterBank2 CSV, the level found near that row's frequency with
 * the output routed through filter bank 2. It subtracts the floor given for that frequency and
 * checks the result against the row's lower and upper limits. UserAssemble fetches the SA
 * analyzer, and UserSetup loads the driving data, resets Status to Passed and empties the per-row
 * status list; both must run before UserRun. UserRun first builds a frequency-to-floor table from
 * all rows, then measures each row, records 'P' or 'F', and fails the operation if any row
 * recorded 'F'.
 */
#define THROW_EXCEPTION_ON_ERROR
using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Spex = Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer;
using Module = Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using SelfTest = Agilent.CalTest.Modules.CRFSourceSelfTest.Operations;
using TestLibrary = Agilent.SAFaultDetectives.TestLib;

namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(600, "Filter Bank 2", OperationType = OperationTypeEnum.CalibrationAlgorithm)]
    internal class FilterBank2 : SelfTestMeasurementModule
    {
        /// <summary>
        /// Each row gives Frequency, Floor, Lower Limits and Upper Limits for one sub-test.
        /// </summary>
        TestLibrary.CSVDrivingData drivingdata;
        TestLibrary.CSVDrivingData configPadB;
        /// <summary>
        /// subStatus holds one char per processed row, 'P' or 'F'. It is recreated empty in each
        /// UserSetup, so results from an earlier run are not counted.
        /// </summary>
        System.Collections.ArrayList reqSubTests, subStatus;
        [Resource(ResourceKind.Submodule, "SA")]
        Spex sa;

        /// <summary>
        /// Create an instance of the algorithm.
        /// </summary>
        /// <param name="container">The testplan container.</param>
        public FilterBank2(System.ComponentModel.IContainer container) : base(container){}
        public FilterBank2(){}

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Fetched at assembly, so sa is set before UserRun measures with it.
            sa = (Spex)SubmoduleService.GetSubmodule(this, "SA", typeof(Spex));
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            Status = PrimaryOutcome.Passed;

            drivingdata = new TestLibrary.CSVDrivingData(Module.SelfTestUtils.WorkingDirectory + "\\csv\\FilterBank2.csv");
            configPadB = new TestLibrary.CSVDrivingData(Module.SelfTestUtils.WorkingDirectory + "\\csv\\config_PADB.csv");
            subStatus = new System.Collections.ArrayList();
            
            reqSubTests = drivingdata.GetKeyDataList();
        }

        /// <summary>
        /// Tunes the output to each row's frequency through filter bank 2 and checks the level the
        /// analyzer finds above that frequency's floor against the row's limits.
        /// </summary>
        public override PrimaryOutcome UserRun(Object[] vars)
        {
            SetProgressBarTotalSteps(reqSubTests.Count);
            double frequency, floorLevel, lowerLimits, upperLimits, measuredValue;
            // Both arrays are indexed like reqSubTests, so floor_values[i] belongs to
            // floor_frequencies[i].
            double[] floor_frequencies = new double[reqSubTests.Count];
            double[] floor_values = new double[reqSubTests.Count];

            // The floor table holds every row's frequency and floor. A row that can't be read
            // here keeps a NaN frequency, which matches nothing, and is reported below.
            for (int i = 0; i < reqSubTests.Count; i++)
            {
                floor_frequencies[i] = double.NaN;
                try
                {
                    drivingdata.GetData(reqSubTests[i].ToString(), "Frequency", out frequency);
                    drivingdata.GetData(reqSubTests[i].ToString(), "Floor", out floorLevel);
                    floor_frequencies[i] = frequency;
                    floor_values[i] = floorLevel;
                }
                catch (Exception)
                {
                }
            }

            // Timing starts after the floor table is built, so the logged duration covers only the
            // measurement loop.
            DateTime startTime = DateTime.Now;
            for (int i = 0; i < reqSubTests.Count; i++)
            {
                try
                {
                    string testname = reqSubTests[i].ToString();
                    drivingdata.GetData(testname, "Frequency", out frequency);
                    drivingdata.GetData(testname, "Floor", out floorLevel);
                    drivingdata.GetData(testname, "Lower Limits", out lowerLimits);
                    drivingdata.GetData(testname, "Upper Limits", out upperLimits);

                    // Default_out and then SetFilterBank2 are applied at the row frequency before
                    // every measurement.
                    Module.SelfTestUtils.Default_out(frequency, mDut);
                    Module.SelfTestUtils.SetFilterBank2(frequency, mDut);
                    // For example, a found level of -20 at a frequency whose floor is -60 gives a
                    // measuredValue of 40.
                    measuredValue = Module.SelfTestUtils.FindSignalAndMeasure(frequency, -50.0, 30.0, 3, sa) - floor(frequency, floor_frequencies, floor_values);

                    char rowStatus = Module.SelfTestUtils.CheckWithinLimits(lowerLimits, measuredValue, upperLimits);
                    subStatus.Add(rowStatus);
                    // A 'P' from CheckWithinLimits maps to Pass, and any other char maps to Fail.
                    StatusService.UpdateConditionStatus(this, testname, measuredValue, upperLimits, lowerLimits, rowStatus == 'P' ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium,
                        testname + " : " + frequency + " MHz, above floor " + floorLevel + ": " + measuredValue.ToString("F2") + " dB, Pass/Fail: " + rowStatus);
                }
                catch (Exception e)
                {
                    LoggingUtils.logErrorMessage(OperationName, e.Message);
                    // A row that throws still adds 'F', so it fails the operation below even
                    // though no condition status was reported for it.
                    subStatus.Add('F');
                }
                IncrementProgress();
            }

            // Any 'F' sets Failed; an empty list leaves Status at Passed.
            if (CheckSubTestPassFail((char[])subStatus.ToArray(typeof(char))) == 'F')
                Status = PrimaryOutcome.Failed;

            TimeSpan duration = DateTime.Now - startTime;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Test Duration: " + duration.ToString());
            return Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// Returns 'F' if any element is 'F', otherwise 'P'; for example, {'P','F','P'} gives 'F',
        /// and an empty array gives 'P'.
        /// </summary>
        char CheckSubTestPassFail(char[] status)
        {
            char Pass_fail = 'P';

            for (int i = 0; i < status.Length; i++)
            {
                if (status[i] == 'F') Pass_fail = 'F';
            }

            return Pass_fail;
        }

        /// <summary>
        /// Matches by exact equality on frequency. With no match it returns 0, which leaves the
        /// measurement unchanged. If several rows share the frequency, the last one's floor wins,
        /// and NaN entries never match.
        /// </summary>
        private double floor(double frequency, double[] floor_frequencies, double[] floor_values)
        {
            double floor = 0;
            for (int i = 0; i < floor_frequencies.Length; i++)
            {
                if (frequency == floor_frequencies[i])
                {
                    floor = floor_values[i];
                }
            }
            return floor;
        }
    }
}
