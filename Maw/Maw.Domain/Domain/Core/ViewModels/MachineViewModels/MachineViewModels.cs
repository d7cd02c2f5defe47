using System.Collections.Generic;
using Maw.Domain.Core.Entities;

namespace Maw.Domain.Core.ViewModels.MachineViewModels
{
    // Request bodies read by the machine and client services.

    /// <summary>Whether the machine's primary screen is shown among its screens.</summary>
    public class MachineShowPrimaryFlagViewModel
    {
        public string PhysicalAddress { get; set; }

        public bool ShowPrimary { get; set; }
    }

    /// <summary>The location (a machine's location name) a user works at; the caller when UserId is empty.</summary>
    public class UpdateUserLocationViewModel
    {
        public string UserId { get; set; }

        public string LocationName { get; set; }
    }

    /// <summary>What an agent reports about its machine (the web caller asked for it through the hub).</summary>
    public class MachineData
    {
        public string MachineName { get; set; }

        public string OperatingSystem { get; set; }

        public bool Is64Bit { get; set; }

        public string UserName { get; set; }

        public int ProcessorCount { get; set; }

        public int UpTimeMinutes { get; set; }

        public string ClientVersion { get; set; }

        /// <summary>The machine's screens: device name, primary flag, width and height.</summary>
        public object Screens { get; set; }
    }

    /// <summary>A power schedule for the machines with these addresses.</summary>
    public class MachineScheduleViewModel
    {
        public List<string> MachineAddresses { get; set; }

        public MachineSchedule Schedule { get; set; }
    }
}
