using System;

namespace AutoVantage
{
    static class Utf8CrashReport
    {
        /// <summary>
        /// Reports an unhandled exception in full through the UTF-8 error writer that Main set up,
        /// so a caller that reads the redirected output gets the whole message, then ends the
        /// process with exit code 1.
        /// </summary>
        internal static void Install()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Console.Error.WriteLine("Unhandled exception: " + e.ExceptionObject);
                Console.Error.Flush();
                Environment.Exit(1);
            };
        }
    }
}
