/*
 * Exposes HTTP endpoints under api/ADB that pass a machine's physical address, and usually a
 * device address, to the ADB service, which carries out the device and Spacedesk operations. The
 * controller keeps no state besides the injected service. Each action makes one service call, and
 * most reply 200 with no body, so nothing the service gathers is returned here. Only the upload
 * and key-registration actions read a result, turning false into 400. Device keys that arrive as
 * text are parsed to Guids here, with unparsable ones replaced by Guid.Empty, and the download
 * action streams the file the service returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Domain.Core.RealtimeInteraction.Notifications;
using Maw.Domain.Core.ViewModels.AdbViewModels;
using Maw.Services.Interfaces;

namespace Gateway.Controllers.ApiControllers
{
    /// <summary>
    /// Placed on the class, so the filter covers every action in this controller.
    /// </summary>
    [CustomAuthorize]
    [RoutePrefix("api/ADB")]
    public class ADBController : ApiController
    {
        #region Fields

        private readonly IAdbService _adbService;

        #endregion

        #region Ctor

        /// <summary>
        /// The service arrives through the dependency resolver, and every action below delegates to
        /// this one instance.
        /// </summary>
        public ADBController(IAdbService adbService)
        {
            _adbService = adbService;
        }

        #endregion

        #region Commands

        #region ElnoTro Client Methods

        [HttpGet]
        [Route("ConnectedDevices")]
        public IHttpActionResult ConnectedDevices(string physicalAddress)
        {
            // The service's findings are not read. The reply is 200 whenever this call returns,
            // and an exception from it propagates to the Web API pipeline.
            _adbService.GetConnectedDevices(physicalAddress);

            return Ok();
        }

        [HttpGet]
        [Route("EnableWirelessAccess")]
        public IHttpActionResult EnableWirelessAccess(string physicalAddress, string device)
        {
            _adbService.EnableWirelessAccess(physicalAddress, device);

            return Ok();
        }

        [HttpGet]
        [Route("ConnectDevice")]
        public IHttpActionResult ConnectDevice(string physicalAddress, string ipadress)
        {
            _adbService.ConnectDevice(physicalAddress, ipadress);

            return Ok();
        }

        [HttpGet]
        [Route("DisconnectDevice")]
        public IHttpActionResult DisconnectDevice(string physicalAddress, string ipadress)
        {
            _adbService.DisconnectDevice(physicalAddress, ipadress);

            return Ok();
        }

        [HttpGet]
        [Route("ReconnectDevice")]
        public IHttpActionResult ReconnectDevice(string physicalAddress, string ipadress, string deviceKey)
        {
            _adbService.ReconnectDevice(physicalAddress, ipadress, deviceKey);

            return Ok();
        }

        [HttpGet]
        [Route("RebootDevice")]
        public IHttpActionResult RebootDevice(string physicalAddress, string ipadress)
        {
            _adbService.RebootDevice(physicalAddress, ipadress);

            return Ok();
        }

        [HttpGet]
        [Route("StopSpacedesk")]
        public IHttpActionResult StopSpacedesk(string physicalAddress, string ipadress)
        {
            _adbService.StopSpacedesk(physicalAddress, ipadress);

            return Ok();
        }

        [HttpGet]
        [Route("StartSpacedesk")]
        public IHttpActionResult StartSpacedesk(string physicalAddress, string ipadress)
        {
            _adbService.StartSpacedesk(physicalAddress, ipadress);

            return Ok();
        }

        [HttpGet]
        [Route("RestartSpacedesk")]
        public IHttpActionResult RestartSpacedesk(string physicalAddress, string ipadress)
        {
            _adbService.RestartSpacedesk(physicalAddress, ipadress);

            return Ok();
        }

        [HttpPost]
        [Route("UpdateSpacedesk")]
        public IHttpActionResult UpdateSpacedesk(string physicalAddress, List<string> ipAddresses, bool isDefault = true)
        {
            // Web API binds the simple values physicalAddress and isDefault from the query string
            // and the ipAddresses list from the body. isDefault is true when omitted.
            _adbService.UpdateSpacedesk(physicalAddress, ipAddresses, isDefault);

            return Ok();
        }

        [HttpPost]
        [Route("UploadSpacedeskFile")]
        public IHttpActionResult UploadSpacedeskFile()
        {
            // Takes no parameters; the service's boolean result alone decides between 400 and 200.
            var success = _adbService.UploadSpacedeskFile();

            if (!success)
            {
                return BadRequest();
            }

            return Ok();
        }

        [HttpGet]
        [Route("UpdateSpacedeskConfiguration")]
        public IHttpActionResult UpdateSpacedeskConfiguration(string physicalAddress, string ipadress, string configFile)
        {
            _adbService.UpdateSpacedeskConfiguration(physicalAddress, ipadress, configFile);

            return Ok();
        }

        [HttpGet]
        [Route("UpdateDefaultSpacedeskConfiguration")]
        public IHttpActionResult UpdateDefaultSpacedeskConfiguration(string physicalAddress, string ipadress, string serverIp, string deviceKey)
        {
            // Starts as Guid.Empty so that a key that fails to parse does not stop the call. For
            // example, "abc" makes Guid.Parse throw a FormatException and a missing key makes it
            // throw an ArgumentNullException; both are swallowed and Guid.Empty is sent.
            var guid = Guid.Empty;
            try
            {
                guid = Guid.Parse(deviceKey);
            }
            catch { }

            _adbService.UpdateDefaultSpacedeskConfiguration(physicalAddress, ipadress, serverIp, guid);

            return Ok();
        }

        [HttpPost]
        [Route("UpdateMultipleSpacedeskConfiguration")]
        public IHttpActionResult UpdateMultipleSpacedeskConfiguration(string physicalAddress, string serverIp, DeviceKeysAndIP deviceKeysAndIP)
        {
            // Builds one Guid per entry of DeviceKeys, in the same order, so the list has as many
            // items as DeviceKeys even when some fail to parse. Keys ["abc", a valid key] give
            // [Guid.Empty, the parsed Guid].
            var guids = new List<Guid>();
            // deviceKeysAndIP and its DeviceKeys must be non-null, because both are dereferenced
            // here.
            foreach (var key in deviceKeysAndIP.DeviceKeys)
            {
                var guid = Guid.Empty;
                try
                {
                    guid = Guid.Parse(key);
                }
                catch { }
                guids.Add(guid);
            }

            // DeviceIPs is passed through as received; this action does not compare its length
            // with the key count.
            _adbService.UpdateMultipleSpacedeskConfiguration(physicalAddress, deviceKeysAndIP.DeviceIPs, serverIp, guids);

            return Ok();
        }

        [HttpGet]
        [Route("GetSpacedeskConfiguration")]
        public IHttpActionResult GetSpacedeskConfiguration(string physicalAddress, string ipadress)
        {
            _adbService.GetSpacedeskConfiguration(physicalAddress, ipadress);

            return Ok();
        }

        [HttpGet]
        [Route("GetLocalIpAddress")]
        public IHttpActionResult GetLocalIpAddress(string physicalAddress)
        {
            _adbService.GetLocalIpAddress(physicalAddress);

            return Ok();
        }

        [HttpGet]
        [Route("GetSpacedeskStatus")]
        public IHttpActionResult GetSpacedeskStatus(string physicalAddress, string ipadress)
        {
            _adbService.GetSpacedeskStatus(physicalAddress, ipadress);

            return Ok();
        }

        [HttpGet]
        [Route("download-spacedesk-file")]
        public async Task<HttpResponseMessage> GetSpacedeskFileAsync(bool isLatestVersion = false)
        {
            // The 200 response is built before the stream is fetched. If the stream is null, this
            // object is dropped and the exception below decides the reply.
            var result = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            // The synchronous service call runs on a thread-pool thread via Task.Run and is
            // awaited.
            var stream = await Task.Run(() => _adbService.DownloadSpacedeskFile(isLatestVersion));

            if (stream == null)
            {
                throw new FileNotFoundException("Spacedesk file not found");
            }

            // StreamContent reads the stream when the body is written, so the stream stays open
            // after this method returns. The octet-stream type sends the body as raw bytes.
            result.Content = new StreamContent(stream);
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            return result;
        }

        [HttpGet]
        [Route("GetConnectedClientsInfo")]
        public async Task<IHttpActionResult> GetConnectedClientsInfo()
        {
            // Awaited, so a failure in the async service call surfaces here; the result is not
            // returned.
            await _adbService.GetConnectedClientsInfo();

            return Ok();
        }

        [HttpPost]
        [Route("UpdateSpacedeskConfigurationForAllDevices")]
        public IHttpActionResult UpdateSpacedeskConfigurationForAllDevices(UpdateConfigurationForAllDevicesViewModel config)
        {
            // config must be non-null; its three fields are passed straight through.
            _adbService.UpdateSpacedeskConfigurationForAllDevices(config.PhysicalAddress, config.ServerIp, config.Devices);

            return Ok();
        }

        [HttpPost]
        [Route("GetAllConnectedDevices")]
        public IHttpActionResult GetAllConnectedDevices(List<string> physicalAddresses)
        {
            _adbService.GetAllConnectedDevices(physicalAddresses);

            return Ok();
        }

        [HttpPost]
        [Route("CheckDeviceAvailable")]
        public IHttpActionResult CheckDeviceAvailable(string physicalAddress, string ipadress)
        {
            // Although the action is mapped to POST, both values are simple types and so are bound
            // from the query string.
            _adbService.CheckDeviceAvailable(physicalAddress, ipadress);

            return Ok();
        }

        [HttpPost]
        [Route("RemoveDeviceFromList")]
        public IHttpActionResult RemoveDeviceFromList(RemoveDeviceFromListViewModel model)
        {
            // Arguments go in the order IP address, then physical addresses, the reverse of most
            // other actions here.
            _adbService.RemoveDeviceFromList(model.IpAddress, model.PhysicalAddresses);

            return Ok();
        }

        [HttpPost]
        [Route("RegisterDeviceKey")]
        public IHttpActionResult RegisterDeviceKey(string deviceKey, string ipadress)
        {
            // The key comes before the IP address in this call. A false result from the service
            // becomes 400.
            var success = _adbService.RegisterDeviceKey(deviceKey, ipadress);

            if (!success)
            {
                return BadRequest();
            }

            return Ok();
        }

        [HttpPost]
        [Route("RemoveDeviceKeysDuplicates")]
        public IHttpActionResult RemoveDeviceKeysDuplicates(string physicalAddress, List<string> deviceKeys)
        {
            _adbService.RemoveDeviceKeysDuplicates(physicalAddress, deviceKeys);

            return Ok();
        }

        [HttpPost]
        [Route("notify-user-adb")]
        public IHttpActionResult NotifyUserAdb([FromBody] AdbNotification notification)
        {
            // The notification is bound from the body and forwarded unchanged.
            _adbService.NotifyUser(notification);

            return Ok();
        }

        #endregion
        #endregion
    }
}
