using System;
using System.Diagnostics;
using System.IO;

namespace CT.Tests
{
    /// <summary>
    /// Runs one of the solution's programs under mono, as it is started, with the event log and
    /// the COM+ catalog in a folder of the test's own.
    /// </summary>
    static class Programs
    {
        public static int Run(string exe, string folder, string input, out string output, params string[] args)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + path + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["COMADMIN_CATALOG"] = Path.Combine(folder, "catalog.xml");
            psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(folder, "eventlog");
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
