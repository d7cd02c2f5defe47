/*
 * Relays commands from web callers to desktop agents through the real-time sender, using each
 * machine's physical address as the group name, and relays agent replies to the single web
 * connection that asked. Settings that must outlive a message are written to the database with
 * Dapper before the matching command is sent: schedules, location names, inactive flags and
 * deletions. Company-scoped reads take the company from the current user and use 0 when there is
 * none. The agent installer is a single file in a folder that each upload replaces entirely.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Dapper;
using Maw.Common.Domain.Enums;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.ViewModels.MachineViewModels;
using Maw.Domain.Core.ViewModels.ScheduleViewModels;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Services.Interfaces;
using Maw.Web.Data;
using Newtonsoft.Json;

namespace Maw.Services
{
    /// <summary>
    /// Commands to the agents (each machine's group is its address), the data they send back to the web caller that
    /// asked, and the agent's installer, kept in the web root's App_Data/Client folder.
    /// </summary>
    public class ClientService : IClientService
    {
        // Web client methods (the web client is not part of this repository).
        public const string MachineDataFetched = "MachineDataFetched";
        public const string ScheduleDataFetched = "ScheduleDataFetched";
        public const string ClientUpdatePercentage = "ClientUpdatePercentage";

        private readonly ICurrentUserDataService _currentUser;
        private readonly IMachineRepository _machines;
        private readonly IMonitorRepository _monitors;
        private readonly IMonitorCache _monitorCache;
        private readonly IRealTimeSender _sender;

        public ClientService(ICurrentUserDataService currentUser, IMachineRepository machines, IMonitorRepository monitors, IMonitorCache monitorCache, IRealTimeSender sender)
        {
            _currentUser = currentUser;
            _machines = machines;
            _monitors = monitors;
            _monitorCache = monitorCache;
            _sender = sender;
        }

        public static string InstallerFolder => Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "Client");

        /// <summary>
        /// Restart and ShutDown only send the command; nothing is stored, so the machines' rows are
        /// left unchanged.
        /// </summary>
        public Task RestartAsync(IList<string> machineAddresses) => _sender.SendToGroupsAsync(machineAddresses, SignalRApiConstants.Restart);

        public Task ShutDownAsync(IList<string> machineAddresses) => _sender.SendToGroupsAsync(machineAddresses, SignalRApiConstants.ShutDown);

        /// <summary>
        /// Stores the schedule as JSON text, then pushes the schedule object to each listed
        /// machine.
        /// </summary>
        public async Task SetScheduleDataAsync(MachineScheduleViewModel model)
        {
            // INSERT ... SELECT from Machines writes rows only for addresses that exist there, so
            // an unknown address is skipped in the database but still gets the message below. ON
            // CONFLICT turns a second schedule for the same machine into an overwrite that also
            // stamps Updated. Example: addresses A (known) and X (unknown) give one row, for A,
            // and two messages.
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(
                    "INSERT INTO \"MachineSchedules\" (\"PhysicalAddress\", \"Schedule\") SELECT \"PhysicalAddress\", @schedule FROM \"Machines\" WHERE \"PhysicalAddress\" = ANY(@addresses) " +
                    "ON CONFLICT (\"PhysicalAddress\") DO UPDATE SET \"Schedule\" = EXCLUDED.\"Schedule\", \"Updated\" = now()",
                    new { schedule = JsonConvert.SerializeObject(model.Schedule), addresses = model.MachineAddresses.ToArray() });
            // Sent after the write, so the stored schedule is already in place when the agent
            // receives it.
            await _sender.SendToGroupsAsync(model.MachineAddresses, SignalRApiConstants.SetMachineSchedule, model.Schedule);
        }

        /// <summary>The caller's company's machines, whether they report now, and the schedule each was given.</summary>
        public async Task<object> GetAllMachineDataAsync()
        {
            // A caller without a company is looked up as company 0.
            var machines = await _machines.GetByCompanyAsync(_currentUser.CompanyId ?? 0);
            using (var db = new ApplicationDbContext())
            {
                // One query fetches the location names and schedules for all the machines at once,
                // keyed by address. The LEFT JOIN leaves Schedule null for a machine that never
                // got one.
                var stored = (await db.Database.Connection.QueryAsync<(string PhysicalAddress, string LocationName, string Schedule)>(
                    "SELECT m.\"PhysicalAddress\", m.\"LocationName\", s.\"Schedule\" FROM \"Machines\" m " +
                    "LEFT JOIN \"MachineSchedules\" s ON s.\"PhysicalAddress\" = m.\"PhysicalAddress\" WHERE m.\"PhysicalAddress\" = ANY(@addresses)",
                    new { addresses = machines.Select(m => m.PhysicalAddress).ToArray() })).ToDictionary(s => s.PhysicalAddress);
                // Activity comes from the monitor cache, not from the IsActive column; the HashSet
                // makes each machine's check a constant-time lookup.
                var active = new HashSet<string>(_monitorCache.FilterActiveMachines(machines).Select(m => m.PhysicalAddress));
                // The stored schedule is JSON text, parsed back into a JSON object rather than
                // returned as a string; a null schedule stays null.
                return machines.Select(m => new
                {
                    m.PhysicalAddress, m.Title, stored[m.PhysicalAddress].LocationName, m.Version, m.Monitors, IsActive = active.Contains(m.PhysicalAddress),
                    Schedule = stored[m.PhysicalAddress].Schedule == null ? null : JsonConvert.DeserializeObject(stored[m.PhysicalAddress].Schedule),
                }).ToList();
            }
        }

        /// <summary>
        /// Agent replies go to the one connection named by contextId, which is the web caller that
        /// asked, not to any group. GetScheduleDataAsync works the same way under its own method
        /// name.
        /// </summary>
        public Task GetDesktopDataAsync(MachineData data, string contextId) => _sender.SendToConnectionAsync(contextId, MachineDataFetched, data);

        public Task GetScheduleDataAsync(ScheduleData data, string contextId) => _sender.SendToConnectionAsync(contextId, ScheduleDataFetched, data);

        /// <summary>Clears every screen of each machine.</summary>
        public async Task CleanByPhysicalAddressesAsync(IList<string> machineAddresses)
        {
            // Each address is looked up separately, and a machine that is not found is skipped
            // without error, so an unknown address sends nothing.
            foreach (var address in machineAddresses)
            {
                var machine = await _machines.GetOneAsync(address);
                // The command names every monitor handler the server knows for that machine. The
                // cast to object keeps the array as one argument of the call rather than the
                // argument list.
                if (machine != null)
                    await _sender.SendToGroupsAsync(new[] { address }, SignalRApiConstants.CleanMonitors, (object)machine.Monitors.Select(m => m.MonitorHandler).ToArray());
            }
        }

        /// <summary>Sends the agents to their login box; with updateMachineStatus the machines are marked inactive.</summary>
        public async Task DisconnectAsync(IList<string> machineAddresses, bool updateMachineStatus)
        {
            // The machines are marked inactive before the message is sent, and only when asked.
            // Without the flag the database is left alone, and the agents only get the relogin
            // command with its reason text.
            if (updateMachineStatus)
                using (var db = new ApplicationDbContext())
                    await db.Database.Connection.ExecuteAsync("UPDATE \"Machines\" SET \"IsActive\" = false WHERE \"PhysicalAddress\" = ANY(@addresses)", new { addresses = machineAddresses.ToArray() });
            await _sender.SendToGroupsAsync(machineAddresses, SignalRApiConstants.ReloginDesktop, "Disconnected by the Gateway");
        }

        /// <summary>Asks the agents to update themselves: from the Gateway's installer, or from the link given as source
        /// (sent as Store, the one source whose address the agent fetches).</summary>
        public Task UpdateClientsAsync(IList<string> machineAddresses, string source)
        {
            // A null or empty source picks the Gateway installer; anything else is sent as Store
            // with the source itself. Example: source "" gives Gateway with "", while a URL gives
            // Store with that URL.
            var sourceType = string.IsNullOrEmpty(source) ? ClientInstallerSources.Gateway : ClientInstallerSources.Store;
            // The agent receives the server's assembly version, the source type and the source, in
            // that order.
            return _sender.SendToGroupsAsync(machineAddresses, SignalRApiConstants.UpdateClient, GetServerVersion(), sourceType, source);
        }

        /// <summary>
        /// Returns null when the installer folder is missing or holds no file; otherwise returns an
        /// open read stream that the caller must dispose.
        /// </summary>
        public Stream DownloadClient()
        {
            // Takes the first file; UploadClientInstallerFile leaves at most one there.
            var installer = Directory.Exists(InstallerFolder) ? Directory.GetFiles(InstallerFolder).FirstOrDefault() : null;
            return installer == null ? null : File.OpenRead(installer);
        }

        /// <summary>Keeps the first file of the multipart upload as the only installer.</summary>
        public Task UploadClientInstallerFile()
        {
            // Reads the uploaded file from the current HTTP request rather than from a parameter,
            // so this only works while a request is being handled.
            var file = HttpContext.Current.Request.Files.Count > 0 ? HttpContext.Current.Request.Files[0] : null;
            // Validation comes before the folder is deleted, so a missing or empty upload leaves
            // the previous installer in place.
            if (file == null || file.ContentLength == 0) throw new System.ArgumentException("The installer was lost");
            // Wiping the folder removes the old installer whatever its name, which keeps exactly
            // one file for DownloadClient.
            if (Directory.Exists(InstallerFolder)) Directory.Delete(InstallerFolder, true);
            Directory.CreateDirectory(InstallerFolder);
            // Path.GetFileName drops any directory part the client put in the name, so the file
            // lands directly in the folder.
            file.SaveAs(Path.Combine(InstallerFolder, Path.GetFileName(file.FileName)));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each related user id is used as a group name, so every web user tied to the machine gets
        /// the address and the percentage.
        /// </summary>
        public async Task NotifyWebClientWithUpdatePercentage(string macAddress, int percentage)
        {
            var users = await _monitors.GetUsersRelatedToMachineAsync(macAddress, true);
            await _sender.SendToGroupsAsync(users, ClientUpdatePercentage, macAddress, percentage);
        }

        /// <summary>
        /// The four-part version of this server assembly, as a string; UpdateClientsAsync sends it
        /// to the agents.
        /// </summary>
        public string GetServerVersion() => typeof(ClientService).Assembly.GetName().Version.ToString();

        /// <summary>Deletes those of the machines that have not reported lately.</summary>
        public async Task DeleteInactiveMachinesAsync(IList<string> machineAddresses)
        {
            // An address the repository does not know gets a bare Machine, so the cache check
            // still sees every listed address.
            var machines = new List<Domain.Core.Entities.Machine>();
            foreach (var address in machineAddresses)
                machines.Add(await _machines.GetOneAsync(address) ?? new Domain.Core.Entities.Machine { PhysicalAddress = address });
            // Active machines are kept out of the delete. Example: for A, B and C with only B
            // active, A and C are deleted. With none active, the empty array excludes nothing and
            // every listed row goes.
            var active = _monitorCache.FilterActiveMachines(machines).Select(m => m.PhysicalAddress).ToArray();
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("DELETE FROM \"Machines\" WHERE \"PhysicalAddress\" = ANY(@addresses) AND NOT \"PhysicalAddress\" = ANY(@active)",
                    new { addresses = machineAddresses.ToArray(), active });
        }

        /// <summary>Shows the message on the agents of the caller's company.</summary>
        public async Task NotifyWebClient(string message)
        {
            // Despite the name, the message goes to the agents' groups, one per machine address of
            // the caller's company, or of company 0 when the caller has none.
            var machines = await _machines.GetByCompanyAsync(_currentUser.CompanyId ?? 0);
            await _sender.SendToGroupsAsync(machines.Select(m => m.PhysicalAddress).ToList(), SignalRApiConstants.ReadServerMessage, message);
        }

        /// <summary>
        /// Stores the new name before telling the agent, so GetAllMachineDataAsync already reports
        /// it.
        /// </summary>
        public async Task RenameLocation(string machineAddress, string newLocationName)
        {
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("UPDATE \"Machines\" SET \"LocationName\" = @newLocationName WHERE \"PhysicalAddress\" = @machineAddress", new { machineAddress, newLocationName });
            await _sender.SendToGroupsAsync(new[] { machineAddress }, SignalRApiConstants.RenameLocation, newLocationName);
        }
    }
}
