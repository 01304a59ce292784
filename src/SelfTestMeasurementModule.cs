/*
 * Base for self-test operations that drive a DUT submodule through ISlugAdjustment. UserAssemble
 * fetches the DUT reference, and UserSetup needs it, so assembly must come first. UserSetup then
 * sets Status to Pass, puts the DUT in a known state and logs a header. UserCleanup logs PASS or
 * FAIL from whatever Status is left at the end. The status and datapoint services are looked up
 * once and cached. The calibration-array overrides pass straight through to the DUT, and the
 * static debugging helpers show prompts only when interactive debugging is "On".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.SlugUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;

namespace Agilent.CalTest.Modules.CRFSourceSelfTest
{
    abstract class SelfTestMeasurementModule : TmrMeasurementModule
    {
        #region Private members

        /// <summary>
        /// The resource name "DUT" must match the name that UserAssemble passes to GetSubmodule.
        /// </summary>
        [Resource(ResourceKind.Submodule, "DUT")]
        protected ISlugAdjustment mDut;

        private IStatusService mStatusService;
        private IDatapointService mDatapointService;

        #endregion
        #region Public properties

        public IStatusService StatusService
        {
            get
            {
                // Only a non-null result is cached. If GetService returns null, the lookup is
                // repeated on every read.
                if(mStatusService == null)
                    mStatusService = (IStatusService)this.GetService(typeof(IStatusService));
                return mStatusService;
            }
        }
        public IDatapointService DatapointService
        {
            get
            {
                // This follows the same caching rule as StatusService: the lookup repeats until it
                // returns a non-null service.
                if(mDatapointService == null)
                    mDatapointService = (IDatapointService) this.GetService(typeof(IDatapointService));
                return mDatapointService;
            }
        }
        #endregion
        #region Constructors

        public SelfTestMeasurementModule(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Designer use only
        /// </summary>
        public SelfTestMeasurementModule()
            : base()
        {
        }

        #endregion
        #region TMF overrides

        /// <summary>
        /// Standard method needed to get the submodule references added by the assembler into our measurement module.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The explicit cast throws InvalidCastException if the submodule does not implement
            // ISlugAdjustment.
            mDut = (ISlugAdjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(ISlugAdjustment));
        }
        #endregion
        #region Debugging

        public static void DebuggingSimplePrompt(string subTestName, string message)
        {
            // This is an exact, case-sensitive comparison, so a setting of "on" shows no prompt.
            if(SelfTestUtils.InteractiveDebuggingStatus == "On") SelfTestUtils.DebugPrompt(subTestName, message);
        }

        public static void Debugging(string subTestName, int subTestStep, string measurementSource1, double measurement1, double measurement2, double result, string resultInfo, double lowerLimit, double upperLimit)
        {
            string prompt1 = "";
            string prompt2 = "";
            string prompt3 = "";

            if(SelfTestUtils.InteractiveDebuggingStatus == "On")
            {
                // Step 1 shows a single reading. Step 2 shows both readings, the result, its info
                // and the limits. Any other step number shows only "Invalid test step".
                if(subTestStep == 1)
                    prompt1 = "Measurement read from " + measurementSource1 + "\nMeasured Value: " + measurement1 + "\n";
                else if(subTestStep == 2)
                {
                    prompt1 = "First measurement read from " + measurementSource1 + "\nMeasured Value: " + measurement1 + "\n";
                    prompt2 = "Second measurement read from " + measurementSource1 + "\nMeasured Value" + measurement2 + "\n\nResult: " + result + "\n\n" + resultInfo;
                    prompt3 = "LL: " + lowerLimit + "   UL: " + upperLimit;
                }
                else
                    prompt1 = "Invalid test step";

                SelfTestUtils.DebugPrompt(subTestName, prompt1 + prompt2 + prompt3);
            }
        }
        public static void Debugging(string subTestName, int subTestStep, string measurementSource, double measurement1)
        {
            // The unused values are filled with -9999 and zero limits. They appear only in the
            // step 2 text, so calling this with step 2 would show those fill-in numbers.
            Debugging(subTestName, subTestStep, measurementSource, measurement1, -9999, -9999, "", 0, 0);
        }

        #endregion
        #region Operation overrides

        /// <summary>
        /// Occurs at the start of an operation that uses the module, after creating the operation dialog and before calling 
        /// UserRun. This method is not invoked in scripting mode.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            // Starts every run at Pass so that UserRun can only lower it to Fail, and UserCleanup
            // reports the final value.
            Status = PrimaryOutcome.Pass;

            mDut.HostAlignmentsOff();
            mDut.HostSingleSweep();
            // The write sits between the unlock and the lock, so the latch is left holding 0 and
            // locked again.
            mDut.UnlockLatch("CRFS PRESTO_STEP_FREQ_0");
            mDut.WriteLatch("CRFS PRESTO_STEP_FREQ_0", 0);
            mDut.LockLatch("CRFS PRESTO_STEP_FREQ_0");

            // Header and footer lines use the None verbosity level, while per-point detail in the
            // operations uses Full.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Operation: " + OperationName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Source: " + mDut.SlugSerialNumber);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Carrier: " + mDut.CarrierSerialNumber);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Start Time - " + DateTime.Now.ToString());
            
        }

        /// <summary>
        /// Occurs after running an operation that uses this module. This method does not run if the UserRun, UserAssemble, or
        /// UserSetup methods cause an exception to occur. This method is not run in scripting mode.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();

            // Any Status other than Pass is logged as FAIL.
            if(Status == PrimaryOutcome.Pass)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Status: PASS");
            }
            else
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "Status: FAIL");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, "End Time - " + DateTime.Now.ToString());
        }

        #region Cals for sources

        protected override void WriteCalArray(string calArrayName, List<double> array)
        {
            // Reads and writes go straight to the DUT. No copy of an array is kept in this class.
            mDut.WriteCalArray(calArrayName, array);
        }
        protected override List<double> GetCalArray(string calArrayName)
        {
            return mDut.GetCalArray(calArrayName);
        }
        protected override void SetCalArraySize(string calArrayName, int size)
        {
        }
        protected override int GetCalArraySize(string calArrayName)
        {
            return mDut.GetCalArraySize(calArrayName);
        }
        protected override void PersistCalArrays()
        {
            // Saving takes two steps: StoreCal for every array, then OperationComplete(200000).
            // The caller continues only after both DUT calls return.
            mDut.StoreCal("ALL");
            mDut.OperationComplete(200000);
        }
        protected override void ApplyCalArrays()
        {
            // Applying stored calibration goes through the DUT's RefreshCals.
            mDut.RefreshCals();
        }

        #endregion
        #endregion
    }
}
