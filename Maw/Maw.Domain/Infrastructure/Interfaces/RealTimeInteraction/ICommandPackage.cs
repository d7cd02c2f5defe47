namespace Maw.Infrastructure.Interfaces.RealTimeInteraction
{
    /// <summary>A command that the Gateway sends to the agent over SignalR.</summary>
    public interface ICommandPackage
    {
        /// <summary>Tray balloon title shown when the command fails.</summary>
        string NotifyIconTitle { get; set; }

        string NotifyIconText { get; set; }

        /// <summary>Runs the command; false when it could not be done.</summary>
        bool Action();
    }
}
