/*
 * Relays real-time SignalR messages between browser clients and desktop machine clients, using
 * connection groups as addresses. A user's browser connections join a group named by their UserId
 * claim and the "Web" group. A desktop joins "Desktop" and a group named by its physical address,
 * and monitor viewers join a group built from address and handler. Most browser-called methods
 * read the UserId claim, return silently if it or the address is missing, and throw
 * AccessRestrictedException when the machines repository denies access. Only after that check do
 * they forward a payload or fetch request to the machine's group.
 */
using log4net;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Gateway.Filters;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Constants.Web;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Domain.Core.Exceptions;
using Maw.Infrastructure.Interfaces;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Services.Interfaces;

namespace Gateway.Hubs
{
    [CustomAuthorize]
    [HubName("GatewayHub")]
    public class GatewayHub : Hub
    {
        #region Private Fields
        private static readonly ILog log;
        /// <summary>
        /// Static, so every hub instance and connection shares one unit of work; assigned only in
        /// the static constructor.
        /// </summary>
        private static readonly IUnitOfWork unitOfWork;
        private static readonly IUserRepository userRepository;
        private static readonly IMonitorCache monitorCache;

        private static string connectedMachinePhysicalAddress;
        #endregion

        #region Construction
        /// <summary>
        /// Runs once, before the hub is first used, and takes its services from the Web API
        /// dependency resolver, so that resolver must be configured before any client connects.
        /// </summary>
        static GatewayHub()
        {
            var resolver = System.Web.Http.GlobalConfiguration.Configuration.DependencyResolver;
            unitOfWork = (IUnitOfWork)resolver.GetService(typeof(IUnitOfWork));
            userRepository = (IUserRepository)resolver.GetService(typeof(IUserRepository));
            log = (ILog)resolver.GetService(typeof(ILog));
            monitorCache = (IMonitorCache)resolver.GetService(typeof(IMonitorCache));
        }
        #endregion

        #region Hub Events
        /// <summary>
        /// Adds nothing to the base behavior; group membership comes from the Register methods the
        /// client calls afterwards.
        /// </summary>
        public override Task OnConnected()
        {
            return base.OnConnected();
        }

        public void RegisterToWebUserGroup()
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;
            // A connection with no UserId claim joins no group and gets no error.
            if (userId == null)
                return;
            //Add to UserId group
            Groups.Add(Context.ConnectionId, userId);

            //Add to Web group - this group is reserved for those users who use web browsers.
            Groups.Add(Context.ConnectionId, "Web");
        }

        public void RegisterToWebMonitorGroup(string handler, string physicalAddress)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;
            if (userId == null || string.IsNullOrEmpty(physicalAddress))
                return;

            // The method returns void, so it blocks on the asynchronous access check before the
            // connection may join the monitor group.
            if (!unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress).GetAwaiter().GetResult())
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);

            // The name combines address and handler, so each monitor view gets its own group,
            // separate from the plain address group the desktop joins.
            var groupName = MonitorKey.CreateFormattedString(physicalAddress, handler);
            Groups.Add(Context.ConnectionId, groupName);
        }

        public async Task RemoteControlStreaming(string frameBase64, string physicalAddress)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;
            if (userId == null || string.IsNullOrEmpty(physicalAddress))
                return;

            if (!await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress))
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);

            // The frame text goes unchanged to the machine's address group, which holds the
            // desktop and any browser that called AddRemoteControlGroup.
            await
                Clients
                .Group(physicalAddress)
                .ReceiveRemoteControlStream(frameBase64);
        }

        public async Task SendRemoteControlScaling(float scaling, string physicalAddress)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;
            if (userId == null || string.IsNullOrEmpty(physicalAddress))
                return;

            if (!await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress))
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);

            // Like the frame stream, the scaling value reaches both the desktop and the browsers
            // in the address group.
            await
                Clients
                .Group(physicalAddress)
                .ReceiveRemoteControlScaling(scaling);
        }

        public async Task RegisterToDesktopMachineGroup(Machine target)
        {
            target.UserId = (Context.User.Identity as ClaimsIdentity)?.FindFirst("UserId").Value;
            // Looks the machine up first. Any user may register an unknown machine, while a known
            // one needs the access check.
            var machine = await unitOfWork.MachinesRepository.GetOneAsync(target.PhysicalAddress);
            // A machine already known is taken only by its owner or a user of the owner's company.
            if (machine != null && !await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(target.UserId, target.PhysicalAddress))
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);

            connectedMachinePhysicalAddress = target.PhysicalAddress;
            await Groups.Add(Context.ConnectionId, target.PhysicalAddress);
            await Groups.Add(Context.ConnectionId, "Desktop");
            // Each reported monitor is refreshed in turn before anyone is notified.
            foreach (var monitor in target.Monitors)
            {
                await unitOfWork.MonitorsRepository.RefreshAsync(target, monitor);
            }
            // Collects the users tied to the machine, then adds administrators of the caller's
            // company and the previous owner when another user now registers it.
            var groups = await unitOfWork.MonitorsRepository.GetUsersRelatedToMachineAsync(target.PhysicalAddress, true);
            var companyId = await userRepository.GetCompanyByUser(target.UserId);
            groups.AddRange(await userRepository.GetUsersByRoleAsync(Convert.ToInt32(UserRole.Administrator), companyId, true));
            if (machine != null && target.UserId != machine.UserId) groups.Add(machine.UserId);
            // Trimming before Distinct stops duplicates. For example, "a ", "b" and "a" become "a"
            // and "b", so nobody is notified twice.
            groups = groups.Select(userId => userId.Trim()).Distinct().ToList();
            // Each name is a UserId group joined in RegisterToWebUserGroup, so only those users'
            // browser connections receive ScreenCacheChanged.
            await Clients.Groups(groups).ScreenCacheChanged();
        }

        public async Task AddRemoteControlGroup(string physicalAddress)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;
            if (userId == null || string.IsNullOrEmpty(physicalAddress))
                return;

            if (!await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress))
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);

            // Joins the same address group as the desktop, so this browser receives the frames and
            // scaling sent to that machine.
            await Groups.Add(Context.ConnectionId, physicalAddress);
        }

        public async Task TriggerFetchingLocalData(string physicalAddress)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;
            if (userId == null || string.IsNullOrEmpty(physicalAddress))
                return;

            if (!await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress))
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);

            try
            {
                // Passes the caller's connection id so the desktop can answer just this browser. A
                // send failure is logged and not rethrown.
                await Clients.Group(physicalAddress).FetchLocalData(Context.ConnectionId);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        public async Task TriggerScheduleData(string physicalAddress)
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;
            if (userId == null || string.IsNullOrEmpty(physicalAddress))
                return;

            if (!await unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(userId, physicalAddress))
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);

            try
            {
                // Same pattern as TriggerFetchingLocalData, asking the desktop for schedule data
                // aimed at the caller's connection.
                await Clients.Group(physicalAddress).FetchScheduleData(Context.ConnectionId);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        public async Task TriggerFetchingMachineData()
        {
            var userId = ((ClaimsIdentity)Context.User?.Identity)?.FindFirst("UserId")?.Value;
            if (userId == null)
                return;
            IMachineRepository machineRepository = unitOfWork.MachinesRepository;
            // The scope is the caller's whole company, not only machines the caller owns.
            int currentCompany = await userRepository.GetCompanyByUser(userId);
            IEnumerable<Machine> machines = await machineRepository.GetByCompanyAsync(currentCompany);
            // Only machines the monitor cache reports as active are asked, so inactive desktops
            // receive no request.
            IEnumerable<Machine> activeMachines = monitorCache.FilterActiveMachines(machines);
            foreach (var machine in activeMachines)
            {
                try
                {
                    await Clients.Group(machine.PhysicalAddress).FetchMachineData(Context.ConnectionId);
                }
                catch (Exception ex)
                {
                    // A failure for one machine is logged and the loop moves on to the next.
                    log.Error(ex);
                    continue;
                }
            }
        }

        public async Task TriggerEvaluationRestriction()
        {
            try
            {
                // Sends to every connection in the "Web" group. Unlike the methods above, this one
                // reads no claim and checks no access.
                await Clients.Group("Web").TriggerEvaluationRestriction();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
        #endregion
    }
}
