/*
 * For each row of a CSV table, sets three fixed IQ DAC latches, steps one latch from Min to Max,
 * and reads four analog bus nodes at every step. Each node's trace is then checked point by point
 * and as a whole against limits widened by a percent margin. UserAssemble resolves the spectrum
 * analyzer submodule, UserSetup loads the tables and row keys, and UserRun consumes them in that
 * order. changeAndMeasure_x4 fills a 4-by-steps array, grabRow copies one node's row out of it,
 * and GenerateLimit builds the per-point bands. A failing trace or any exception sets the outcome
 * to Fail.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.SAFaultDetectives.TestLib;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using System.Runtime.CompilerServices;



namespace Agilent.CalTest.Modules.CRFSourceSelfTest.Operations
{
    [CalTestAlgorithm(400, "Modulator Leveling")]
    [DesignerCategory("Code")]

    internal class ModulatorLeveling : SelfTestMeasurementModule
    {
        /// <summary>
        /// Keyed by row name, with Latch, Min, Max, Step, Detection Nodes, Trace Limit and Limit
        /// Margin columns.
        /// </summary>
        private CSVDrivingData drivingdata;
        private CSVDrivingData configPadB;
        private ArrayList reqSubTests;

        [Resource(ResourceKind.Submodule, "SA")]
        private ISpectrumAnalyzer sa;

        public ModulatorLeveling(IContainer container) : base(container)
        { }
        public ModulatorLeveling()
        { }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The explicit cast throws if a non-null object of another type comes back.
            sa = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }
        protected override void UserSetup()
        {
            base.UserSetup();
            // Pass remains the outcome unless a trace fails or a row throws.
            Status = PrimaryOutcome.Pass;

            //csvData
            drivingdata = new CSVDrivingData(SelfTestUtils.WorkingDirectory + @"\csv\ModulatorLeveling.csv");
            configPadB = new CSVDrivingData(SelfTestUtils.WorkingDirectory + @"\csv\config_PADB.csv");

            // Row keys; their order sets the order of sweeps in UserRun.
            reqSubTests = drivingdata.GetKeyDataList();

            DateTime now = DateTime.Now;
        }

        /// <summary>
        /// For each row, sweeps the latch and reads four nodes at each step; every point is checked
        /// against the band around the trace limit, and a node whose trace leaves its band fails the
        /// operation.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // One progress step per row, advanced even when the row throws.
            SetProgressBarTotalSteps(reqSubTests.Count);

            string latch;
            int min, max, step;
            // detectionNodes needs at least four entries, because indexes 0 to 3 are read below;
            // with fewer, the lookup throws and the row fails.
            ArrayList detectionNodes, traceLimit, limitMargin;

            // Start of the timing logged once all rows are done.
            DateTime start = DateTime.Now;
            for (int row = 0; row < reqSubTests.Count; row++)
            {
                try
                {
                    string rowName = reqSubTests[row].ToString();
                    drivingdata.GetData(rowName, "Latch", out latch);
                    drivingdata.GetData(rowName, "Min", out min);
                    drivingdata.GetData(rowName, "Max", out max);
                    drivingdata.GetData(rowName, "Step", out step);
                    drivingdata.GetData(rowName, "Detection Nodes", out detectionNodes);
                    drivingdata.GetData(rowName, "Trace Limit", out traceLimit);
                    drivingdata.GetData(rowName, "Limit Margin", out limitMargin);

                    // Rewritten before every row, so each sweep begins from the same three DAC
                    // values.
                    DefaultIQsettings();
                    double[,] measured = changeAndMeasure_x4(latch, detectionNodes[0].ToString(), detectionNodes[1].ToString(),
                                                             detectionNodes[2].ToString(), detectionNodes[3].ToString(), min, max, step);
                    // Limits are indexed by sweep point, so Trace Limit and Limit Margin need at
                    // least as many entries as there are points; a shorter list throws in the
                    // point loop and fails the row.
                    double[] lowerLimits = GenerateLimit(traceLimit, limitMargin, -1);
                    double[] upperLimits = GenerateLimit(traceLimit, limitMargin, 1);

                    for (int node = 0; node < 4; node++)
                    {
                        // Copies row 'node' of measured into a fresh array whose length is the
                        // step count.
                        double[] trace = grabRow(measured, new double[measured.GetLength(1)], node);
                        for (int point = 0; point < trace.Length; point++)
                        {
                            // The condition name carries the latch value at this point: with min 0
                            // and step 100, point 3 is "@ 300".
                            string condition = rowName + " " + detectionNodes[node] + " @ " + (min + point * step);
                            // Bounds are inclusive here.
                            char pointStatus = checkStatus(trace[point], lowerLimits[point], upperLimits[point]);
                            StatusService.UpdateConditionStatus(this, condition, trace[point], upperLimits[point], lowerLimits[point],
                                                                pointStatus == 'P' ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail);
                        }
                        // Only this trace verdict changes the operation outcome; per-point
                        // failures are recorded as conditions but do not set Status themselves.
                        char traceStatus = checkTraceStatus(trace, traceLimit, limitMargin);
                        if (traceStatus == 'F')
                            Status = PrimaryOutcome.Fail;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Information, rowName + " - " + detectionNodes[node] + " trace: " + traceStatus);
                    }
                }
                catch (Exception eRow)
                {
                    // An exception skips this row's remaining nodes; the loop continues with the
                    // next row.
                    LoggingUtils.logErrorMessage(OperationName, eRow.Message);
                    Status = PrimaryOutcome.Fail;
                }
                IncrementProgress();
            }

            // Covers every row, including all DUT writes and reads.
            TimeSpan duration = DateTime.Now - start;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Information, "Test Duration: " + duration.ToString());
            return Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();

        }

        /// <summary>
        /// Moves each limit by p times its margin percent of its size: limit 10, margin 5, p = -1
        /// gives 9.5 and p = 1 gives 10.5; limit -10 gives -10.5 and -9.5. limitMargin must hold at
        /// least as many entries as vTraceLimit.
        /// </summary>
        private double[] GenerateLimit(ArrayList vTraceLimit, ArrayList vLimitMargin, int p)
        {
            double[] traceLimit = SelfTestUtils.ConvertArrayListToDouble(vTraceLimit);
            double[] limitMargin = SelfTestUtils.ConvertArrayListToDouble(vLimitMargin);
            for (int i = 0; i < traceLimit.Length; i++)
                traceLimit[i] = traceLimit[i] + p * Math.Abs(traceLimit[i]) * limitMargin[i] * 0.01;


            return traceLimit;
        }

        /// <summary>
        /// Fails if any point lies on or outside the band limit ± |limit|*margin%, so a point equal to
        /// a band edge fails. aTrace must be at least as long as the limit list; with an empty list
        /// the result is 'P'.
        /// </summary>
        private char checkTraceStatus(double[] aTrace, ArrayList vTraceLimit, ArrayList vLimitMargin)
        {
            double[] traceLimit = SelfTestUtils.ConvertArrayListToDouble(vTraceLimit);
            double[] limitMargin = SelfTestUtils.ConvertArrayListToDouble(vLimitMargin);
            
            
            char status = 'P';
            // The loop runs over the limit count, so trace points beyond the last limit are not
            // checked.
            for (int i = 0; i < traceLimit.Length; i++)
            {
                   if (  (aTrace[i] <= traceLimit[i] - Math.Abs(traceLimit[i]) * limitMargin[i] * 0.01)
                      || (aTrace[i] >= traceLimit[i] + Math.Abs(traceLimit[i]) * limitMargin[i] * 0.01)
                      )
                      status = 'F';
            }

            return status;
        }

        /// <summary>
        /// Returns 'P' when the value lies within the inclusive range from lower to upper; NaN
        /// passes because both comparisons are false.
        /// </summary>
        private char checkStatus(double dMeasValue, double dLowerLimit, double dUpperLimit)
        {
            char status = 'P';
            if (dMeasValue < dLowerLimit || dMeasValue > dUpperLimit)
                status = 'F';
            return status;
        }

        /// <summary>
        /// Fills trace with row 'row' of aMeasValue; trace must be at least as long as the array's
        /// second dimension.
        /// </summary>
        private double[] grabRow(double[,] aMeasValue, double[] trace, int row)
        {
            for(int rows = 0; rows < aMeasValue.GetLength(1);rows++)  
                trace[rows]= aMeasValue[row,rows];

            return trace;
        }

        private double[,] changeAndMeasure_x4(string changingLatch, string abusNode1, string abusNode2, string abusNode3, string abusNode4, int min, int max, int stepsize)
        {

            // Integer division: min 0, max 1000, step 250 gives 5 columns (0, 250, …, 1000); max
            // 1100 also gives 5, and the loop stops at 1000. A step of zero throws
            // DivideByZeroException, which fails the row.
            int stepsNum = (max - min) / stepsize + 1;
            double[,] temp = new double[4, stepsNum];

            int i = 0;
            for (int step = min; step <= max; step += stepsize)
            {
                // The column index is derived from the step value, so it runs from 0 to stepsNum -
                // 1.
                i = (step - min) / stepsize;
                // The latch is written before the reads, so each column holds readings taken at
                // that latch value.
                mDut.WriteLatch(changingLatch, step);
                temp[0, i] = mDut.ReadAbus(abusNode1, 1, 20, 1);
                temp[0, i] = mDut.ReadAbus(abusNode1, 1, 20, 1);
                temp[1, i] = mDut.ReadAbus(abusNode2, 1, 20, 1);
                temp[2, i] = mDut.ReadAbus(abusNode3, 1, 20, 1);
                temp[3, i] = mDut.ReadAbus(abusNode4, 1, 20, 1);
            }
            return temp;
        }
        /// <summary>
        /// Writes fixed values to three DAC latches; UserRun calls it before every sweep.
        /// </summary>
        private void DefaultIQsettings()
        {
            mDut.WriteLatch("CRFS PRESTO_LO_LEVEL_DAC", 21044);
            mDut.WriteLatch("CRFS PRESTO_QUAD_DAC", 35000);
            mDut.WriteLatch("CRFS PRESTO_VBLO_DAC", 18350);
            
        }
    }
}
