/*
 * Declares the server's commands to desktop agents and its messages to the web client: restart,
 * shut down, clean, disconnect, update, delete or rename machines by address, push and fetch
 * schedule and desktop data, serve and upload the agent installer, and report update progress and
 * the server version.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Maw.Domain.Core.ViewModels.MachineViewModels;
using Maw.Domain.Core.ViewModels.ScheduleViewModels;

namespace Maw.Services.Interfaces
{
    /// <summary>Commands to the agents of the machines with the given addresses (12 hex digits).</summary>
    public interface IClientService
    {
        Task RestartAsync(IList<string> machineAddresses);
        Task ShutDownAsync(IList<string> machineAddresses);
        Task SetScheduleDataAsync(MachineScheduleViewModel model);
        Task<object> GetAllMachineDataAsync();
        /// <summary>
        /// Both fetches take the received data together with a context id.
        /// </summary>
        Task GetDesktopDataAsync(MachineData data, string contextId);
        Task GetScheduleDataAsync(ScheduleData data, string contextId);
        Task CleanByPhysicalAddressesAsync(IList<string> machineAddresses);
        Task DisconnectAsync(IList<string> machineAddresses, bool updateMachineStatus);
        Task UpdateClientsAsync(IList<string> machineAddresses, string source);
        /// <summary>The agent's installer, or null when there is none.</summary>
        Stream DownloadClient();
        Task UploadClientInstallerFile();
        /// <summary>
        /// Progress for one machine arrives as an int percentage and is keyed by the machine's MAC
        /// address.
        /// </summary>
        Task NotifyWebClientWithUpdatePercentage(string macAddress, int percentage);
        /// <summary>
        /// Apart from DownloadClient, this is the only synchronous member, and it returns the
        /// version as text.
        /// </summary>
        string GetServerVersion();
        Task DeleteInactiveMachinesAsync(IList<string> machineAddresses);
        Task NotifyWebClient(string message);
        Task RenameLocation(string machineAddress, string newLocationName);
    }
}
