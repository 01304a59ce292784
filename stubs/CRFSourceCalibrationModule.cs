// Stand-in for the maker's calibration module that the self-test module derives from: a container of
// operations that answers service requests from its default services first, and keeps the settings
// flags that the host sets.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Agilent.CalTest.Modules.CRFSourceCalibration
{
    public class CRFSourceCalibrationModule : Container, IServiceProvider
    {
        private readonly Dictionary<string, string> settingsFlags = new Dictionary<string, string>();

        public virtual string GetOperationGroupName(int operationID)
        {
            return "";
        }

        public virtual Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get { return new Dictionary<string, List<string>>(); }
        }

        /// <summary>
        /// Sets a settings flag. Only a flag and value that ExpectedFlagsAndValues lists are taken.
        /// </summary>
        public void SetSettingsFlag(string flag, string value)
        {
            List<string> values;
            if (!ExpectedFlagsAndValues.TryGetValue(flag, out values))
                throw new ArgumentException("Unknown settings flag \"" + flag + "\"");
            if (!values.Contains(value))
                throw new ArgumentException("Settings flag \"" + flag + "\" takes " + string.Join(" or ", values.ToArray()) + ", not \"" + value + "\"");
            settingsFlags[flag] = value;
        }

        /// <summary>
        /// The value the host set, or the first listed value of a flag that was not set.
        /// </summary>
        public string GetSettingsFlag(string flag)
        {
            string value;
            if (settingsFlags.TryGetValue(flag, out value))
                return value;
            return ExpectedFlagsAndValues[flag][0];
        }

        protected virtual IComponent GetDefaultService(Type serviceType, IComponent service)
        {
            return service;
        }

        protected override object GetService(Type service)
        {
            return GetDefaultService(service, null) ?? base.GetService(service);
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            return GetService(serviceType);
        }
    }
}
