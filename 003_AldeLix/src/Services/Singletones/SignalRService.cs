using AldeLix.CommandPackageEntities;
using AldeLix.Db;
using AldeLix.DraroLio;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using AldeLix.DraroLio.Util.Exceptions;
using AldeLix.Services.ClientControl;
using AldeLix.Services.RemoteControl;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Managers;

using Maw.Domain.Core.Constants.Desktop;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;

using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using log4net;
using AldeLix.DraroLio.Info_classes;
using AldeLix.Services.Auth;
using AldeLix.DraroLio.SystemManagement;


using Maw.Common.Domain.Enums;
using Maw.Common.Domain.Models.MonitorModels;
using Maw.Domain.Core.ViewModels.AdbViewModels;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using AldeLix.DraroLio.ScreenManager;
using Maw.Common.Domain.Models.WallsModels;
using AldeLix.Services.Adb;

namespace AldeLix.Services.Singletones
{
    public class SignalRService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private static SignalRService instance;
        private static readonly object padlock = new object();
        private HubConnection hubConnection;
        private IHubProxy proxy;
        private object _splashLock = new object();
        /// <summary>
        /// This is a lazily created singleton. The lock makes sure that concurrent first calls
        /// still produce only one instance.
        /// </summary>
        public static SignalRService Connection
        {
            get
            {
                lock (padlock)
                {
                    return instance ?? (instance = new SignalRService());
                }
            }
        }


        public event EventHandler ExitClicked;
        public event SignalRCommandEventHandler OnCommandStarted;
        public event SignalRConnectionFalls OnConnectionFalls;

        public bool ConnectionExists => hubConnection != null;

        /// <summary>
        /// Builds the hub connection from the settings, then starts it and blocks until the attempt
        /// ends. Returns true only when the start did not fault.
        /// </summary>
        public bool Init()
        {
            // OnCommandStarted is invoked without a null check here and elsewhere, so a handler
            // must be attached before Init or any command runs, or a NullReferenceException
            // follows.
            OnCommandStarted.Invoke(new SignalRCommandEventArgs { Title = DesktopConstants.LookingForGateway, Message = DesktopConstants.PleaseWait, Delay = 300 });

            var uri = new UriBuilder
            {
                Scheme = SettingsService.SettingsService.Instance.Config.UseHttpsConnection ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Host = SettingsService.SettingsService.Instance.Config.GatewayIp,
                Port = SettingsService.SettingsService.Instance.Config.GatewayPort,
                Path = SettingsService.SettingsService.Instance.Config.SignalRPath
            };
            // The token travels as the access_token query parameter, because the connection is
            // built from a URL plus query-string data.
            string token = new TokenManager().Token;
            var queryStringData = new Dictionary<string, string>
            {
                { "access_token", token }
            };

            hubConnection = new HubConnection(uri.ToString(), queryStringData);
            proxy = hubConnection.CreateHubProxy(SettingsService.SettingsService.Instance.Config.HubName);

            // The remote control service shares this proxy, so each call to Init replaces the
            // proxy it uses.
            RemoteControlService.Proxy = proxy;

            bool result = false;

            // Start() is asynchronous; Wait() blocks until the connect attempt completes, so the
            // result is set before it is returned. An exception thrown in the continuation reaches
            // the caller wrapped in an AggregateException from Wait().
            hubConnection.Start().ContinueWith(task =>
            {
                result = !task.IsFaulted;

                if (task.IsFaulted)
                {
                    Exception ex = task.Exception;
                    // Faults arrive as nested AggregateExceptions, so the chain is unwrapped to
                    // the innermost cause before it is checked for an unauthorized response.
                    while (ex is AggregateException && ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }
                    // An authorization failure is turned into UnauthorizedResponseException so
                    // callers can tell a rejected token apart from an unreachable gateway. Any
                    // other fault only makes Init return false.
                    if (ex is UnauthorizedAccessException || ex is HttpClientException && (ex as HttpClientException).Response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logger.Error($"Unauthorized access exception while building SignalR connection");
                        throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessExceptionWhileBuildingSignalRConnection, ex);
                    }
                }
            }).Wait();

            return result;
        }

        /// <summary>
        /// Must run after a successful Init, because it uses the hubConnection and proxy that Init
        /// creates. Each call adds another Closed handler and another set of proxy.On
        /// subscriptions, so calling it twice on one connection makes every event run twice.
        /// </summary>
        public void RegisterMachine()
        {
            // Reports a dropped connection to the subscriber, which can then reconnect or restart.
            hubConnection.Closed += () =>
            {
                OnConnectionFalls?.Invoke();
            };

            var title = SettingsService.SettingsService.Instance.Config.LocationName;
            var clientVersion = ClientService.GetClientVersion();

            // The machine record sent to the gateway lists every known screen as a Monitor, all
            // keyed by this machine's physical address.
            var machine = new Maw.Domain.Core.Entities.Machine
            {
                PhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                Version = "v " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                Title = title ?? "Untitled",
                Monitors = DraroLio.ScreenManager.ScreenManager.ScreenInfoList.Select(screen =>
                new Maw.Domain.Core.Entities.Monitor
                {
                    MachinePhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                    MonitorHandler = screen.ScreenID,
                    MonitorTitle = screen.Name,
                    DesktopVersion = clientVersion,
                    IsPrimary = screen.IsPrimaryScreen,
                    StartOptions = screen.StartOptions,
                    IdAssignedPlaylist = screen.AssignedPlaylist?.Id,
                    ScreenUniqueId = screen.ScreenUniqueID,
                    DuplicatedDeviceId = screen.DuplicatedScreenDeviceId
                }).ToList(),

            };

            // Registration is awaited synchronously before the handlers are subscribed. A fault is
            // logged by the continuation and is not rethrown, so registration failures do not stop
            // the setup.
            proxy.Invoke(SignalRApiConstants.RegisterToDesktopMachineGroup, new object[] { machine }).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    _logger.Error($"Machine registration failed: {task.Exception}");
                }
            }).Wait();

            proxy.On<string>(SignalRApiConstants.ReadServerMessage, (ack) =>
            {
                OnCommandStarted.Invoke(new SignalRCommandEventArgs
                {
                    Title = DesktopConstants.GatewayMessage,
                    Message = ack,
                    Delay = 5
                });
            });
            // Command packages go through StartCommand, which drops them when their target screen
            // is not on this machine.
            proxy.On<ChangeScreenCommandPackage>(SignalRApiConstants.ChangeScreen, (c) => StartCommand(c));
            proxy.On<UpdatePlaylistCommandPackage>(SignalRApiConstants.PlaylistChanged, (c) => StartCommand(c));
            proxy.On<PlayerActionsCommandPackage>(SignalRApiConstants.HandlePlaylist, (c) => StartCommand(c));
            proxy.On<string>(SignalRApiConstants.StopContent, DraroLio.ScreenManager.ScreenManager.StopContentOnScreen);
            proxy.On<string[]>(SignalRApiConstants.CleanMonitors, CleanAllScreens);
            proxy.On<string>(SignalRApiConstants.CleanMonitor, DraroLio.ScreenManager.ScreenManager.StopAllAppsOnScreen);

            proxy.On<string>(SignalRApiConstants.FetchLocalData, SendLocalDataAsync);

            proxy.On<string[]>(SignalRApiConstants.EnableIdentifyScreens, EnableIdentifyScreens);
            proxy.On(SignalRApiConstants.DisableIdentifyScreens, DisableIdentifyScreens);

            proxy.On<ScheduleActionsCommandPackage>(SignalRApiConstants.ScheduleUpdated, (c) => StartCommand(c));

            proxy.On<string>(SignalRApiConstants.ReloginDesktop, (c) =>
            {
                OnCommandStarted.Invoke(new SignalRCommandEventArgs
                {
                    Title = DesktopConstants.Unauthorized,
                    Message = c,
                    Delay = 300
                });
                SetupService.ReLogin(true);
            });

            proxy.On(SignalRApiConstants.CheckTokenAfterImportNewBackup, () =>
            {
                if (!SetupService.Instance.IsTokenValid())
                {
                    SetupService.ReLogin(true);
                }
            });

            proxy.On(SignalRApiConstants.ShutDown, () => ClientService.ShutDown());
            proxy.On(SignalRApiConstants.Restart, () => ClientService.Restart());
            proxy.On<Maw.Domain.Core.Entities.MachineSchedule>(SignalRApiConstants.SetMachineSchedule, machineSchedule => { ClientService.SetMachineSchedule(machineSchedule); });
            proxy.On(SignalRApiConstants.GetScheduleData, async (dynamic c) =>
            {
                string machineSchedule = ClientService.GetSchedule();
                var javaScriptSerializer = new JavaScriptSerializer();
                // GetSchedule returns a JSON-encoded string, and deserializing it as a string
                // unwraps it into the raw JSON body that is posted.
                string result = javaScriptSerializer.Deserialize<string>(machineSchedule);
                var httpContent = new StringContent(result, Encoding.UTF8, "application/json");
                await ServerInteractionProvider.SendScheduleDataAsync(httpContent, c);
            });

            proxy.On<string, ClientInstallerSources, string>(SignalRApiConstants.UpdateClient, async (serverVersion, sourceType, source) =>
            {
                await SystemManager.UpdateClientAsync(serverVersion, sourceType, source);
            });

            proxy.On<string>(SignalRApiConstants.RenameLocation, async (locationName) =>
            {
                await SystemManager.RenameLocationAsync(locationName);
            });

            proxy.On(SignalRApiConstants.RelaunchAldeLix,
                () =>
                {
                    SystemManager.RelaunchAldeLix();
                }
                );

            proxy.On<string>(SignalRApiConstants.GetMachineData, async (c) =>
            {
                var machineData = ClientService.GetData();

                var javaScriptSerializer = new JavaScriptSerializer();
                // The machine data arrives as a JSON-encoded string and is unwrapped the same way
                // as the schedule data.
                string result = javaScriptSerializer.Deserialize<string>(machineData);
                try
                {
                    var httpContent = new StringContent(result, Encoding.UTF8, "application/json");
                    await ServerInteractionProvider.SendMachineDataAsync(httpContent, c);
                }
                catch (ArgumentNullException)
                {
                    await ServerInteractionProvider.ReportErrorAsync(DesktopConstants.RenmeMexServiceIsNotRunningMessage);
                    OnCommandStarted.Invoke(new SignalRCommandEventArgs
                    {
                        Title = DesktopConstants.ErrorMessage,
                        Message = DesktopConstants.RenmeMexServiceIsNotRunningMessage,
                        ToolTipIcon = ToolTipIcon.Error,
                        Delay = 300
                    });
                    _logger.Error($"{DesktopConstants.ErrorMessage} {DesktopConstants.RenmeMexServiceIsNotRunningMessage}{PhysicalAddressHelper.GetLocalPhysicalAddress()}");
                }
            });

            proxy.On<UpdateMonitorImageResolution, bool>(SignalRApiConstants.ChangeScreenImageResolution, (changedMonitors, shouldUpdateDb) =>
            {

                DraroLio.ScreenManager.ScreenManager.ChangeScreenImageResolution(changedMonitors, shouldUpdateDb);

            });

            proxy.On<IEnumerable<string>>(SignalRApiConstants.ResetScreensImageResolution, (monitorIds) =>
            {
                DraroLio.ScreenManager.ScreenManager.ResetScreensImageResolution(monitorIds);

            });
            OnCommandStarted.Invoke(new SignalRCommandEventArgs { Title = DesktopConstants.ConnectedToGateway, Message = string.Format("{0}:{1}", SettingsService.SettingsService.Instance.Config.GatewayIp, SettingsService.SettingsService.Instance.Config.GatewayPort) });

            // These extra handler groups are registered on the same proxy, so they share the
            // single-registration rule of this method.
            RegisterRemoteControlSignalR();
            RegisterWallsSignalR();
            RegisterAdbSignalR();
        }

        private void CleanAllScreens(string[] monitorHandlers)
        {
            foreach (var monitorHandler in monitorHandlers)
            {
                DraroLio.ScreenManager.ScreenManager.StopAllAppsOnScreen(monitorHandler);
            }
        }

        /// <summary>
        /// The splash lock keeps enable and disable requests from overlapping while splash windows
        /// are being opened or closed. A splash is shown only on a listed screen that is not the
        /// primary and does not already show one.
        /// </summary>
        private void EnableIdentifyScreens(string[] screens)
        {
            lock (_splashLock)
            {
                foreach(var screen in DraroLio.ScreenManager.ScreenManager.ScreenInfoList)
                {
                    if (!screen.SplashIsOpen && screens.Contains(screen.ScreenID) && !screen.IsPrimaryScreen)
                    {
                        screen.ShowSplashNameId(screen.IndexByUID);
                    }
                }
            }
        }

        /// <summary>
        /// Closes every open identification splash, whatever the listing in the enable request.
        /// </summary>
        private void DisableIdentifyScreens()
        {
            lock (_splashLock)
            {
                foreach (var screen in DraroLio.ScreenManager.ScreenManager.ScreenInfoList)
                {
                    if (screen.SplashIsOpen)
                    {
                        screen.KillSplashNameId();
                    }
                }
            }
        }

        private void RegisterRemoteControlSignalR()
        {
            proxy.On<string, int, int, bool>(SignalRApiConstants.ConnectToDesktopForRemoteControl, (monitorHandler, showAreaHeight, showAreaWidth, isConnect) =>
            {
                RemoteControlService.ConnectToRemoteDesktop(monitorHandler, showAreaHeight, showAreaWidth, isConnect);

            });

            proxy.On<int, int, bool, string>(SignalRApiConstants.GetCursorPosition, (x, y, isHold, monitorHandler) =>
            {
                RemoteControlService.SetCursorPosition(x, y, isHold, monitorHandler);
            });

            proxy.On<Maw.Common.Domain.Models.RemoteDesktopModels.ClickType, int, int>(SignalRApiConstants.SetClickEvent, RemoteControlService.SetClickEvent);
            // This event name is written as a literal, unlike the other names, which come from
            // SignalRApiConstants.
            proxy.On<int, Maw.Common.Domain.Models.RemoteDesktopModels.ShortcutKey>("SetKeyCode", RemoteControlService.SetKeyCode);

        }

        private void RegisterAdbSignalR()
        {
            proxy.On<string, string>(SignalRApiConstants.AdbGetConnectedDevices, async (userId, physicalAddress) =>
            {
                await AdbSignalRInteractionManager.AdbGetConnectedDevices(userId, physicalAddress);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbEnableWirelessAccess, async (userId, device) =>
            {
                await AdbSignalRInteractionManager.AdbEnableWirelessAccess(userId, device);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbConnectDevice, async (userId, ipadress) =>
            {
                await AdbSignalRInteractionManager.AdbConnectDevice(userId, ipadress);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbDisconnectDevice, async (userId, ipadress) =>
            {
                await AdbSignalRInteractionManager.AdbDisconnectDevice(userId, ipadress);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbStartSpacedesk, async (userId, ipadress) =>
            {
                await AdbSignalRInteractionManager.AdbStartSpacedesk(userId, ipadress);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbStopSpacedesk, async (userId, ipadress) =>
            {
                await AdbSignalRInteractionManager.AdbStopSpacedesk(userId, ipadress);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbRestartSpacedesk, async (userId, ipadress) =>
            {
                await AdbSignalRInteractionManager.AdbRestartSpacedesk(userId, ipadress);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbRebootDevice, async (userId, ipadress) =>
            {
                await AdbSignalRInteractionManager.AdbRebootDevice(userId, ipadress);
            });

            proxy.On<string, string, string>(SignalRApiConstants.AdbReconnectDevice, async (userId, ipadress, deviceKey) =>
            {
                await AdbSignalRInteractionManager.AdbReconnectDevice(userId, ipadress, deviceKey);
            });

            proxy.On<string, List<string>, bool>(SignalRApiConstants.AdbUpdateSpacedesk, async (userId, ipaddresses, isDefault) =>
            {
                await AdbSignalRInteractionManager.AdbUpdateSpacedesk(userId, ipaddresses, isDefault);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbGetSpacedeskConfiguration, async (userId, ipadress) =>
            {
                await AdbSignalRInteractionManager.AdbGetSpacedeskConfiguration(userId, ipadress);
            });

            proxy.On<string, string, string>(SignalRApiConstants.AdbUpdateSpacedeskConfiguration, async (userId, ipadress, configFile) =>
            {
                await AdbSignalRInteractionManager.AdbUpdateSpacedeskConfiguration(userId, ipadress, configFile);
            });

            proxy.On<string, string, string, string, Guid>(SignalRApiConstants.AdbUpdateDefaultSpacedeskConfiguration, async (userId, ipadress, serverIp, configFile, deviceKey) =>
            {
                await AdbSignalRInteractionManager.AdbUpdateDefaultSpacedeskConfiguration(userId, ipadress, serverIp, configFile, deviceKey);
            });
            proxy.On<string, List<string>, string, string, List<Guid>>(SignalRApiConstants.AdbUpdateMultipleSpacedeskConfiguration, async (userId, devicesIp, serverIp, configFile, deviceKeys) =>
            {
                await AdbSignalRInteractionManager.AdbUpdateMultipleSpacedeskConfiguration(userId, devicesIp, serverIp, configFile, deviceKeys);
            });

            proxy.On<string, string, string, List<UpdateConfigurationDeviceViewModel>>(SignalRApiConstants.AdbUpdateSpacedeskConfigurationForAllDevices, async (userId, serverIp, configFile, devices) =>
            {
                await AdbSignalRInteractionManager.AdbUpdateSpacedeskConfigurationForAllDevices(userId, serverIp, configFile, devices);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbGetSpacedeskStatus, async (userId, ipadress) =>
            {
                await AdbSignalRInteractionManager.AdbGetSpacedeskStatus(userId, ipadress);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbGetLocalIpAddress, async (userId, physicalAddress) =>
            {
                await AdbSignalRInteractionManager.AdbGetLocalIpAddress(userId, physicalAddress);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbGetClientInfo, async (userId, machineTitle) =>
            {
                await AdbSignalRInteractionManager.AdbGetClientInfo(userId, machineTitle);
            });

            proxy.On<string, string>(SignalRApiConstants.AdbCheckDeviceAvailable, async (userId, ipadress) =>
            {
                await AdbSignalRInteractionManager.AdbCheckDeviceAvailable(userId, ipadress);
            });

            proxy.On<string, List<string>>(SignalRApiConstants.AdbRemoveDeviceKeysDuplicates, async (userId, deviceKeys) =>
            {
                await AdbSignalRInteractionManager.AdbRemoveDeviceKeysDuplicates(userId, deviceKeys);
            });
        }

        private void RegisterWallsSignalR()
        {
            proxy.On<string>(SignalRApiConstants.RecognizeWallsApplication, async (userId) =>
            {
                await WallsSignalRInteractionManager.RecognizeWallsApplicationAsync(userId);
            });

            proxy.On(SignalRApiConstants.StartPresetPackageCreation, async (userId) =>
            {
                await WallsSignalRInteractionManager.StartPresetPackageCreationAsync(userId);
            });

            proxy.On(SignalRApiConstants.RefreshPreset, async (userId) =>
            {
                await WallsSignalRInteractionManager.RefreshPresetAsync(userId);
            });

            proxy.On<string, string, int>(SignalRApiConstants.ApplyPresetOnMachine, async (presetJson, userId, callCount) =>
            {
                await WallsSignalRInteractionManager.ApplyPresetAsync(presetJson, userId, callCount);
            });

            proxy.On<MonitorAdjustment>(SignalRApiConstants.ApplyMonitorAdjustment, async (monitorAdjustment) =>
            {
                await WallsSignalRInteractionManager.ApplyMonitorAdjustmentAsync(monitorAdjustment);
            });

            proxy.On<Wall>(SignalRApiConstants.CalibrateWall, async (wall) =>
            {
                await WallsSignalRInteractionManager.CalibrateWallAsync(wall);
            });

            proxy.On(SignalRApiConstants.TurnOnScreensIdentification, async () =>
            {
                await WallsSignalRInteractionManager.TurnOnScreenIdentificationAsync();
            });

            proxy.On(SignalRApiConstants.TurnOffScreensIdentification, async () =>
            {
                await WallsSignalRInteractionManager.TurnOffScreenIdentificationAsync();
            });

            proxy.On<string>(SignalRApiConstants.RestartWithAdminRights, async (userId) =>
            {
                await WallsSignalRInteractionManager.RestartDesktopClientWithAdminRightsAsync(userId);
            });

            proxy.On<string>(SignalRApiConstants.CheckIfClientIsRunningAsAdmin, async (userId) =>
            {
                await WallsSignalRInteractionManager.CheckIfClientIsRunningAsAdminAsync(userId);
            });

            proxy.On<string>(SignalRApiConstants.CheckIfClientIsAbleForUsage, async (userId) =>
            {
                await WallsSignalRInteractionManager.CheckIfClientIsAbleForUsageAsync(userId);
            });

            proxy.On(SignalRApiConstants.StopAllContent, async () =>
            {
                await WallsSignalRInteractionManager.StopAllContentAsync();
            });

            proxy.On<string>(SignalRApiConstants.Reset, async (userId) =>
            {
                await WallsSignalRInteractionManager.ResetAsync(userId);
            });

            proxy.On<string, string>(SignalRApiConstants.GenerateOSBaseLicenseFile, WallsSignalRInteractionManager.GenerateOSBaseLicenseValues);
            proxy.On<string, string>(SignalRApiConstants.ActivateLicenseFile, WallsSignalRInteractionManager.ActivateOSBaseLicense);
        }

        /// <summary>
        /// Pipeline for a command package: skip it when the package is not for this machine, show a
        /// notice, run the action, report a failure, then sync with the server. The sync runs even
        /// when the action fails.
        /// </summary>
        private bool StartCommand(ICommandPackage cmd)
        {
            if (!CheckIfCommandShouldBeExecutedOnCurrentClient(cmd))
            {
                return false;
            }

            OnCommandStarted.Invoke(new SignalRCommandEventArgs
            {
                Title = cmd.NotifyIconTitle,
                Message = cmd.NotifyIconText,
                Delay = 5
            });
            var result = cmd.Action();

            if (!result)
            {
                OnCommandStarted.Invoke(new SignalRCommandEventArgs
                {
                    Title = cmd.NotifyIconTitle,
                    Message = DesktopConstants.OperationFailed,
                    Delay = 3,
                    ToolTipIcon = ToolTipIcon.Error
                });
                _logger.Error($"Error starting command package");
            }

            SynchService.SynchWithServer();

            return result;
        }

        /// <summary>
        /// Only AbstractCommandPackage carries a ScreenId. Other package types always pass, while
        /// screen-bound ones pass only when that screen ID exists in the local screen list.
        /// </summary>
        private bool CheckIfCommandShouldBeExecutedOnCurrentClient(ICommandPackage command)
        {
            bool result = true;
            var abstractCommand = command as AbstractCommandPackage;
            if (abstractCommand != null)
            {
                bool monitorExists = DraroLio.ScreenManager.ScreenManager.ScreenInfoList.Exists(screen => screen.ScreenID == abstractCommand.ScreenId);
                if (!monitorExists)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// This method is async void because proxy.On needs a void-returning handler. Any exception
        /// in it is not observed by the caller. Launchers are sorted by title before they are sent.
        /// </summary>
        private async void SendLocalDataAsync(string ctxId)
        {
            var localLaunchers = LocalDataFetcher.FindLaunchers().OrderBy(x => x.LauncherTitle).ToList();

            await ServerInteractionProvider.SendLocalDataAsync(new Maw.Domain.Core.RealtimeInteraction.LocalDataModels.LocalData
            {
                PhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                LastUpdated = DateTime.Now,
                LocalLaunchers = localLaunchers,
            }, ctxId);
        }

        /// <summary>
        /// Stop and Dispose are wrapped together so that a failure during shutdown is logged and
        /// not thrown. The hubConnection field is not cleared, so ConnectionExists stays true
        /// afterwards.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                hubConnection.Stop();
                hubConnection.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while disconnectiong with SignalR hub:{ex}");
            }
        }

        /// <summary>
        /// Walks the directory entry at the network path through two levels of children and keeps
        /// only entries whose schema class matches. It returns their names in sorted order.
        /// </summary>
        private static List<string> NetworkComputers()
        {
            List<string> availableComputers = new DirectoryEntry(DesktopConstants.NetworkComputerPath).Children.Cast<DirectoryEntry>().SelectMany(Computers =>
            {
                return Computers.Children.Cast<DirectoryEntry>();

            }, (Computers, Computer) => new { Computers, Computer })
            .Where(a => a.Computer.SchemaClassName == DesktopConstants.SchemaClassName)
            .OrderBy(a => a.Computer.Name).Select(a => a.Computer.Name).ToList();
            return availableComputers;

        }

        /// <summary>
        /// The payload for tray notifications. Delay defaults to 1 and the icon defaults to Info
        /// when they are not set.
        /// </summary>
        public class SignalRCommandEventArgs
        {
            public string Title { get; set; }
            public string Message { get; set; }
            public int Delay { get; set; } = 1;
            public ToolTipIcon ToolTipIcon { get; set; } = ToolTipIcon.Info;
        }
        public delegate void SignalRCommandEventHandler(SignalRCommandEventArgs arg);

        /// <summary>
        /// Both flags default to false, so the Closed handler raises a plain connection-lost signal
        /// with no forced restart or re-login.
        /// </summary>
        public delegate void SignalRConnectionFalls(bool isForceRestart = false, bool reLogin = false);

    }
}
