/*
 * Lists the five player commands: start, stop, forwards, backwards and refresh.
 */
namespace Maw.Domain.Core.RealtimeInteraction.Enumerations
{
    public enum PlayerHandlingType
    {
        Start,
        Stop,
        Forwards,
        Backwards,
        Refresh
    }
}
