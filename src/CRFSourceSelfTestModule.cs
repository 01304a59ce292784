/*
 * Runs the CRF source self-tests as a module built on the calibration module. The constructor
 * stores each new instance in the static SelfTestUtils.mModule field, so shared utility code sees
 * the most recently built module. The settings flags are built the first time they are read and
 * then kept. At design time, GetDefaultService swaps each requested service type for a local
 * service object, and status requests get the FDStatusService record format.
 */
using System;
using System.Collections.Generic;

using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.CRFSourceCalibration;

using Agilent.CalTest.Modules.CRFSourceSelfTest;
using System.ComponentModel;
using Agilent.CalTest.Modules.CRFSourceSelfTest.DefaultServices;
using Agilent.CalTest.Modules.CRFSourceSelfTest.Utilities;

namespace Agilent.CalTest.Modules.CRFSourceSelfTest
{
    /// <summary>
    /// Implements a simple measurement module as a TMF measurement module.
    /// </summary>
	[DesignerCategory("Code")]
    public class CRFSourceSelfTestModule : CRFSourceCalibrationModule
    {
        #region Constructors
		
		/// <summary>
		/// Default constructor for a module.
		/// </summary>
        public CRFSourceSelfTestModule()
        {
            // Each new instance overwrites the static field, so only the last module built is
            // stored there.
            SelfTestUtils.mModule = this;
        }

			
		#endregion

        #region Module properties overrides

        /// <summary>
        /// Returns the flags and expected values associated with the module for settings files.
        /// </summary>
        private Dictionary<string, List<string>> mExpectedFlagsAndValues;

        /// <summary>
        /// The operationID parameter is not used, so every operation falls in the same group.
        /// </summary>
        public override string GetOperationGroupName(int operationID)
        {
            return "CRFSource Self-tests";
        }
        public override Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get
            {
                // The dictionary is built on the first read only. Later reads return the same
                // instance, so a caller that changes it changes what every later read sees.
                if (mExpectedFlagsAndValues == null)
                {
                    mExpectedFlagsAndValues = new Dictionary<string, List<string>>();

                    // Each flag is paired with its allowed values, with "Off" listed first. Add
                    // would throw on a duplicate key, but this block runs only once.
                    mExpectedFlagsAndValues.Add("Interactive Debug", new List<string>(new string[] { "Off", "On" }));
                    mExpectedFlagsAndValues.Add("Ignore Options", new List<string>(new string[] { "Off", "On" }));
                }
                return mExpectedFlagsAndValues;
            }
        }
        #endregion

        #region Design time services
        // This mirrors what the TMF engine does to replace any TestExec external 
        //services you use during design-time with a local framework service.
        protected override IComponent GetDefaultService(Type serviceType, IComponent service)
        {
            // Each branch tests both the interface and the concrete class, and the first match
            // wins. For example, a request for IStatusService or StatusService gets an
            // FDStatusService rather than a plain StatusService.
            if (typeof(ISequenceService).IsAssignableFrom(serviceType) ||
                typeof(SequenceService).IsAssignableFrom(serviceType))
            {
                service = new SequenceService();
            }
            else if (typeof(ILoggingService).IsAssignableFrom(serviceType) ||
                typeof(LoggingService).IsAssignableFrom(serviceType))
            {
                service = new LoggingService();
            }
            else if (typeof(IConfigurationService).IsAssignableFrom(serviceType) ||
                typeof(ConfigurationService).IsAssignableFrom(serviceType))
            {
                service = new ConfigurationService();
            }
            else if (typeof(IDUTInfoService).IsAssignableFrom(serviceType) ||
                typeof(DUTInfoService).IsAssignableFrom(serviceType))
            {
                service = new DUTInfoService();
            }
            else if (typeof(IStatusService).IsAssignableFrom(serviceType) ||
                typeof(StatusService).IsAssignableFrom(serviceType))
            {
                service = new FDStatusService();
            }
            else if (typeof(IDatapointService).IsAssignableFrom(serviceType) ||
                typeof(DatapointService).IsAssignableFrom(serviceType))
            {
                service = new DatapointService();
            }
            else if (typeof(IEquipmentService).IsAssignableFrom(serviceType) ||
                typeof(EquipmentService).IsAssignableFrom(serviceType))
            {
                service = new EquipmentService();
            }
            // When no branch matches, the service that was passed in is returned unchanged.
            return service;
        }
        #endregion
    }
}
