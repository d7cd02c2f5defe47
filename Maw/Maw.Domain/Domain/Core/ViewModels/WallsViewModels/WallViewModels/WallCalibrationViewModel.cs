using Maw.Common.Domain.Models.WallsModels;

namespace Maw.Domain.Core.ViewModels.WallsViewModels.WallViewModels
{
    /// <summary>Forwarded to the agent as a <see cref="Wall"/>, so it has its JSON shape.</summary>
    public class WallCalibrationViewModel : Wall
    {
    }
}
