// Runs the start (example/) as a user would: its arguments, what is typed at its prompts, and what it
// prints. Writes benches that differ from the shipped one where a test needs other readings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Stubs.Instruments;

namespace Tests
{
    public class Run
    {
        public int ExitCode;
        public string Output;

        /// <summary>
        /// The status records: FDStatusService's tab-separated lines (name, lower, datum, upper,
        /// status).
        /// </summary>
        public List<string[]> Records
        {
            get
            {
                return Output.Split('\n')
                    .Select(line => line.Split('\t'))
                    .Where(fields => fields.Length == 5 && Regex.IsMatch(fields[4], @"^ *(Pass|Passed|PASS|Fail|Failed|FAIL|Normal)$"))
                    .Select(fields => fields.Select(field => Canonical(field.Trim())).ToArray())
                    .ToList();
            }
        }

        public string Outcome
        {
            get { return Canonical(Regex.Match(Output, @"Outcome: (\w+)").Groups[1].Value); }
        }

        // Pass and Fail go by several names of the same value; any of them may be printed.
        private static string Canonical(string status)
        {
            if (status == "Passed" || status == "PASS")
                return "Pass";
            if (status == "Failed" || status == "FAIL")
                return "Fail";
            return status;
        }

        public static Run Example(string typed, params string[] args)
        {
            TextWriter output = Console.Out;
            TextReader input = Console.In;
            StringWriter printed = new StringWriter();
            try
            {
                Console.SetOut(printed);
                Console.SetIn(new StringReader(typed));
                Run run = new Run();
                run.ExitCode = global::Example.Program.Main(args);
                run.Output = printed.ToString();
                return run;
            }
            finally
            {
                Console.SetOut(output);
                Console.SetIn(input);
            }
        }

        /// <summary>
        /// Runs the start on a station whose regional settings are the culture named.
        /// </summary>
        public static Run InCulture(string culture, Func<Run> start)
        {
            CultureInfo current = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
                return start();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = current;
            }
        }

        /// <summary>
        /// The keys of a shipped driving file's rows.
        /// </summary>
        public static List<string> DrivingRows(string file)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(Run).Assembly.Location), "csv", file + ".csv");
            return File.ReadAllLines(path).Skip(1).Where(line => line.Trim().Length > 0).Select(line => line.Split(',')[0]).ToList();
        }

        /// <summary>
        /// The shipped bench with the rows of the same names replaced; a row given as a bare name is
        /// removed.
        /// </summary>
        public static string Bench(params string[] rows)
        {
            HashSet<string> names = new HashSet<string>(rows.Select(row => row.Split(',')[0]));
            List<string> lines = File.ReadAllLines(Stubs.Instruments.Bench.DefaultPath)
                .Where((line, i) => i == 0 || !names.Contains(line.Split(',')[0]))
                .ToList();
            lines.AddRange(rows.Where(row => row.Contains(",")));
            string path = Path.Combine(Path.GetTempPath(), "bench-" + Guid.NewGuid() + ".csv");
            File.WriteAllLines(path, lines);
            return path;
        }
    }
}
