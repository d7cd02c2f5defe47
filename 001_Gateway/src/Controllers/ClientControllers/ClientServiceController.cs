/*
 * Exposes AIR client management under api/Client/ClientService, and the standard Authorize
 * attribute on the class limits it to authenticated callers. Each action binds machine addresses,
 * a view model or simple values, then awaits one client-service call. Most actions reply with an
 * empty 200; only GetData, server-version and the installer download return data. The installer
 * download and the server-version lookup run synchronous service calls on the thread pool.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Maw.Domain.Core.Common.Attributes;
using Maw.Domain.Core.Constants.Web;
using Maw.Domain.Core.ViewModels.MachineViewModels;
using Maw.Domain.Core.ViewModels.ScheduleViewModels;
using Maw.Services.Interfaces;

namespace Gateway.Controllers.ClientControllers
{
    [Authorize]
    [RoutePrefix("api/Client/ClientService")]
    public class ClientServiceController : ApiController
    {
        #region Fields

        private readonly IClientService _clientService;

        #endregion

        #region Ctor

        /// <summary>
        /// The service is injected and shared by every action; the controller holds no other state.
        /// </summary>
        public ClientServiceController(IClientService clientService)
        {
            _clientService = clientService;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Call to restart AIR client by machine key
        /// </summary>
        [HttpPost]
        [Route("restart")]
        public async Task<IHttpActionResult> RestartAsync([MachineAddressList] IList<string> machineAddresses)
        {
            await _clientService.RestartAsync(machineAddresses);

            return Ok();
        }

        /// <summary>
        /// Call to shut down AIR client by machine key
        /// </summary>
        [HttpPost]
        [Route("shut-down")]
        public async Task<IHttpActionResult> ShutDownAsync([MachineAddressList] IList<string> machineAddresses)
        {
            await _clientService.ShutDownAsync(machineAddresses);

            return Ok();
        }

        [HttpPost]
        [Route("schedule-clients")]
        public async Task<IHttpActionResult> ScheduleClientAsync([FromBody] MachineScheduleViewModel model)
        {
            await _clientService.SetScheduleDataAsync(model);

            return Ok();
        }

        [HttpGet]
        [Route("GetData")]
        public async Task<IHttpActionResult> GetDataAsync()
        {
            var machinesData = await _clientService.GetAllMachineDataAsync();

            return Ok(machinesData);
        }

        [HttpPost]
        [Route("GetMachineData/{contextId}")]
        public async Task<IHttpActionResult> GetMachineDataAsync([FromBody] MachineData data, string contextId)
        {
            // contextId comes from the route segment and data from the body. The response carries
            // no data, only 200.
            await _clientService.GetDesktopDataAsync(data, contextId);

            return Ok();
        }

        [HttpPost]
        [Route("GetScheduleData/{contextId}")]
        public async Task<IHttpActionResult> GetScheduleDataAsync([FromBody] ScheduleData data, string contextId)
        {
            // Binds the same way as GetMachineDataAsync: contextId from the route, ScheduleData
            // from the body, and an empty 200 in reply.
            await _clientService.GetScheduleDataAsync(data, contextId);

            return Ok();
        }

        [HttpPost]
        [Route("clean-screens")]
        public async Task<IHttpActionResult> CleanScreensByPhysicalAddressesAsync(
            [MachineAddressList] IList<string> machineAddresses)
        {
            await _clientService.CleanByPhysicalAddressesAsync(machineAddresses);

            return Ok();
        }

        [HttpPost]
        [Route("disconnect")]
        public async Task<IHttpActionResult> DisconnectClientsAsync([MachineAddressList] IList<string> machineAddresses)
        {
            // Always passes updateMachineStatus: true; callers of this endpoint cannot turn it
            // off.
            await _clientService.DisconnectAsync(machineAddresses, updateMachineStatus: true);

            return Ok();
        }

        /// <summary>
        /// AIR clients (full update)
        /// </summary>
        [HttpPost]
        [Route("update-clients")]
        public async Task<IHttpActionResult> UpdateClientAsync([MachineAddressList] IList<string> machineAddresses, string source = null)
        {
            // source is optional and is null when it is absent from the query string; it is
            // forwarded as is.
            await _clientService.UpdateClientsAsync(machineAddresses, source);

            return Ok();
        }

        [HttpGet]
        [Route("Download-client")]
        public async Task<HttpResponseMessage> GetClientInstallerAsync()
        {
            // Built before the stream is fetched. When the service returns null, this object is
            // dropped and the FileNotFoundException decides the reply.
            var result = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            // The synchronous DownloadClient call runs on a thread-pool thread via Task.Run and is
            // awaited.
            var stream = await Task.Run(() => _clientService.DownloadClient());

            if (stream == null)
            {
                throw new FileNotFoundException(ExceptionMessagesWebConstants.ClientInstallationNotFound);
            }

            // StreamContent reads the stream when the body is written, so the stream stays open
            // after return. The body is sent as raw bytes.
            result.Content = new StreamContent(stream);
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            return result;
        }

        [HttpPost]
        [Route("Upload-client")]
        public async Task<IHttpActionResult> UploadClientInstallerAsync()
        {
            // No parameters are bound, so the service receives nothing from this action.
            await _clientService.UploadClientInstallerFile();

            return Ok();
        }

        [HttpPost]
        [Route("notify-web-client-with-update-percentage")]
        public async Task<IHttpActionResult> NotifyWebClientWithUpdatePercentageAsync([Required]string macAddress, [Required]int percentage)
        {
            // Both values are simple types and are bound from the query string. percentage is
            // passed on without a range check here.
            await _clientService.NotifyWebClientWithUpdatePercentage(macAddress, percentage);

            return Ok();
        }

        [HttpGet]
        [Route("server-version")]
        public async Task<IHttpActionResult> GetServerVersionAsync()
        {
            // GetServerVersion is synchronous. Task.Run moves it onto the thread pool, and its
            // result becomes the body.
            var serverVersion = await Task.Run(() => _clientService.GetServerVersion());

            return Ok(serverVersion);
        }

        [HttpPost]
        [Route("delete-inactive")]
        public async Task<IHttpActionResult> DeleteInactiveClientsAsync(
            [MachineAddressList] IList<string> machineAddresses)
        {
            await _clientService.DeleteInactiveMachinesAsync(machineAddresses);

            return Ok();
        }

        [HttpPost]
        [Route("notify-web-client")]
        public async Task<IHttpActionResult> NotifyWebClient(string message)
        {
            // message is a simple string, so it is read from the query string rather than the
            // body, even on this POST.
            await _clientService.NotifyWebClient(message);

            return Ok();
        }

        [HttpPost]
        [Route("rename-location")]
        public async Task<IHttpActionResult> RenameLocation(string machineAddress, string newLocationName)
        {
            // Both values are read from the query string and forwarded unchanged.
            await _clientService.RenameLocation(machineAddress, newLocationName);

            return Ok();
        }

        #endregion
    }
}
