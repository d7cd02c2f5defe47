using Maw.Domain.Core.Entities;
using Maw.Domain.Core.RealtimeInteraction.Enumerations;

namespace Maw.Common.Interfaces.CommunicationChannels
{
    /// <summary>A command to a screen's player: what to do, with which playlist.</summary>
    public interface IPlayerActionsCommandPackage
    {
        Playlist Playlist { get; set; }

        PlayerHandlingType PlayerHandlingType { get; set; }
    }
}
