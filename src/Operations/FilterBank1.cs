/*
 * Checks filter bank 1 band by band. UserSetup loads the band rows from a CSV. UserRun first
 * builds a frequency-to-floor table from all rows. For each row it then selects the band at that
 * frequency, averages detector readings and subtracts the floor matched to that frequency. The
 * result is checked against the row's limits and reported to the status service. Any failure or
 * exception sets the overall outcome to Fail while the remaining rows still run.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.SAFaultDetectives.TestLib;
using Agilent.TMFramework.ComponentModel;
namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    /// <summary>
    /// Summary description for FilterBank1.
    /// </summary>
  [DesignerCategory("Code"), CalTestAlgorithm(300, "Filter Bank 1")]
  internal class FilterBank1 : SelfTestMeasurementModule
    {
      private CSVDrivingData drivingdata;
      private CSVDrivingData configPadB;
      private System.Collections.ArrayList reqSubTests;

        public FilterBank1(System.ComponentModel.IContainer container)
            : base(container)
        {
            /// <summary>
            /// Required for Windows.Forms Class Composition Designer support
            /// </summary>
        }

        public FilterBank1()
        {

        }

        protected override void UserSetup()
        {
            base.UserSetup();
            // The outcome stays Pass until UserRun finds a failing or throwing row.
            base.Status = PrimaryOutcome.Pass;

            drivingdata = new CSVDrivingData(SelfTestUtils.WorkingDirectory + @"\csv\FilterBank1.csv");
            configPadB = new CSVDrivingData(SelfTestUtils.WorkingDirectory + @"\csv\config_PADB.csv");

            // Row keys in run order; UserRun sizes its floor table and progress bar from this
            // count.
            reqSubTests = drivingdata.GetKeyDataList();
            DateTime Start = DateTime.Now;
        }

        /// <summary>
        /// Selects each row's band of filter bank 1 and checks the detector reading above that
        /// frequency's floor against the row's limits.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            base.SetProgressBarTotalSteps(reqSubTests.Count);

            string DetectionNode;
            double Frequency, Floor, Lower_Limit, Upper_Limit;
            double measurement;
            // Parallel arrays indexed by row position: floor_values[i] is the floor for
            // floor_frequencies[i].
            double[] floor_frequencies = new double[reqSubTests.Count];
            double[] floor_values = new double[reqSubTests.Count];

            // The floor table holds every row's frequency and floor. A row that can't be read
            // here keeps a NaN frequency, which matches nothing, and is reported below.
            for (int count = 0; count < reqSubTests.Count; count++)
            {
                floor_frequencies[count] = double.NaN;
                try
                {
                    drivingdata.GetData(reqSubTests[count].ToString(), "Frequency", out Frequency);
                    drivingdata.GetData(reqSubTests[count].ToString(), "Floor", out Floor);
                    // The frequency is stored only after both reads succeed, so a row whose Floor
                    // read fails also keeps its NaN frequency.
                    floor_frequencies[count] = Frequency;
                    floor_values[count] = Floor;
                }
                catch (Exception)
                {
                }
            }

            // Start is taken after the floor table is built, so the logged duration covers only
            // the measurement loop.
            DateTime Start = DateTime.Now;
            for (int count = 0; count < reqSubTests.Count; count++)
            {
                try
                {
                    string KeyName = reqSubTests[count].ToString();
                    drivingdata.GetData(KeyName, "Frequency", out Frequency);
                    drivingdata.GetData(KeyName, "Detection Node", out DetectionNode);
                    // This Floor only goes into the log; the subtraction below uses the table
                    // lookup by frequency, which can return another row's floor when two rows
                    // share a frequency.
                    drivingdata.GetData(KeyName, "Floor", out Floor);
                    drivingdata.GetData(KeyName, "Lower Limits", out Lower_Limit);
                    drivingdata.GetData(KeyName, "Upper Limits", out Upper_Limit);

                    SelfTestUtils.SetFilterBank1(Frequency, mDut);
                    // The band is selected before reading, so the average is taken through that
                    // band; an average of 3.2 minus a floor of 1.0 gives 2.2.
                    measurement = ReadAndAverage(DetectionNode, mDut) - floor(Frequency, floor_frequencies, floor_values);

                    if (SelfTestUtils.CheckWithinLimits(Lower_Limit, measurement, Upper_Limit) == 'P')
                        StatusService.UpdateConditionStatus(this, KeyName, measurement, Upper_Limit, Lower_Limit, CalTestStatusEnum.Pass);
                    else
                    {
                        StatusService.UpdateConditionStatus(this, KeyName, measurement, Upper_Limit, Lower_Limit, CalTestStatusEnum.Fail);
                        Status = PrimaryOutcome.Fail;
                    }
                    // Logged after the status update; a row that throws earlier logs only its
                    // error message.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, KeyName + " : " + Frequency + " MHz, above floor " + Floor + ": " + measurement.ToString("F4"));
                }
                catch (Exception exc)
                {
                    LoggingUtils.logErrorMessage(this.OperationName, exc.Message);
                    // No condition status is reported for this key, only the error log and the
                    // Fail outcome.
                    Status = PrimaryOutcome.Fail;
                }
                IncrementProgress();
            }

            TimeSpan duration = DateTime.Now - Start;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, "Test Duration: " + duration.ToString());
            return base.Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// Takes one reading and discards it, then returns the mean of the next ten readings of the
        /// node.
        /// </summary>
        private double ReadAndAverage(string sDetectionNode, ISlugAdjustment dut)
        {
            double dAverage = 0.0;
            double[] dMeasCurrent = new double[10];

            //read the device
            dut.ReadAbus(sDetectionNode, 1, 5.0, 1.0);
            //Take 10 measurements and average them
            for (int iCount = 0; iCount < 10; iCount++)
            {
                // Ten readings summing to 12.5 return 1.25.
                dMeasCurrent[iCount] = dut.ReadAbus(sDetectionNode, 1, 5.0, 1.0);
                dAverage = dAverage + dMeasCurrent[iCount];
            }

            return (dAverage / 10.0);
        }

        /// <summary>
        /// Searches the whole table by exact equality with no early exit, so the last match wins.
        /// Two rows at 500 with floors 0.4 and 0.6 give 0.6. With no match the result is 0.0, and
        /// the measurement is the raw average.
        /// </summary>
        private double floor(double frequency, double[] floor_frequencies, double[] floor_values)
        {
            double returnvalue = 0.0;
            for (int count = 0; count < floor_frequencies.Length; count++)
            {
                if (frequency == floor_frequencies[count])
                {
                    returnvalue = floor_values[count];
                }
            }
            return returnvalue;
        }
    }
}
