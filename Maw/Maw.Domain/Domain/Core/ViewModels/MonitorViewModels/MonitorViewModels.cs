using Maw.Domain.Core.Common.MonitorKey;

namespace Maw.Domain.Core.ViewModels.MonitorViewModels
{
    // Request bodies read by the monitor, player and PDF assigner services.

    public class PluralAssignment
    {
    }

    public class UpdateMonitorTitleViewModel
    {
    }

    public class UpdateMonitorStartOptionsViewModel
    {
    }

    public class UpdateMonitorImageResolutionViewModel
    {
    }

    public class ResetMonitorImageResolutionViewModel
    {
    }

    public class UpdateMonitorsPlaylistViewModel
    {
    }

    public class MonitorKeysWithStartingDelay
    {
        public int Delay { get; set; }

        public MonitorKey[] Keys { get; set; }
    }
}
