using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace MAWWEB.Utilities.Extensions
{
    public static class WindowConsoleExtension
    {
        /// <summary>
        /// Runs a console program without a window and returns what it wrote to standard output.
        /// A program still running after timeoutMilliseconds is killed and gives exit code -1; so
        /// does a program that cannot be started, with the reason in errorText.
        /// </summary>
        public static string CaptureConsoleAppOutput(string exeName, string arguments, int timeoutMilliseconds, out int exitCode, out string errorText)
        {
            var output = new StringBuilder();
            var error = new StringBuilder();
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(exeName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) error.AppendLine(e.Data); };
                try
                {
                    process.Start();
                }
                catch (Win32Exception ex)
                {
                    exitCode = -1;
                    errorText = ex.Message;
                    return string.Empty;
                }
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (process.WaitForExit(timeoutMilliseconds))
                {
                    // Waits for the redirected streams to be drained.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                else
                {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    exitCode = -1;
                }
            }
            errorText = error.ToString();
            return output.ToString();
        }
    }
}
