namespace Maw.Domain.Core.Common.MonitorKey
{
    /// <summary>
    /// Identifies a screen: the machine's physical address and the screen's monitor handler.
    /// </summary>
    public class MonitorKey
    {
        public const char Separator = '_';

        public string MachinePhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        /// <summary>
        /// The key as one string, "&lt;address&gt;_&lt;handler&gt;": the name of the SignalR group
        /// of the screen's viewers.
        /// </summary>
        public static string CreateFormattedString(string machinePhysicalAddress, string monitorHandler)
        {
            return machinePhysicalAddress + Separator + monitorHandler;
        }

        public override string ToString()
        {
            return CreateFormattedString(MachinePhysicalAddress, MonitorHandler);
        }
    }
}
