using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Maw.Tests
{
    /// <summary>Finds the built parts and runs them as their users do.</summary>
    public static class TestSupport
    {
        public static readonly string RepositoryRoot = FindRoot();

        /// <summary>The agent's settings folder, machine-wide application data (/usr/share under Mono).</summary>
        public static readonly string AgentSettingsFolder = "/usr/share/Bravavan Technologies/maw-client";

        static readonly Lazy<string> AgentSettingsAtStart = new Lazy<string>(() =>
        {
            string copy = Keep(AgentSettingsFolder);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => PutBack(AgentSettingsFolder, copy);
            return copy;
        });

        /// <summary>
        /// The agent's code run here and the Gateway's process write into the agent's settings folder (the Gateway saves
        /// a configs.json without the agent's keys, the agent its playlist files): the run leaves it as it found it.
        /// </summary>
        public static void KeepAgentSettingsUntilTheRunEnds() => _ = AgentSettingsAtStart.Value;

        static string FindRoot()
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(TestSupport).Assembly.Location));
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Maw.sln")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Maw.sln not found above the test assembly");
        }

        public static string PathOf(params string[] parts) => Path.Combine(RepositoryRoot, Path.Combine(parts));

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewTempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "maw-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static Process Start(string fileName, string arguments)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            return Process.Start(info);
        }

        /// <summary>Runs a program to its end and returns its exit code and output.</summary>
        public static (int ExitCode, string Output) Run(string fileName, string arguments, int timeoutMs = 60000)
        {
            using (var process = Start(fileName, arguments))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(fileName + " " + arguments + " did not end");
                }
                return (process.ExitCode, stdout + stderr.Result);
            }
        }

        /// <summary>A copy of a shared folder that a run writes into (null when there is none), for <see cref="PutBack"/>.</summary>
        public static string Keep(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            string copy = NewTempFolder();
            CopyFolder(folder, copy);
            return copy;
        }

        /// <summary>Leaves the folder as <see cref="Keep"/> found it: gone when it was missing, else the kept copy.</summary>
        public static void PutBack(string folder, string copy)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            if (copy == null) return;
            CopyFolder(copy, folder);
            Directory.Delete(copy, true);
        }

        public static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
