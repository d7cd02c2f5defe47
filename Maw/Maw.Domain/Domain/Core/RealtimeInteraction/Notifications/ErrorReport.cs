using System;
using Maw.Domain.Core.Enumerations;

namespace Maw.Domain.Core.RealtimeInteraction.Notifications
{
    /// <summary>
    /// An error on a machine; without a MonitorHandler it concerns the whole machine.
    /// </summary>
    public class ErrorReport
    {
        public string PhysicalAddress { get; set; }

        public string MachineTitle { get; set; }

        public string MonitorHandler { get; set; }

        public string MonitorTitle { get; set; }

        public ErrorType ErrorType { get; set; }

        public string Message { get; set; }

        public Exception Exception { get; set; }
    }
}
