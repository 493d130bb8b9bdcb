/*
 * Fills the reporting values in Eldelin.Debug from the command-line arguments, then prints three
 * reports to the console. The first is for an exception caught while loading settings, the second
 * for a CriticalTraceException that is created but never thrown, and the third is the system
 * report. A missing argument leaves its value null.
 */
using System;
using Zalsabex.Exceptions;

namespace Zalsabex.Example
{
    /// <summary>
    /// Prints an exception report, the report of a never-thrown exception and the system report.
    /// Arguments: serial number, version and, optionally, user id.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // These are set before any report is built, since the system report prints them.
            Eldelin.Debug.SerialNumber = args.Length > 0 ? args[0] : null;
            Eldelin.Debug.Version = args.Length > 1 ? args[1] : null;
            Eldelin.Debug.UserId = args.Length > 2 ? args[2] : null;

            try
            {
                _LoadSettings();
            }
            catch (Exception exp)
            {
                Console.WriteLine(ExceptionUtils.ExceptionToString("Example ", exp, "While starting"));
            }

            Console.WriteLine(ExceptionUtils.ExceptionToString("Critical ", new CriticalTraceException("Reached a state that should not be")));
            Console.WriteLine(ExceptionUtils.SysInfoToString());
        }

        private static void _LoadSettings()
        {
            try
            {
                // This parse always fails, and its FormatException becomes the inner exception of
                // the one thrown below, which also carries a Data entry.
                int.Parse("not a number");
            }
            catch (FormatException exp)
            {
                var outer = new InvalidOperationException("Could not load the settings", exp);
                outer.Data["file"] = "settings.ini";
                throw outer;
            }
        }
    }
}
