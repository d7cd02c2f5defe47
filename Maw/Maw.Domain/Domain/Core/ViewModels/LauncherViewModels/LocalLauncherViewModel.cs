namespace Maw.Domain.Core.ViewModels.LauncherViewModels
{
    /// <summary>A launcher installed on a machine.</summary>
    public class LocalLauncherViewModel
    {
        public int Id { get; set; }

        public string LauncherTitle { get; set; }
    }
}
