using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldeLix.DraroLio.Util.Exceptions;
using AldeLix.Forms;
using AldeLix.Helpers;
using AldeLix.Services.Auth;
using AldeLix.Services.UIworkers;
using AldeLix.Walls.Helpers;
using log4net;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Newtonsoft.Json;
using ScreenManagerClass = AldeLix.DraroLio.ScreenManager.ScreenManager;

namespace AldeLix.Services.Singletones
{
    /// <summary>
    /// The agent's start once a token is stored: the tray icon and its menu, the screens and
    /// their content, the SignalR link to the gateway and its re-connection, re-login, and the
    /// timer that sends screen snapshots.
    /// </summary>
    public class SetupService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SetupService));
        private static readonly object padlock = new object();
        private static SetupService instance;

        private readonly object connectLock = new object();
        private Control uiInvoker;
        private System.Threading.Timer snapshotTimer;
        private int snapshotRunning;
        private bool handlersAttached;
        private bool screensLoaded;
        private bool isForcedRestart;

        public static SetupService Instance
        {
            get
            {
                lock (padlock)
                {
                    return instance ?? (instance = new SetupService());
                }
            }
        }

        /// <summary>False while the gateway cannot be reached.</summary>
        public static bool IsServerAvailable { get; private set; }

        /// <summary>Runs on the UI thread, before the message loop starts.</summary>
        public void Init(bool withAdmin)
        {
            isForcedRestart = withAdmin;
            uiInvoker = new Control();
            uiInvoker.CreateControl();
            var handle = uiInvoker.Handle;

            TrayIconService.Init();
            AttachHandlers();
            Start();
        }

        /// <summary>
        /// Loads the screens and their content (once it has worked) and connects to the gateway.
        /// While the screens cannot be loaded for want of the gateway, the reconnect countdown runs.
        /// </summary>
        private void Start()
        {
            if (!screensLoaded)
            {
                try
                {
                    ScreenManagerClass.Init(isForcedRestart);
                    screensLoaded = true;
                }
                catch (Exception ex) when (Unwrap(ex) is UnauthorizedResponseException)
                {
                    _logger.Error("The gateway refused the stored token while the screens were loaded", ex);
                    ReLogin(true);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Error("Loading the screens failed", ex);
                    screensLoaded = ScreenManagerClass.ScreenInfoList != null;
                }
                if (!screensLoaded)
                {
                    IsServerAvailable = false;
                    ReconnectionTimerHelper.StartTimer();
                    return;
                }
            }

            Connect();
        }

        /// <summary>
        /// Shows a tray notice in place of the one shown. The running notice's deadline is cleared
        /// first: closing its balloon would otherwise show it again.
        /// </summary>
        public static void Notify(string title, string text, int seconds = 1, ToolTipIcon icon = ToolTipIcon.Info)
        {
            TrayIconService.Instance.HideNotification();
            TrayIconService.Instance.ShowNotification(title, text, seconds, icon);
        }

        private void AttachHandlers()
        {
            if (handlersAttached) return;
            handlersAttached = true;

            TrayIconService.Instance.LogOutClicked += (s, e) => ReLogin(true);
            TrayIconService.Instance.ExitClicked += (s, e) => Exit();

            SignalRService.Connection.OnCommandStarted += args => Notify(args.Title, args.Message, args.Delay, args.ToolTipIcon);

            SignalRService.Connection.OnConnectionFalls += (isForceRestart, reLogin) =>
            {
                IsServerAvailable = false;
                StopSnapshotTimer();
                if (reLogin)
                {
                    ReLogin(true);
                    return;
                }
                _logger.Info("The link to the gateway dropped; waiting to reconnect");
                ReconnectionTimerHelper.StartTimer();
            };
        }

        /// <summary>Opens the SignalR link and registers this machine; on failure the reconnect countdown starts.</summary>
        public void Connect()
        {
            lock (connectLock)
            {
                try
                {
                    if (SignalRService.Connection.Init())
                    {
                        SignalRService.Connection.RegisterMachine();
                        IsServerAvailable = true;
                        ReconnectionTimerHelper.StopTimer();
                        Notify(DesktopConstants.ConnectedToGateway, SettingsService.SettingsService.Instance.Config.LocationName, 3);
                        ChangeSnapshotInterval(SettingsService.SettingsService.Instance.Config.SnapshotInterval, true);
                        return;
                    }
                    _logger.Info("The gateway's hub did not answer; waiting to reconnect");
                }
                catch (Exception ex) when (Unwrap(ex) is UnauthorizedResponseException)
                {
                    _logger.Error("The gateway refused the token", ex);
                    IsServerAvailable = false;
                    ReLogin(true);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Error("Connecting to the gateway failed", ex);
                }

                IsServerAvailable = false;
                ReconnectionTimerHelper.StartTimer();
            }
        }

        /// <summary>Drops the current link, if any, and starts again on the UI thread.</summary>
        public void Reconnect()
        {
            if (SignalRService.Connection.ConnectionExists)
            {
                SignalRService.Connection.Disconnect();
            }
            RunOnUiThread(Start);
        }

        private static Exception Unwrap(Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }

        /// <summary>True while a token is stored, unexpired, and (when the gateway answers) still accepted by it.</summary>
        public bool IsTokenValid()
        {
            var token = new TokenManager().Token;
            if (token == null) return false;
            try
            {
                using (var client = new HttpClient { BaseAddress = new Uri(BaseGatewayUriBuilder.Build()), Timeout = TimeSpan.FromSeconds(30) })
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var response = client.GetAsync("api/Account/CheckIfAuthenticated").Result;
                    if (!response.IsSuccessStatusCode) return false;
                    return JsonConvert.DeserializeObject<bool>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception ex)
            {
                // An unreachable gateway cannot refuse the token: the local check stands.
                _logger.Warn("The token could not be checked with the gateway", ex);
                return true;
            }
        }

        /// <summary>
        /// Drops the link and asks for a new login on the UI thread; with <paramref name="clearToken"/>
        /// the stored token is deleted first. Closing the login box without logging in ends the agent.
        /// </summary>
        public static void ReLogin(bool clearToken)
        {
            var setup = Instance;
            setup.StopSnapshotTimer();
            IsServerAvailable = false;
            ReconnectionTimerHelper.StopTimer();
            if (clearToken)
            {
                new TokenManager().ClearToken();
            }
            if (SignalRService.Connection.ConnectionExists)
            {
                SignalRService.Connection.Disconnect();
            }

            setup.RunOnUiThread(() =>
            {
                var result = LoginBox.Show();
                if (result == DialogResult.OK || new TokenManager().Token != null)
                {
                    setup.Start();
                }
                else
                {
                    Exit();
                }
            });
        }

        private void RunOnUiThread(Action action)
        {
            if (uiInvoker != null && uiInvoker.IsHandleCreated && uiInvoker.InvokeRequired)
            {
                uiInvoker.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private static void Exit()
        {
            _logger.Info("The agent exits");
            try
            {
                TrayIconService.Instance.Dispose();
                if (SignalRService.Connection.ConnectionExists)
                {
                    SignalRService.Connection.Disconnect();
                }
            }
            finally
            {
                Application.Exit();
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Sends snapshots of every screen each <paramref name="interval"/> seconds from now on;
        /// with <paramref name="sendCachePolicy"/> the gateway is told the new interval too.
        /// </summary>
        public void ChangeSnapshotInterval(int interval, bool sendCachePolicy)
        {
            var period = TimeSpan.FromSeconds(Math.Max(1, interval));
            lock (padlock)
            {
                snapshotTimer?.Dispose();
                snapshotTimer = new System.Threading.Timer(_ => SendSnapshots(), null, TimeSpan.Zero, period);
            }
            if (sendCachePolicy)
            {
                ServerInteractionProvider.SendCachePolicyAsync(interval).ContinueWith(t =>
                {
                    if (t.IsFaulted) _logger.Error("Sending the snapshot interval failed", t.Exception);
                });
            }
        }

        private void StopSnapshotTimer()
        {
            lock (padlock)
            {
                snapshotTimer?.Dispose();
                snapshotTimer = null;
            }
        }

        /// <summary>One round of snapshots; a round still running makes the next tick pass.</summary>
        private void SendSnapshots()
        {
            if (!IsServerAvailable || Interlocked.Exchange(ref snapshotRunning, 1) == 1) return;
            try
            {
                var package = BuildSnapshotPackage();
                if (package.Screens.Any())
                {
                    ServerInteractionProvider.SendNotificationPackageAsync(package).Wait();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Sending the screen snapshots failed", ex);
                if (Unwrap(ex) is UnauthorizedResponseException)
                {
                    StopSnapshotTimer();
                }
            }
            finally
            {
                Interlocked.Exchange(ref snapshotRunning, 0);
            }
        }

        private static ScreenFramesContainer BuildSnapshotPackage()
        {
            var screens = ScreenManagerClass.ScreenInfoList ?? new List<DraroLio.Info_classes.ScreenInfo>();
            return new ScreenFramesContainer
            {
                MachinePhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                MachineName = SettingsService.SettingsService.Instance.Config.LocationName,
                // The list is kept in IndexByUID order, so a screen's place in it is its number.
                Screens = screens.ToList().Select((screen, index) =>
                {
                    var content = screen.ContentManager;
                    var playlist = content?.Playlist;
                    var running = content?.IsContentRunning == true;
                    var app = running ? content.CurrentApp : null;
                    return new ScreenFrameData
                    {
                        Image = Capture(screen.ScreenBounds, screen.ImageResolutionWidth, screen.ImageResolutionHeight),
                        ScreenId = screen.ScreenID,
                        ScreenIndex = index + 1,
                        ToDecreaseSnapshot = screen.ImageResolutionWidth < 220,
                        ScreenContentMode = content?.ContentMode ?? default(Maw.Domain.Core.Enumerations.ScreenContentMode),
                        ScreenContentStatus = running ? "Running" : "Stopped",
                        IsPrimary = screen.IsPrimaryScreen,
                        IsSplashEnabled = screen.SplashIsOpen,
                        PlaylistId = playlist?.Id,
                        PlaylistTitle = playlist?.Title,
                        ApplicationTitle = app?.Title,
                        ApplicationId = app?.ID,
                        AppPercentProgress = running ? content.PercentProgress : 0,
                        AppTimeLeft = running ? content.TimeLeft : (System.TimeSpan?)null
                    };
                }).Where(frame => frame.Image != null).ToList()
            };
        }

        /// <summary>The screen's picture scaled to width x height, as base64 JPEG; null when it cannot be taken.</summary>
        private static string Capture(Rectangle bounds, int width, int height)
        {
            if (bounds.Width <= 0 || bounds.Height <= 0) return null;
            try
            {
                using (var full = new Bitmap(bounds.Width, bounds.Height))
                using (var small = new Bitmap(Math.Max(1, width), Math.Max(1, height)))
                {
                    using (var g = Graphics.FromImage(full))
                    {
                        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    }
                    using (var g = Graphics.FromImage(small))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        g.DrawImage(full, 0, 0, small.Width, small.Height);
                    }
                    using (var stream = new MemoryStream())
                    {
                        small.Save(stream, ImageFormat.Jpeg);
                        return Convert.ToBase64String(stream.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("A screen snapshot could not be taken", ex);
                return null;
            }
        }
    }
}
