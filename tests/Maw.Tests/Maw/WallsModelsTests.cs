/*
 * Builds a Preset with one monitor in each of its three kinds of group (the extended group, a wall
 * and a mirror group). It checks that looking up a monitor by handler searches all of them, and
 * that the Preset's JSON goes through PresetViewModel and comes back unchanged.
 */
using System.Collections.Generic;
using Maw.Common.Domain.Models.WallsModels;
using Maw.Domain.Core.ViewModels.WallsViewModels.PresetViewModels;
using Newtonsoft.Json;
using Xunit;

namespace Maw.Tests.MawLayer
{
    /// <summary>The preset the agent builds, searches and exchanges as JSON with the Gateway.</summary>
    public class WallsModelsTests
    {
        /// <summary>
        /// Each monitor has its own handler, so a lookup shows which group it came from; the mirror
        /// monitor's Brightness of 40 is the value followed through JSON.
        /// </summary>
        static Preset SamplePreset()
        {
            // A new Preset already has ExtendedGroup, Walls and MirrorGroups set, as they are used
            // here without being created.
            var preset = new Preset { Quality = 80 };
            preset.ExtendedGroup.Monitors.Add(new WallMonitor { MonitorHandler = "e1", DisplayText = "1" });
            preset.Walls.Add(new Wall { GroupId = 0, Rows = 1, Columns = 2, Monitors = new List<WallMonitor> { new WallMonitor { MonitorHandler = "w1", WallIndex = 0 } } });
            var mirror = new MirrorGroup { GroupId = 1 };
            mirror.Monitors.Add(new WallMonitor { MonitorHandler = "m1", GroupId = 1, Brightness = 40 });
            preset.MirrorGroups.Add(mirror);
            return preset;
        }

        [Fact]
        public void MonitorIsFoundInAnyGroupOfThePreset()
        {
            var preset = SamplePreset();
            Assert.Same(preset.ExtendedGroup.Monitors[0], preset.GetMonitorByMonitorHandler("e1"));
            Assert.Same(preset.Walls[0].Monitors[0], preset.GetMonitorByMonitorHandler("w1"));
            Assert.Same(preset.MirrorGroups[0].Monitors[0], preset.GetMonitorByMonitorHandler("m1"));
            // An unknown handler gives null, and so does a preset whose ExtendedGroup is null.
            Assert.Null(preset.GetMonitorByMonitorHandler("none"));
            Assert.Null(new Preset { ExtendedGroup = null }.GetMonitorByMonitorHandler("e1"));
        }

        [Fact]
        public void PresetJsonBindsToThePresetViewModelAndBack()
        {
            string json = JsonConvert.SerializeObject(SamplePreset());
            var viewModel = JsonConvert.DeserializeObject<PresetViewModel>(json);
            // Serialising the view model must give back the exact same string, so property names,
            // order and values agree between the two types.
            Assert.Equal(json, JsonConvert.SerializeObject(viewModel));
            // Deserialising back into a Preset still finds the mirror monitor with its Brightness.
            Assert.Equal(40, JsonConvert.DeserializeObject<Preset>(JsonConvert.SerializeObject(viewModel)).GetMonitorByMonitorHandler("m1").Brightness);
        }
    }
}
