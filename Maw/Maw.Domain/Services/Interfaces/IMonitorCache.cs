using System.Collections.Generic;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.RealtimeInteraction.ReceivedDataModels;

namespace Maw.Services.Interfaces
{
    /// <summary>The last reported state of the machines' screens.</summary>
    public interface IMonitorCache
    {
        void SetAll(List<ScreenFrameData> screens, string machinePhysicalAddress);
        void ChangeCachePolicy(int interval);
        /// <summary>The machines that have reported recently.</summary>
        IEnumerable<Machine> FilterActiveMachines(IEnumerable<Machine> machines);
    }
}
