using Maw.Common.Domain.Models.WallsModels;

namespace Maw.Domain.Core.ViewModels.WallsViewModels.WallMonitorViewModels
{
    /// <summary>Forwarded to the agent as a <see cref="MonitorAdjustment"/>, so it has its JSON shape.</summary>
    public class MonitorAdjustmentViewModel : MonitorAdjustment
    {
    }
}
