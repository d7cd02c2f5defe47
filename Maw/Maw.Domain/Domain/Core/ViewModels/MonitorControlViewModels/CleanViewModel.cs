namespace Maw.Domain.Core.ViewModels.MonitorControlViewModels
{
    public class CleanViewModel
    {
    }
}
