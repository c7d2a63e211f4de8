// Part of the stand-ins: runs the Debian tools that the SecurityHelper and CabLib replacements hand on to.
using System.Diagnostics;

namespace Torritix.SupportAssist.Client.Stubs
{
    /// <summary>
    /// Runs a command-line tool to its end.
    /// </summary>
    internal static class ExternalTool
    {
        /// <summary>
        /// Runs the tool and gives its exit code; what it prints goes to standard error, since
        /// standard output belongs to the UI end.
        /// </summary>
        public static int Run(string fileName, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true };
            using var process = Process.Start(startInfo);
            Console.Error.Write(process.StandardOutput.ReadToEnd());
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
