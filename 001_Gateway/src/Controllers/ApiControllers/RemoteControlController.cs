/*
 * Relays remote desktop actions to IRemoteControlService under api/RemoteControl. These cover
 * connecting and disconnecting, moving the cursor, clicks, vertical and horizontal scrolling, key
 * presses and click-hold movement. Each action is a POST that awaits one service call and returns
 * 200 with no body. Any outcome is therefore visible to the client only as that empty 200 or as an
 * exception raised by the service.
 */
using System.Web.Http;
using Gateway.Filters;
using Maw.Common.Domain.Models.RemoteDesktopModels;
using Maw.Services.Interfaces;
using Maw.Services.Interfaces.Dtos;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/RemoteControl")]
    public class RemoteControlController : ApiController
    {
        /// <summary>
        /// Set once from the constructor; no other state is kept between requests.
        /// </summary>
        private readonly IRemoteControlService _remoteControlService;
        public RemoteControlController(IRemoteControlService remoteControlService)
        {
            _remoteControlService = remoteControlService;
        }
        
        [HttpPost]
        [Route("connect-to-machine")]
        public async System.Threading.Tasks.Task<IHttpActionResult> ConnectToMachine(ConnectToRemoteDesktopInput input)
        {
            await _remoteControlService.ConnectToDesktopForStreaming(input);
            
            return Ok();
        }
        
        [HttpPost]
        [Route("set-cursor-position")]
        public async System.Threading.Tasks.Task<IHttpActionResult> SetCursorPosition(CursorPoint cursorPoint, string monitorHandler)
        {
            // cursorPoint is a complex type and binds from the body, while monitorHandler, a
            // simple string, binds from the query string.
            await _remoteControlService.SetCursorPosition(cursorPoint, monitorHandler);
            
            return Ok();
        }
        
        [HttpPost]
        [Route("click-remote-desktop")]
        public async System.Threading.Tasks.Task<IHttpActionResult> ClickRemoteDesktop(ClickPoint clickPoint)
        {
            await _remoteControlService.ClickEventForRemoteDesktop(clickPoint);
            
            return Ok();
        }
        
        [HttpPost]
        [Route("scroll-remote-desktop")]
        public async System.Threading.Tasks.Task<IHttpActionResult> ScrollRemoteDesktop(int scrollAmount)
        {
            // scrollAmount is a simple int and binds from the query string, not the body; the
            // horizontal variant below binds the same way.
            await _remoteControlService.ScrollEventForRemoteDesktop(scrollAmount);
            
            return Ok();
        }
        
        [HttpPost]
        [Route("scroll-remote-desktop-horizontal")]
        public async System.Threading.Tasks.Task<IHttpActionResult> ScrollRemoteDesktopHorizontal(int scrollAmount)
        {
            await _remoteControlService.ScrollEventForRemoteDesktopHorizontal(scrollAmount);
            
            return Ok();
        }
        
        [HttpPost]
        [Route("manage-keyboard")]
        public async System.Threading.Tasks.Task<IHttpActionResult> ManageKeyboard(int keyCode, ShortcutKey shortcutKey)
        {
            // keyCode is a simple int and binds from the query string.
            await _remoteControlService.KeyPressForRemoteDesktop(keyCode, shortcutKey);
            
            return Ok();
        }
        
        [HttpPost]
        [Route("disconnect-remote-desktop")]
        public async System.Threading.Tasks.Task<IHttpActionResult> DisconnectRemoteDesktop(ConnectToRemoteDesktopInput input)
        {
            // Takes the same input type as ConnectToMachine, so a client can send back the object
            // it connected with.
            await _remoteControlService.DisconnectFromRemoteDesktop(input);
            
            return Ok();
        }

        [HttpPost]
        [Route("mouse-hold-movement")]
        public async System.Threading.Tasks.Task<IHttpActionResult> MouseHoldMovement(MouseClickHoldMovementInput input)
        {
            // The whole hold-and-move gesture arrives as one body object and is forwarded in a
            // single service call.
            await _remoteControlService.MouseClickHoldMovement(input);
            return Ok();
        }
    }
}
