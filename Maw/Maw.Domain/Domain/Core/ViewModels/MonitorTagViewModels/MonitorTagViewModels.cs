namespace Maw.Domain.Core.ViewModels.MonitorTagViewModels
{
    public class CreateMonitorTagViewModel
    {
        public string Title { get; set; }
    }

    public class UpdateMonitorTagViewModel
    {
        public int Id { get; set; }

        public string Title { get; set; }
    }

    /// <summary>A tag and the screen it is put on or taken off.</summary>
    public class AssignMonitorTagViewModel : Common.MonitorKey.MonitorKey
    {
        public int MonitorTagId { get; set; }
    }
}
