/*
 * Relays machine-related calls to IMachineService and ILauncherService. Several actions take
 * reports keyed by a machine's physical address, such as local launcher data, error reports,
 * notifications, title and flag updates, and pass them to the service for the web side. Other
 * actions read sync packages, location names and user locations, or stop all playlists on a
 * machine. Actions that take an address or user id in the route reject blank values with
 * ArgumentException before calling the service.
 */
using Gateway.Filters;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.RealtimeInteraction.LocalDataModels;
using Maw.Domain.Core.RealtimeInteraction.Notifications;
using Maw.Domain.Core.ViewModels.MachineViewModels;
using Maw.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using Maw.Domain.Core.ViewModels.LauncherViewModels;
using AutoMapper;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/Machine")]
    public class MachineController : ApiController
    {
        private readonly ICurrentUserDataService _currentUserDataService;
        private readonly ILauncherService _launcherService;
        private readonly IMachineService _machineService;
        private readonly IMapper _mapper;

        public MachineController(IMachineService machineService, ILauncherService launcherService, ICurrentUserDataService currentUserDataService, IMapper mapper)
        {
            _machineService = machineService;
            _launcherService = launcherService;
            _currentUserDataService = currentUserDataService;
            _mapper = mapper;
        }

        /// <summary>
        /// This method has no verb attribute, so Web API maps it to OPTIONS because its name starts
        /// with "Options". It returns an empty body.
        /// </summary>
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetAllActive()
        {
            var result = await _machineService.GetActiveMachinesByOwnerAsync();
            return Ok(result);
        }

        /// <summary>
        /// The id comes from the route and the LocalData from the body.
        /// </summary>
        [HttpPost]
        [Route("PostLocalData/{id}")]
        public async Task<IHttpActionResult> PostLocalData(string id, LocalData data)
        {
            // Launchers stored for the machine's physical address are mapped to view models, and
            // the locally reported launchers are appended after them. For example, 2 stored and 3
            // reported give a list of 5, with the stored ones first.
            List<Launcher> launchers = await _launcherService.GetLocalByMachineAsync(data.PhysicalAddress);
            var listOfLaunchers = _mapper.Map<List<LocalLauncherViewModel>>(launchers);

            listOfLaunchers.AddRange(data.LocalLaunchers);

            // The merged list is sent under the route id, not under the physical address.
            await _machineService.NotifyWebLocalDataFetchedAsync(id, listOfLaunchers);

            return Ok();
        }

        [HttpPost]
        [Route("ReportMachineError")]
        public async Task<IHttpActionResult> ReportMachineError(ErrorReport errReport)
        {
            // A non-empty MonitorHandler sends the report to the monitor-level notification. A
            // null or "" handler sends it to the machine-level one. A whitespace-only handler
            // still counts as a monitor.
            if (!string.IsNullOrEmpty(errReport.MonitorHandler))
            {
                await _machineService.NotifyWebAboutMonitorErrorOnDesktopAsync(errReport.PhysicalAddress, errReport.MonitorHandler, errReport);
            }
            else
            {
                await _machineService.NotifyWebAboutMachineErrorOnDesktopAsync(errReport.PhysicalAddress, errReport);
            }

            return Ok();
        }

        [HttpPost]
        [Route("notify-user-with-info")]
        public async Task<IHttpActionResult> NotifyWebUserWithInfoAsync(Notification notification)
        {
            await _machineService.NotifyWebUserWithInfoAsync(notification);
            return Ok();
        }

        [HttpGet]
        [Route("GetSynchDataAsync/{physicalAddress}")]
        public async Task<IHttpActionResult> GetSynchDataAsync(string physicalAddress)
        {
            // Null, empty and whitespace-only addresses are rejected before the service is called.
            if (string.IsNullOrWhiteSpace(physicalAddress))
            {
                throw new ArgumentException("PhysicalAddress not specified");
            }
            MachineSynchPackage result = await _machineService.GetSynchDataAsync(physicalAddress);
            return Ok(result);
        }

        [HttpPost]
        [Route("UpdateMachineTitle")]
        public async Task<IHttpActionResult> UpdateMachineTitle(MachineTitleReportViewModel model)
        {
            await _machineService.UpdateMachineTitleAsync(model);
            return Ok();
        }

        [Route("location-name/{physicalAddress}")]
        [HttpGet]
        public async Task<IHttpActionResult> GetLocationNameByPhysicalAddressAsync(string physicalAddress)
        {
            string result = await _machineService.GetLocationNameByPhysicalAddressAsync(physicalAddress);
            return Ok(result);
        }

        [HttpPost]
        [Route("UpdateMachineShowPrimaryFlag")]
        public async Task<IHttpActionResult> UpdateMachineShowPrimaryFlag(MachineShowPrimaryFlagViewModel model)
        {
            await _machineService.UpdateMachineShowPrimaryFlagAsync(model);
            return Ok();
        }

        [HttpPost]
        [Route("SetUserLocation")]
        public async Task<IHttpActionResult> SetUserLocation(UpdateUserLocationViewModel model)
        {
            await _machineService.SetUserLocationAsync(model);
            return Ok();
        }

        [HttpGet]
        [Route("UserLocation/{userid}")]
        public async Task<IHttpActionResult> GetUserLocationAsync(string userid)
        {
            // This applies the same blank check as the address-based actions, here to the user id.
            if (string.IsNullOrWhiteSpace(userid))
            {
                throw new ArgumentException("Userid not specified");
            }
            var result = await _machineService.GetUserLocationAsync(userid);
            return Ok(result);
        }

        /// <summary>
        /// This is issued as GET, and the blank-address check runs before the playlists are
        /// stopped.
        /// </summary>
        [HttpGet]
        [Route("stop-all-playlists-on-machine/{physicalAddress}")]
        public async Task<IHttpActionResult> StopAllPlaylistsOnMachineAsync(string physicalAddress)
        {
            if (string.IsNullOrWhiteSpace(physicalAddress))
            {
                throw new ArgumentException("PhysicalAddress not specified");
            }
            await _machineService.StopAllPlaylists(physicalAddress);

            return Ok();
        }
    }
}
