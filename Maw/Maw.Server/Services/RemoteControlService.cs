/*
 * Relays a user's remote-control commands to one machine at a time. Connecting first checks that
 * the caller may access the machine, then records the machine in a process-wide map keyed by user
 * id, and then tells the machine's group to start streaming the chosen screen. Cursor, click and
 * key calls look up that map and go to the recorded machine, so they throw until a connect has
 * run. Disconnecting removes the entry and sends the same start message with false.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Maw.Common.Domain.Models.RemoteDesktopModels;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Constants.Web;
using Maw.Domain.Core.Exceptions;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Services.Interfaces;
using Maw.Services.Interfaces.Dtos;

namespace Maw.Services
{
    /// <summary>
    /// Remote control of a desktop: the caller connects to one screen of a machine, and the cursor, click and key
    /// commands that follow go to that machine. Its frames come back through the hub's RemoteControlStreaming.
    /// </summary>
    public class RemoteControlService : IRemoteControlService
    {
        /// <summary>The machine each user controls.</summary>
        private static readonly ConcurrentDictionary<string, string> ControlledMachines = new ConcurrentDictionary<string, string>();

        private readonly ICurrentUserDataService _currentUser;
        private readonly IMachineRepository _machines;
        private readonly IRealTimeSender _sender;

        public RemoteControlService(ICurrentUserDataService currentUser, IMachineRepository machines, IRealTimeSender sender)
        {
            _currentUser = currentUser;
            _machines = machines;
            _sender = sender;
        }

        /// <summary>
        /// The access check runs before the map is written, so a refused caller keeps any machine
        /// recorded earlier.
        /// </summary>
        public async Task ConnectToDesktopForStreaming(ConnectToRemoteDesktopInput input)
        {
            if (!await _machines.CheckUserMachineAccessAsync(_currentUser.UserId.Value, input.PhysicalAddress))
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToAccessMachine);
            ControlledMachines[_currentUser.UserId.Value] = input.PhysicalAddress;
            await _sender.SendToGroupsAsync(new[] { input.PhysicalAddress }, SignalRApiConstants.ConnectToDesktopForRemoteControl,
                input.MonitorHandler, input.ShowAreaHeight, input.ShowAreaWidth, true);
        }

        /// <summary>
        /// Removes the entry even when there is none, and does no access check. It sends false on
        /// the same message a connect sends with true, with the screen and area sizes taken from
        /// the input.
        /// </summary>
        public Task DisconnectFromRemoteDesktop(ConnectToRemoteDesktopInput input)
        {
            ControlledMachines.TryRemove(_currentUser.UserId.Value, out _);
            return _sender.SendToGroupsAsync(new[] { input.PhysicalAddress }, SignalRApiConstants.ConnectToDesktopForRemoteControl,
                input.MonitorHandler, input.ShowAreaHeight, input.ShowAreaWidth, false);
        }

        public Task SetCursorPosition(CursorPoint cursorPoint, string monitorHandler) =>
            SendToControlledAsync(SignalRApiConstants.GetCursorPosition, cursorPoint.X, cursorPoint.Y, cursorPoint.IsHold, monitorHandler);

        public Task ClickEventForRemoteDesktop(ClickPoint clickPoint) =>
            SendToControlledAsync(SignalRApiConstants.SetClickEvent, clickPoint.ClickType, clickPoint.X, clickPoint.Y);

        public Task KeyPressForRemoteDesktop(int keyCode, ShortcutKey shortcutKey) => SendToControlledAsync("SetKeyCode", keyCode, shortcutKey);

        // The agent has no scroll or hold-move event.
        public Task ScrollEventForRemoteDesktop(int scrollAmount) => throw new NotSupportedException("The desktop agent has no scroll event.");

        public Task ScrollEventForRemoteDesktopHorizontal(int scrollAmount) => throw new NotSupportedException("The desktop agent has no scroll event.");

        public Task MouseClickHoldMovement(MouseClickHoldMovementInput input) => throw new NotSupportedException("The desktop agent has no hold-move event.");

        /// <summary>
        /// Takes the target from the caller's entry in ControlledMachines, not from the arguments,
        /// so every command goes to the machine this user connected to last.
        /// </summary>
        private Task SendToControlledAsync(string method, params object[] args)
        {
            if (!ControlledMachines.TryGetValue(_currentUser.UserId.Value, out var machine))
                throw new InvalidOperationException("No remote desktop is connected.");
            return _sender.SendToGroupsAsync(new[] { machine }, method, args);
        }
    }
}
