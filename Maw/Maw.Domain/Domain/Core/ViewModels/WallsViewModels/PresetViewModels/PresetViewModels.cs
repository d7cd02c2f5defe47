using Maw.Common.Domain.Models.WallsModels;

namespace Maw.Domain.Core.ViewModels.WallsViewModels.PresetViewModels
{
    /// <summary>A preset as the agent sends and applies it: the JSON shape of <see cref="Preset"/>.</summary>
    public class PresetViewModel : Preset
    {
    }

    public class CreatePresetViewModel
    {
    }
}
