using System.Collections.Generic;

namespace Maw.Domain.Core.RealtimeInteraction.ReceivedDataModels
{
    /// <summary>
    /// A batch of screen snapshots that a machine posts to the Gateway.
    /// </summary>
    public class ScreenFramesContainer
    {
        public string MachinePhysicalAddress { get; set; }

        public string MachineName { get; set; }

        public List<ScreenFrameData> Screens { get; set; }
    }
}
