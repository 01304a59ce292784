// The start: does the test framework's part for one operation of the self-test module, on the
// instrument stand-ins.
//   Example.exe                                     lists the operations
//   Example.exe <id> [bench.csv] ["Flag=Value" ...]  runs one
using System;
using System.ComponentModel;
using System.Linq;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.CRFSourceSelfTest;
using Agilent.TMFramework.ComponentModel;
using Stubs.Instruments;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            CRFSourceSelfTestModule module = new CRFSourceSelfTestModule();
            var operations = typeof(CRFSourceSelfTestModule).Assembly.GetTypes()
                .Select(type => new { Type = type, Algorithm = (CalTestAlgorithmAttribute)Attribute.GetCustomAttribute(type, typeof(CalTestAlgorithmAttribute)) })
                .Where(operation => operation.Algorithm != null)
                .OrderBy(operation => operation.Algorithm.Id)
                .ToList();

            if (args.Length == 0)
            {
                foreach (var operation in operations)
                    Console.WriteLine(operation.Algorithm.Id + "\t" + operation.Algorithm.Name + "\t" + module.GetOperationGroupName(operation.Algorithm.Id));
                return 0;
            }

            int id;
            var chosen = int.TryParse(args[0], out id) ? operations.FirstOrDefault(operation => operation.Algorithm.Id == id) : null;
            if (chosen == null)
            {
                Console.WriteLine("No operation with id " + args[0]);
                return 2;
            }

            string benchPath = Bench.DefaultPath;
            foreach (string arg in args.Skip(1))
            {
                int equals = arg.IndexOf('=');
                if (equals < 0)
                {
                    benchPath = arg;
                    continue;
                }
                try
                {
                    module.SetSettingsFlag(arg.Substring(0, equals), arg.Substring(equals + 1));
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine("Refused: " + e.Message);
                    return 2;
                }
            }

            Bench bench = new Bench(benchPath);
            BenchSource dut = new BenchSource(bench);
            SubmoduleService.SetSubmodule("DUT", dut);
            SubmoduleService.SetSubmodule("ANAL", new BenchSource(bench));
            SubmoduleService.SetSubmodule("SA", new BenchAnalyzer(bench, dut));

            TmrMeasurementModule algorithm = (TmrMeasurementModule)Activator.CreateInstance(chosen.Type, (IContainer)module);
            PrimaryOutcome outcome = algorithm.Run(new object[0]);
            Console.WriteLine("Progress: " + algorithm.ProgressSteps + " of " + algorithm.ProgressTotalSteps + " steps");
            Console.WriteLine("Outcome: " + outcome);
            return 0;
        }
    }
}
