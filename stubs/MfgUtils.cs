// Stand-in for the maker's Agilent.Apa.MfgTools.MfgUtils helper library: logging to the console,
// limit checks and waits.
using System;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public enum LogVerbosityEnum
    {
        None,
        Production,
        Operation,
        PASS_FAIL,
        MODULE,
        Normal,
        Medium,
        Information,
        Info,
        Detailed,
        Details,
        DATA_FLOW,
        Verbose,
        VERBOSE,
        Full,
        Chatter,
        Debug
    }

    public static class LoggingUtils
    {
        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text)
        {
            Console.WriteLine(text);
        }

        public static void logErrorMessage(string operationName, string text)
        {
            Console.WriteLine("ERROR in " + operationName + ": " + text);
        }
    }

    public static class MiscUtils
    {
        /// <summary>
        /// True when value lies within lower..upper, both limits included.
        /// </summary>
        public static bool CheckLimits(double value, double lower, double upper)
        {
            return value >= lower && value <= upper;
        }

        public static void sleep(int milliseconds)
        {
            System.Threading.Thread.Sleep(milliseconds);
        }
    }
}
