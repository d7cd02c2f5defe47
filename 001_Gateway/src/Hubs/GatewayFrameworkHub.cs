/*
 * SignalR hub that relays traffic between web users and desktop machines, tracking both as groups.
 * Web connections join a group named by their user id plus "Web", and desktop connections join a
 * group named by their physical address plus "Desktop". Web-side calls read the caller's UserId
 * claim, check machine access through the unit of work, and then message the machine's group,
 * often passing the caller's connection id so the desktop can reply. When a desktop registers, its
 * monitors are refreshed, and every related user and company administrator is told that the screen
 * cache changed. The repositories, cache and logger are static, resolved once and shared by all
 * hub instances.
 */
using Gateway.Filters;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Constants.Web;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Exceptions;
using Maw.Domain.Core.Enumerations;
using Maw.Infrastructure.Interfaces;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Services.Interfaces;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using log4net;

namespace Gateway.Hubs
{
    [CustomAuthorize]
    public class GatewayFrameworkHub : Hub
    {
        /// <summary>
        /// The static constructor fills these fields once, before the hub is first used, and every
        /// connection reuses them. A service the resolver has not registered leaves its field null.
        /// </summary>
        private static readonly ILog log;
        private static readonly IUnitOfWork unitOfWork;
        private static readonly IUserRepository userRepository;
        private static readonly IMonitorCache monitorCache;
        private static string connectedMachinePhysicalAddress;

        static GatewayFrameworkHub()
        {
            var serviceResolver = GlobalConfiguration.Configuration.DependencyResolver;

            // Services
            unitOfWork = (IUnitOfWork)serviceResolver.GetService(typeof(IUnitOfWork));
            userRepository = (IUserRepository)serviceResolver.GetService(typeof(IUserRepository));
            log = (ILog)serviceResolver.GetService(typeof(ILog));
            monitorCache = (IMonitorCache)serviceResolver.GetService(typeof(IMonitorCache));
        }

        public override Task OnConnectedAsync()
        {
            return base.OnConnectedAsync();
        }

        public void RegisterToWebUserGroup()
        {
            // Without a UserId claim the call is ignored silently, and the connection joins no
            // group.
            var userId = (Context.User?.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("UserId")?.Value;
            if(userId == null)
            {
                return;
            }
            // RegisterToDesktopMachineGroup later sends ScreenCacheChanged to this user-id group.
            // TriggerEvaluationRestriction broadcasts to the "Web" group.
            Groups.AddToGroupAsync(Context.ConnectionId, userId);
            Groups.AddToGroupAsync(Context.ConnectionId, "Web");
        }

        public void RegisterToWebMonitorGroup(string handler, string physicalAddress)
        {
            var userId = (Context.User?.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("UserId")?.Value;
            if (userId == null || String.IsNullOrEmpty(physicalAddress))
            {
                return;
            }

            // This method is synchronous, so it gets the access check's result by blocking until
            // it completes.
            bool hasAuthorization = unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress).GetAwaiter().GetResult();
            if (!hasAuthorization)
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }
            // MonitorKey builds the group name from both the address and the handler, so each
            // monitor of a machine can have its own group.
            string group = MonitorKey.CreateFormattedString(physicalAddress, handler);
            Groups.AddToGroupAsync(Context.ConnectionId, group);
        }

        public async Task RemoteControlStreaming(string frameBase64, string physicalAddress)
        {
            var userId = (Context.User?.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("UserId")?.Value;
            // A missing claim or address makes the call return quietly, while a failed access
            // check throws AccessRestrictedException back to the caller. Every per-machine method
            // below uses the same guard.
            if (userId == null || String.IsNullOrEmpty(physicalAddress))
            {
                return;
            }

            bool hasAuthorization = await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress);
            if (!hasAuthorization)
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }
            // The frame goes to the machine's address group, which holds the desktop connection
            // and any web connections added by AddRemoteControlGroup.
            await Clients.Group(physicalAddress).SendAsync("ReceiveRemoteControlStream", frameBase64);
        }

        public async Task SendRemoteControlScaling(float scaling, string physicalAddress)
        {
            var userId = (Context.User?.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("UserId")?.Value;
            if (userId == null || String.IsNullOrEmpty(physicalAddress))
            {
                return;
            }

            bool hasAuthorization = await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress);
            if (!hasAuthorization)
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }
            // Scaling changes go to the same address group as the frames.
            await Clients.Group(physicalAddress).SendAsync("ReceiveRemoteControlScaling", scaling);
        }

        public async Task RegisterToDesktopMachineGroup(Machine target)
        {
            // A UserId claim is required here: if FindFirst returns null, reading Value throws.
            target.UserId = (Context.User.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("UserId").Value;

            // The lookup runs before any group change, so ownership is judged against the stored
            // record. An address not yet stored passes with no access check.
            Machine machineOldInstance = await unitOfWork.MachinesRepository.GetOneAsync(target.PhysicalAddress);
            // A machine already known is taken only by its owner or a user of the owner's company.
            if (machineOldInstance != null && !await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(target.UserId, target.PhysicalAddress))
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }

            connectedMachinePhysicalAddress = target.PhysicalAddress;
            await this.Groups.AddToGroupAsync(Context.ConnectionId, target.PhysicalAddress);
            await this.Groups.AddToGroupAsync(Context.ConnectionId, "Desktop");
            // Monitors are refreshed one at a time, each awaited, before anyone is notified.
            foreach (var monitor in target.Monitors)
            {
                await unitOfWork.MonitorsRepository.RefreshAsync(target, monitor);
            }

            var usersToNotify = await unitOfWork.MonitorsRepository.GetUsersRelatedToMachineAsync(target.PhysicalAddress, true);

            var companyId = await userRepository.GetCompanyByUser(target.UserId);

            // Administrators are taken from the company of the registering user, which is found
            // through target.UserId.
            var adminUsers = await userRepository.GetUsersByRoleAsync(Convert.ToInt32(UserRole.Administrator), companyId, true);
            usersToNotify.AddRange(adminUsers);

            // Notify the previous and current users at once
            if (machineOldInstance != null && target.UserId != machineOldInstance.UserId)
            {
                // When a different user now claims the machine, the previous owner is added as
                // well, so both receive the same notification.
                usersToNotify.Add(machineOldInstance.UserId);
            }

            // Remove duplicates
            usersToNotify = usersToNotify.Select(userId => userId.Trim()).Distinct().ToList();

            // User ids double as group names, matching the groups joined in
            // RegisterToWebUserGroup.
            await Clients.Groups(usersToNotify).SendAsync("ScreenCacheChanged");
        }

        public async Task AddRemoteControlGroup(string physicalAddress)
        {
            var userId = (Context.User?.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("UserId")?.Value;
            if (userId == null || String.IsNullOrEmpty(physicalAddress))
            {
                return;
            }

            bool hasAuthorization = await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress);
            if (!hasAuthorization)
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }
            // Joining the machine's address group lets this web connection receive the frames and
            // scaling sent there.
            await this.Groups.AddToGroupAsync(Context.ConnectionId, physicalAddress);
        }

        public async Task TriggerFetchingLocalData(string physicalAddress)
        {
            var userId = (Context.User?.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("UserId")?.Value;
            if (userId == null || String.IsNullOrEmpty(physicalAddress))
            {
                return;
            }

            bool hasAuthorization = await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress);
            if (!hasAuthorization)
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }
            try
            {
                // The caller's connection id travels with the request so the desktop can answer
                // that connection. Send failures are logged and not rethrown.
                await Clients.Group(physicalAddress).SendAsync("FetchLocalData", Context.ConnectionId);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        public async Task TriggerScheduleData(string physicalAddress)
        {
            var userId = (Context.User?.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("UserId")?.Value;
            if (userId == null || String.IsNullOrEmpty(physicalAddress))
            {
                return;
            }

            bool hasAuthorization = await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress);
            if (!hasAuthorization)
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            }
            try
            {
                // Follows the same flow as TriggerFetchingLocalData, but sends FetchScheduleData.
                await Clients.Group(physicalAddress).SendAsync("FetchScheduleData", Context.ConnectionId);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        public async Task TriggerFetchingMachineData()
        {
            var userId = (Context.User?.Identity as System.Security.Claims.ClaimsIdentity)?.FindFirst("UserId")?.Value;
            if (userId == null)
            {
                return;
            }

            IMachineRepository machinesRepository = unitOfWork.MachinesRepository;

            // Machines come from the caller's company and are narrowed by the monitor cache to
            // active ones. No per-machine access check is made here.
            int companyId = await userRepository.GetCompanyByUser(userId);
            IEnumerable<Machine> candidates = await machinesRepository.GetByCompanyAsync(companyId);
            IEnumerable<Machine> machines = monitorCache.FilterActiveMachines(candidates);

            foreach (var machine in machines)
            {
                // Each send has its own try block, so one failing machine does not stop requests
                // to the rest.
                try
                {
                    await Clients.Group(machine.PhysicalAddress).SendAsync("FetchMachineData", Context.ConnectionId);
                }
                catch (Exception e)
                {
                    log.Error(e);
                }
            }
        }

        public async Task TriggerEvaluationRestriction()
        {
            try
            {
                // No claim or access check is made here; every connection in the Web group is told
                // to re-evaluate restrictions.
                await Clients.Group("Web").SendAsync("TriggerEvaluationRestriction");
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }
    }
}
