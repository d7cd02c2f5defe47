namespace Maw.Infrastructure.Interfaces.RealTimeInteraction
{
    /// <summary>A command for one screen of the agent, named by ScreenId (its monitor handler).</summary>
    public abstract class AbstractCommandPackage : ICommandPackage
    {
        public string ScreenId { get; set; }

        public string NotifyIconTitle { get; set; }

        public string NotifyIconText { get; set; }

        public abstract bool Action();
    }
}
