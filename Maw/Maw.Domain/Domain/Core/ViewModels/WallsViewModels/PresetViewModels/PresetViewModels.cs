using Maw.Common.Domain.Models.WallsModels;

namespace Maw.Domain.Core.ViewModels.WallsViewModels.PresetViewModels
{
    /// <summary>A preset as the agent sends and applies it: the JSON shape of <see cref="Preset"/>.</summary>
    public class PresetViewModel : Preset
    {
    }

    /// <summary>A preset to keep for a machine, under a title.</summary>
    public class CreatePresetViewModel
    {
        public string Title { get; set; }

        public string MachinePhysicalAddress { get; set; }

        public PresetViewModel Preset { get; set; }
    }
}
