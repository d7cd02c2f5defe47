/*
 * Tests wall presets against a private registry under Mono, driving WallsSignalRInteractionManager
 * as the gateway's wall commands would and reading replies from a recording gateway. The services
 * that WallsSettingsManager normally builds are placed into its private static fields by
 * reflection, so each test picks either spacedesk or OSBASE USB services. Spacedesk monitors are
 * seeded as registry keys, while USB screens come from a recording GetDeviceList.exe script that
 * prints "number name" lines. Each test reads a preset, turns its monitors into walls or mirror
 * groups, applies it, and then checks the registry values and the preset read back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.Walls.Forms;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Managers;
using AldeLix.Walls.Services.SpaceWallServices;
using AldeLix.Walls.Services.UsbWallServices;
using Maw.Common.Domain.Models.WallsModels;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace Maw.Tests.AldeLix
{
    /// <summary>Wall presets (spacedesk, OSBASE USB) on Mono's registry, through the handlers of the gateway's wall commands.</summary>
    public class WallsTests
    {
        /// <summary>
        /// Root of spacedesk's per-monitor keys. Each monitor handler is a subkey, and its Volatile
        /// subkey holds the connection state.
        /// </summary>
        private const string Settings = @"SOFTWARE\datronicsoft\spacedesk\";

        [Fact]
        public void Spacedesk_preset_is_read_applied_and_adjusted_in_the_registry_and_answered_to_the_gateway()
        {
            var requests = new BlockingCollection<string>();
            var gateway = AgentSandbox.EnterWithGateway(requests);
            AgentSandbox.PrivateMachineRegistry();
            var machine = Registry.LocalMachine;
            // Two monitors, each with a description carrying its IP, a connected flag of 1, and a
            // connector entry that maps its connector number to its handler name.
            foreach (var (name, connector, ip) in new[] { ("monitor1", 1, "10.0.0.7"), ("monitor2", 2, "10.0.0.8") })
            {
                using (var monitor = machine.CreateSubKey(Settings + name))
                using (var state = monitor.CreateSubKey("Volatile"))
                using (var adapter = machine.CreateSubKey(@"SOFTWARE\datronicsoft\spcdsk\ConnectorsAdapter0"))
                {
                    monitor.SetValue("ClientDescription", "Tab " + ip);
                    state.SetValue("ClientConnected", 1);
                    adapter.SetValue($"Connector{connector}_ClientDeviceID", name);
                }
            }
            // The services WallsSettingsManager.SetupWallSettings builds when spacedesk runs.
            PresetReaderWriter.SetPresetFilePath(TestSupport.NewTempFolder());
            var registry = new SpaceWallRegistryService();
            // Use writes a private static field of WallsSettingsManager. All three services share
            // one registry service instance, so they read and write the same keys.
            void Use(string field, object service) => typeof(WallsSettingsManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, service);
            Use("_registryService", registry);
            Use("_presetService", new SpaceWallPresetService(registry));
            Use("_monitorAdjustmentService", new MonitorAdjustmentService(registry));
            string Next()
            {
                Assert.True(requests.TryTake(out var request, 20000));
                return request;
            }
            object Value(string monitor, string name)
            {
                // Returns null when the value is absent, which is what the reset check relies on.
                using (var key = machine.OpenSubKey(Settings + monitor)) return key.GetValue(name);
            }
            try
            {
                WallsSignalRInteractionManager.StartPresetPackageCreationAsync("u1").Wait();
                var sent = Next();
                Assert.StartsWith("POST /api/walls/presets/notify-user-with-preset/u1 ", sent);
                // The JSON body starts at the request's first '{'.
                var preset = JsonConvert.DeserializeObject<Preset>(sent.Substring(sent.IndexOf('{')));
                Assert.Equal(new[] { "monitor1", "monitor2" }, preset.ExtendedGroup.Monitors.Select(m => m.MonitorHandler).OrderBy(m => m));
                Assert.Equal(15, preset.GetMonitorByMonitorHandler("monitor1").MonitorIndex);
                // ClientIP must match the IP written in ClientDescription, and a ClientConnected
                // of 1 must read back as active.
                Assert.Equal("10.0.0.8", preset.GetMonitorByMonitorHandler("monitor2").ClientIP);
                Assert.True(preset.GetMonitorByMonitorHandler("monitor2").IsActive);

                // Every monitor moves from the extended group into a calibrated wall with index 16
                // at 3840x1080; applying it must write WallIndex 16 and Width 3840 into the
                // monitors' keys.
                preset.Walls.Add(new Wall { WallIndex = 16, IsAligned = true, IsCalibrated = true, Width = 3840, Height = 1080, ResolutionWidth = 3840, ResolutionHeight = 1080, Monitors = preset.ExtendedGroup.Monitors.ToList() });
                preset.ExtendedGroup.Monitors.Clear();
                WallsSignalRInteractionManager.ApplyPresetAsync(JsonConvert.SerializeObject(preset), "u1", 0).Wait();
                Assert.StartsWith("POST /api/Machine/notify-user-with-info ", Next());
                Assert.Equal(16, Value("monitor1", "WallIndex"));
                Assert.Equal(3840, Value("monitor2", "Width"));

                WallsSignalRInteractionManager.ApplyMonitorAdjustmentAsync(new MonitorAdjustment { MonitorHandler = "monitor2", Brightness = 40, Contrast = 10, CompressionSubSampling = 2, CompressionQuality = 80 }).Wait();
                Assert.Equal(40, Value("monitor2", "Brightness"));
                // The adjustment must also be saved into the last preset file, not only into the
                // registry.
                Assert.Equal(40, PresetReaderWriter.ReadLastPreset().GetMonitorByMonitorHandler("monitor2").Brightness);

                // The wall is calibrated first (no wallpaper call here: an error report and a tray notice), then its monitors are extended.
                AgentSandbox.AsHub(() => WallsSignalRInteractionManager.ResetAsync("u1"));
                Assert.StartsWith("POST /api/Machine/ReportMachineError ", Next());
                Assert.StartsWith("POST /api/Machine/notify-user-with-info ", Next());
                // After the reset, the wall index is gone from the monitor's key.
                Assert.Null(Value("monitor1", "WallIndex"));
            }
            finally
            {
                gateway.Close();
            }
        }

        [Fact]
        public void Usb_wall_screens_listed_by_the_driver_are_read_applied_as_a_wall_and_read_back()
        {
            var requests = new BlockingCollection<string>();
            var gateway = AgentSandbox.EnterWithGateway(requests);
            AgentSandbox.PrivateMachineRegistry();
            // Empty MDISPLAY and WDISPLAY keys are created before the first read.
            foreach (var key in new[] { "MDISPLAY", "WDISPLAY" }) Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OSBASE\" + key).Close();
            // The driver's tool lists its screens: "number name" a line.
            var tool = Path.Combine(Path.GetDirectoryName(AgentSandbox.RecordingProgram("GetDeviceList.exe")), "GetDeviceList.exe");
            // The appended printf makes the script list four screens, numbered 1 to 4.
            File.AppendAllText(tool, "printf '1 OSB001\\n2 OSB002\\n3 OSB003\\n4 OSB004\\n'\n");
            PresetReaderWriter.SetPresetFilePath(TestSupport.NewTempFolder());
            var registry = new USBWallRegistryService();
            typeof(WallsSettingsManager).GetField("_presetService", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new UsbWallPresetService(registry));
            Preset Read()
            {
                WallsSignalRInteractionManager.StartPresetPackageCreationAsync("u1").Wait();
                Assert.True(requests.TryTake(out var sent, 20000));
                return JsonConvert.DeserializeObject<Preset>(sent.Substring(sent.IndexOf('{')));
            }
            try
            {
                var preset = Read();
                var monitors = preset.ExtendedGroup.Monitors;
                Assert.Equal(new[] { "OSB001", "OSB002", "OSB003", "OSB004" }, monitors.Select(m => m.ScreenName));
                // The last two mirror each other, in a group numbered past 9.
                preset.MirrorGroups.Add(new MirrorGroup { GroupId = 10, Monitors = monitors.GetRange(2, 2) });
                monitors.RemoveRange(2, 2);
                preset.MirrorGroups[0].Monitors.ForEach(m => m.GroupId = 10);
                // The remaining two sit in row 0 of group 0 at columns 0 and 1, and only column 1
                // (OSB002) is rotated.
                monitors.ForEach(m => { m.GroupId = 0; m.Row = 0; m.Column = monitors.IndexOf(m); m.IsRotated = m.Column == 1; });
                // A 2x1 wall, one row of two columns, at 3840x1080.
                preset.Walls.Add(new Wall { GroupId = 0, Columns = 2, Rows = 1, IsAligned = true, Width = 3840, Height = 1080, Monitors = monitors.ToList() });
                monitors.Clear();
                AgentSandbox.AsHub(() => WallsSignalRInteractionManager.ApplyPresetAsync(JsonConvert.SerializeObject(preset), "u1", 0));
                Assert.True(requests.TryTake(out var applied, 20000));
                Assert.StartsWith("POST /api/Machine/notify-user-with-info ", applied);
                // The driver's layout: "8000", rotation, two digits of the place on the wall, the wall's group.
                // A mirror monitor's: 0x40000000 plus its group.
                using (var map = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OSBASE\iDisplay\DeviceMap"))
                {
                    // OSB002 is rotated at column 1, row 0 of group 0, and the whole value is
                    // 0x80002010.
                    Assert.Equal(unchecked((int)0x80002010), map.GetValue("OSB002"));
                    // Trace: 0x40000000 plus group 10 (0xA) gives 0x4000000A for OSB004.
                    Assert.Equal(0x4000000A, map.GetValue("OSB004"));
                }
                var back = registry.GetPresetFromRegistry();
                // Reading back must give one wall with OSB001 unrotated and OSB002 rotated.
                Assert.Equal(new[] { ("OSB001", false), ("OSB002", true) }, back.Walls.Single().Monitors.Select(m => (m.ScreenName, m.IsRotated)));
                var mirror = back.MirrorGroups.Single();
                // The mirror monitors come back in group 10 with display texts M-K1 and M-K2, in
                // their order.
                Assert.Equal(new[] { (10, "OSB003", "M-K1"), (10, "OSB004", "M-K2") }, mirror.Monitors.Select(m => (mirror.GroupId, m.ScreenName, m.DisplayText)));
            }
            finally
            {
                gateway.Close();
            }
        }

        /// <summary>A fresh OSBASE registry whose driver lists one screen; Mono gives subkey names back in lower case, so the name is.</summary>
        private static USBWallRegistryService UsbWallOfOneScreen()
        {
            AgentSandbox.PrivateMachineRegistry();
            var tool = Path.Combine(Path.GetDirectoryName(AgentSandbox.RecordingProgram("GetDeviceList.exe")), "GetDeviceList.exe");
            // A single screen, written in lower case to match what the registry returns.
            File.AppendAllText(tool, "printf '1 osb001\\n'\n");
            return new USBWallRegistryService();
        }

        [Fact]
        public void Usb_wall_aligned_after_placing_by_hand_reads_back_aligned_and_resets_with_no_mirror_layout_saved()
        {
            var registry = UsbWallOfOneScreen();
            // One 1920x1080 monitor at 0,0 in a 1x1 wall, not yet aligned.
            var wall = new Wall { Columns = 1, Rows = 1, Monitors = { new WallMonitor { ScreenName = "osb001", GroupId = 0, Width = 1920, Height = 1080, Angle = 0, LeftPosition = 0, TopPosition = 0 } } };
            var preset = new Preset { Quality = 90, Walls = { wall } };
            // Placed by hand, then aligned: the monitor's DeviceMap subkey stays without its values.
            registry.SavePreset(preset);
            wall.IsAligned = true;
            // The second save sets IsAligned on a wall whose monitor was already placed by hand.
            registry.SavePreset(preset);
            // The aligned flag must read back even though the monitor's DeviceMap subkey is left
            // empty.
            Assert.True(registry.GetPresetFromRegistry().Walls.Single().IsAligned);
            // The reset must complete even though no mirror group was ever saved.
            registry.DeleteAllDevicesAndWalls();
        }

        [Fact]
        public void Usb_wall_identification_is_turned_off_after_the_user_closed_a_label()
        {
            AgentSandbox.Enter();
            // The identifier reads the one-screen USB wall through WallsSettingsManager's registry
            // service.
            typeof(WallsSettingsManager).GetField("_registryService", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, UsbWallOfOneScreen());
            ScreenManager.Init();
            // With the only screen marked as not primary, the test expects exactly one label.
            ScreenManager.ScreenInfoList[0].IsPrimaryScreen = false;
            var service = new UsbWallScreenIdentifierService();
            service.TurnOnIdentifyScreens();
            // The labels are read by reflection from the private static _wallSplashes list.
            var labels = (List<WallSplashNameId>)typeof(UsbWallScreenIdentifierService).GetField("_wallSplashes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(AgentSandbox.WaitFor(() => labels.Count == 1 && labels[0].Visible));
            var label = labels[0];
            // Close runs on the label's own UI thread through Invoke, the way a user closing it
            // would.
            label.Invoke(new Action(label.Close));
            Assert.True(AgentSandbox.WaitFor(() => label.IsDisposed));
            // Turning identification off must work while one label is already disposed.
            service.TurnOffIdentifyScreens();
        }
    }
}
