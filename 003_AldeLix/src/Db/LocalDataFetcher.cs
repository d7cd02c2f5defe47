using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maw.Domain.Core.ViewModels.LauncherViewModels;
using Microsoft.Win32;

namespace AldeLix.Db
{
    /// <summary>The applications installed on this machine that a playlist could launch.</summary>
    public static class LocalDataFetcher
    {
        private const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        /// <summary>Installed applications by name (the uninstall entries, and the desktop entries of the X desktop), each once.</summary>
        public static IEnumerable<LocalLauncherViewModel> FindLaunchers()
        {
            return FromUninstallEntries().Concat(FromDesktopEntries())
                .Where(title => !string.IsNullOrWhiteSpace(title))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select((title, index) => new LocalLauncherViewModel { Id = index + 1, LauncherTitle = title })
                .ToList();
        }

        private static IEnumerable<string> FromUninstallEntries()
        {
            var titles = new List<string>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var uninstall = root.OpenSubKey(UninstallKey))
                {
                    if (uninstall == null) continue;
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using (var app = uninstall.OpenSubKey(name))
                        {
                            if (app?.GetValue("SystemComponent") is int hidden && hidden == 1) continue;
                            titles.Add(app?.GetValue("DisplayName") as string);
                        }
                    }
                }
            }
            return titles;
        }

        private static IEnumerable<string> FromDesktopEntries()
        {
            var folder = "/usr/share/applications";
            if (!Directory.Exists(folder)) return Enumerable.Empty<string>();
            return Directory.GetFiles(folder, "*.desktop")
                .Select(file => File.ReadLines(file).FirstOrDefault(line => line.StartsWith("Name="))?.Substring("Name=".Length));
        }
    }
}
