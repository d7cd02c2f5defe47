using System.Collections.Generic;
using Maw.Domain.Core.Entities;

namespace Maw.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// What a machine needs to run offline: its active schedules and its screens' profiles.
    /// </summary>
    public class MachineSynchPackage
    {
        public List<Schedule> ActiveSchedules { get; set; }

        public List<Monitor> MonitorProfiles { get; set; }
    }
}
