namespace Maw.Domain.Core.ViewModels.MonitorTagViewModels
{
    public class CreateMonitorTagViewModel
    {
    }

    public class UpdateMonitorTagViewModel
    {
    }

    public class AssignMonitorTagViewModel
    {
    }
}
