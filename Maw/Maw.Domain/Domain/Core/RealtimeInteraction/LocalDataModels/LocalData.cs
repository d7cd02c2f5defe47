using System;
using System.Collections.Generic;
using Maw.Domain.Core.ViewModels.LauncherViewModels;

namespace Maw.Domain.Core.RealtimeInteraction.LocalDataModels
{
    /// <summary>
    /// The launchers installed on a machine, as the agent reports them.
    /// </summary>
    public class LocalData
    {
        public string PhysicalAddress { get; set; }

        public DateTime LastUpdated { get; set; }

        public List<LocalLauncherViewModel> LocalLaunchers { get; set; }
    }
}
