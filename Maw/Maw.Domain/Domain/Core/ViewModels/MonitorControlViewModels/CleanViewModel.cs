namespace Maw.Domain.Core.ViewModels.MonitorControlViewModels
{
    /// <summary>Screens of a machine to clear of content.</summary>
    public class CleanViewModel
    {
        public string MachinePhysicalAddress { get; set; }

        public string[] MonitorHandlers { get; set; }
    }
}
