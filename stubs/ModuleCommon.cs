// Stand-in for the test framework's Agilent.CalTest.ModuleCommon: the base class of an operation, its
// attribute and enums, the services the framework hands an operation, and the submodule and pause
// services. Status records and dialog boxes go to the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    public enum OperationTypeEnum
    {
        None,
        Generic,
        Both,
        CalibrationAlgorithm,
        SelfTest,
        Verification,
        SoftwareVerification,
        Adjustment,
        Alignment
    }

    public enum OperationRecoverTypeEnum
    {
        None,
        NoRecovery,
        Retry,
        Repeat,
        Continue,
        SkipForAdjustment
    }

    public enum CalTestStatusEnum
    {
        Pass,
        Fail,
        Normal,
        Passed = Pass,
        PASS = Pass,
        Failed = Fail,
        FAIL = Fail
    }

    /// <summary>
    /// Marks a class as an operation the framework offers: its id and its name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CalTestAlgorithmAttribute : Attribute
    {
        public CalTestAlgorithmAttribute(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public CalTestAlgorithmAttribute(int id, string name, OperationTypeEnum operationType, OperationRecoverTypeEnum recoverType)
            : this(id, name)
        {
            OperationType = operationType;
            RecoverType = recoverType;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public OperationTypeEnum OperationType { get; set; }
        public OperationRecoverTypeEnum RecoverType { get; set; }
    }

    /// <summary>
    /// An operation. The framework creates it in the module's container and calls Run, which runs
    /// UserAssemble, UserSetup, UserRun and UserCleanup in that order; cleanup is skipped when an
    /// earlier step throws, and the operation then ends in Error.
    /// </summary>
    public abstract class TmrMeasurementModule : Component
    {
        protected TmrMeasurementModule()
        {
        }

        protected TmrMeasurementModule(IContainer container)
        {
            container.Add(this);
        }

        public PrimaryOutcome Status { get; set; }

        public Exception Error { get; set; }

        public string OperationName
        {
            get
            {
                CalTestAlgorithmAttribute attribute = (CalTestAlgorithmAttribute)Attribute.GetCustomAttribute(GetType(), typeof(CalTestAlgorithmAttribute));
                return attribute == null ? GetType().Name : attribute.Name;
            }
        }

        public int ProgressTotalSteps { get; private set; }

        public int ProgressSteps { get; private set; }

        public PrimaryOutcome Run(object[] vars)
        {
            try
            {
                UserAssemble();
                UserSetup();
                PrimaryOutcome outcome = UserRun(vars);
                UserCleanup();
                return outcome;
            }
            catch (Exception e)
            {
                Error = e;
                LoggingUtils.logErrorMessage(OperationName, e.Message);
                return PrimaryOutcome.Error;
            }
        }

        public void UpdateStatus(bool passed)
        {
            Status = passed ? PrimaryOutcome.Pass : PrimaryOutcome.Fail;
        }

        protected void SetProgressBarTotalSteps(int steps)
        {
            ProgressTotalSteps = steps;
            ProgressSteps = 0;
        }

        protected void IncrementProgress()
        {
            ProgressSteps++;
        }

        protected virtual void UserAssemble()
        {
        }

        protected virtual void UserSetup()
        {
        }

        protected virtual void UserCleanup()
        {
        }

        public abstract PrimaryOutcome UserRun(object[] vars);

        protected abstract void WriteCalArray(string calArrayName, List<double> array);
        protected abstract List<double> GetCalArray(string calArrayName);
        protected abstract void SetCalArraySize(string calArrayName, int size);
        protected abstract int GetCalArraySize(string calArrayName);
        protected abstract void PersistCalArrays();
        protected abstract void ApplyCalArrays();
    }

    /// <summary>
    /// The instruments the framework hands the operations, by the name of their resource.
    /// </summary>
    public static class SubmoduleService
    {
        private static readonly Dictionary<string, object> submodules = new Dictionary<string, object>();

        public static void SetSubmodule(string name, object submodule)
        {
            submodules[name] = submodule;
        }

        public static object GetSubmodule(IComponent owner, string name, Type type)
        {
            object submodule;
            if (!submodules.TryGetValue(name, out submodule) || !type.IsInstanceOfType(submodule))
                throw new InvalidOperationException("No " + type.Name + " submodule named " + name + " was assigned");
            return submodule;
        }
    }

    /// <summary>
    /// Lets an operator pause between conditions. A console run has no pause button, so it returns
    /// at once.
    /// </summary>
    public static class PauseService
    {
        public static void Check(IComponent component)
        {
        }
    }

    public interface ISequenceService
    {
        int PopupDialogBox(string text, string button1, string button2, string button3, string button4, string button5);
    }

    public interface IStatusService
    {
        void UpdateConditionStatus(IComponent component, string conditionName, double datum, double upper, double lower, CalTestStatusEnum status);
    }

    public interface ILoggingService { }
    public interface IConfigurationService { }
    public interface IDUTInfoService { }
    public interface IDatapointService { }
    public interface IEquipmentService { }

    /// <summary>
    /// Shows the text and the buttons on the console and returns the number of the button typed
    /// (1 for the first). Returns 0 when the input ends without an answer.
    /// </summary>
    public class SequenceService : Component, ISequenceService
    {
        public int PopupDialogBox(string text, string button1, string button2, string button3, string button4, string button5)
        {
            List<string> buttons = new List<string>();
            foreach (string button in new string[] { button1, button2, button3, button4, button5 })
                if (!string.IsNullOrEmpty(button))
                    buttons.Add(button);

            Console.WriteLine(text);
            for (int i = 0; i < buttons.Count; i++)
                Console.WriteLine("  " + (i + 1) + ") " + buttons[i]);

            string answer;
            while ((answer = Console.ReadLine()) != null)
            {
                int choice;
                if (int.TryParse(answer.Trim(), out choice) && choice >= 1 && choice <= buttons.Count)
                    return choice;
                Console.WriteLine("Type a number from 1 to " + buttons.Count);
            }
            return 0;
        }
    }

    /// <summary>
    /// Writes each condition as a record on the console.
    /// </summary>
    public class StatusService : Component, IStatusService
    {
        public void UpdateConditionStatus(IComponent component, string conditionName, double datum, double upper, double lower, CalTestStatusEnum status)
        {
            Console.Write(GenerateRecordString(datum, lower, upper, conditionName, status));
        }

        protected virtual string GenerateRecordString(double datum, double lower, double upper, string conditionName, CalTestStatusEnum status)
        {
            return conditionName + ": " + datum + " [" + lower + ", " + upper + "] " + status + "\n";
        }
    }

    public class LoggingService : Component, ILoggingService { }
    public class ConfigurationService : Component, IConfigurationService { }
    public class DUTInfoService : Component, IDUTInfoService { }
    public class DatapointService : Component, IDatapointService { }
    public class EquipmentService : Component, IEquipmentService { }
}
