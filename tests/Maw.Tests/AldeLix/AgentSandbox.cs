using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.Services.Singletones.SettingsService;

namespace Maw.Tests.AldeLix
{
    /// <summary>Points the agent's settings, local store and working directory at a fresh folder.</summary>
    public static class AgentSandbox
    {
        public static string Enter(string settingsJson = "{\"LocationName\":\"Lobby\"}")
        {
            var folder = TestSupport.NewTempFolder();
            var type = typeof(SettingsService);
            type.GetField("AppFolderPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, folder);
            type.GetField("ConfigFilename", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(folder, "configs.json"));
            type.GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(SettingsService.Instance, null);
            File.WriteAllText(Path.Combine(folder, "configs.json"), settingsJson);
            BaseRepository.FilePath = Path.Combine(folder, "data.json");
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        /// <summary>Waits up to the timeout for the condition; true when it came.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>The command line of a running process (Linux /proc), empty when it is gone.</summary>
        public static string CommandLine(int pid)
        {
            try { return File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' '); }
            catch (IOException) { return string.Empty; }
        }

        public static bool Running(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
        }
    }
}
