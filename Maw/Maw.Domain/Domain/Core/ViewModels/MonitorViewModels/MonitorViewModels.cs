using Maw.Common.Domain.Models.MonitorModels;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Enumerations;

namespace Maw.Domain.Core.ViewModels.MonitorViewModels
{
    // Request bodies read by the monitor, player and PDF assigner services.

    /// <summary>A playlist for several screens.</summary>
    public class PluralAssignment
    {
        public int PlaylistId { get; set; }

        public MonitorKey[] Keys { get; set; }
    }

    public class UpdateMonitorTitleViewModel : MonitorKey
    {
        public string MonitorTitle { get; set; }
    }

    public class UpdateMonitorStartOptionsViewModel : MonitorKey
    {
        public StartOptions StartOptions { get; set; }
    }

    /// <summary>The agent's UpdateMonitorImageResolution (ScreenId = monitor handler) for a machine.</summary>
    public class UpdateMonitorImageResolutionViewModel : UpdateMonitorImageResolution
    {
        public string MachinePhysicalAddress { get; set; }
    }

    public class ResetMonitorImageResolutionViewModel : MonitorKey
    {
    }

    /// <summary>A PDF playlist for the screens that carry the tags.</summary>
    public class UpdateMonitorsPlaylistViewModel
    {
        public int PdfPlaylistId { get; set; }

        public int[] MonitorTagIds { get; set; }
    }

    public class MonitorKeysWithStartingDelay
    {
        public int Delay { get; set; }

        public MonitorKey[] Keys { get; set; }
    }
}
