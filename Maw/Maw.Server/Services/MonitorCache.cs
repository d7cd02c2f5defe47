using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Maw.Services.Interfaces;

namespace Maw.Services
{
    /// <summary>
    /// The screens each machine last posted, and when. A machine counts as active while its last post is younger than
    /// three snapshot intervals (the interval the agents last announced, in seconds).
    /// </summary>
    public class MonitorCache : IMonitorCache
    {
        private readonly ConcurrentDictionary<string, (DateTime Time, List<ScreenFrameData> Screens)> _machines =
            new ConcurrentDictionary<string, (DateTime, List<ScreenFrameData>)>(StringComparer.OrdinalIgnoreCase);

        private int _interval = 10;

        public void SetAll(List<ScreenFrameData> screens, string machinePhysicalAddress)
        {
            _machines[machinePhysicalAddress] = (DateTime.UtcNow, screens);
        }

        public void ChangeCachePolicy(int interval)
        {
            if (interval <= 0) throw new ArgumentOutOfRangeException(nameof(interval));
            _interval = interval;
        }

        public IEnumerable<Machine> FilterActiveMachines(IEnumerable<Machine> machines)
        {
            return machines.Where(m => GetScreens(m.PhysicalAddress) != null).ToList();
        }

        /// <summary>The screens the machine last posted, or null when it has not posted lately.</summary>
        public List<ScreenFrameData> GetScreens(string machinePhysicalAddress)
        {
            return machinePhysicalAddress != null && _machines.TryGetValue(machinePhysicalAddress, out var entry)
                && DateTime.UtcNow - entry.Time < TimeSpan.FromSeconds(3 * Math.Max(_interval, 10)) ? entry.Screens : null;
        }
    }
}
