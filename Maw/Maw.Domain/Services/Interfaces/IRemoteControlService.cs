/*
 * Declares a remote desktop session: connect for streaming, send cursor moves, clicks, vertical
 * and horizontal scrolls, key presses with a shortcut key and click-hold drags, then disconnect.
 */
using System.Threading.Tasks;
using Maw.Common.Domain.Models.RemoteDesktopModels;
using Maw.Services.Interfaces.Dtos;

namespace Maw.Services.Interfaces
{
    public interface IRemoteControlService
    {
        Task ConnectToDesktopForStreaming(ConnectToRemoteDesktopInput input);
        /// <summary>
        /// Only the cursor call names a monitor handler.
        /// </summary>
        Task SetCursorPosition(CursorPoint cursorPoint, string monitorHandler);
        Task ClickEventForRemoteDesktop(ClickPoint clickPoint);
        Task ScrollEventForRemoteDesktop(int scrollAmount);
        Task ScrollEventForRemoteDesktopHorizontal(int scrollAmount);
        Task KeyPressForRemoteDesktop(int keyCode, ShortcutKey shortcutKey);
        Task DisconnectFromRemoteDesktop(ConnectToRemoteDesktopInput input);
        Task MouseClickHoldMovement(MouseClickHoldMovementInput input);
    }
}
