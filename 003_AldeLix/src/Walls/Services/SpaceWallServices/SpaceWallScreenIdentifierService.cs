/*
 * Shows an identification window, built from a client IP and a screen index, centred on each
 * connected screen that the registry service's screen details match by device name. Each window
 * runs on its own thread, where ShowDialog keeps a message loop until it is closed. The static
 * list of shown windows is shared between those threads and TurnOffIdentifyScreens under
 * _lockIdentifyOff. TurnOnIdentifyScreens takes _lockIdentifyOn first and then the off lock
 * through TurnOffIdentifyScreens. Each thread lists its window only if the list it was started
 * with is still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AldeLix.Walls.Forms;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Managers;
using AldeLix.Walls.Models;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class SpaceWallScreenIdentifierService : IScreenIdentifierService
    {
        private static readonly object _lockIdentifyOn = new object();
        private static readonly object _lockIdentifyOff = new object();

        /// <summary>
        /// Null while identification is off. Each time identification is turned on this is replaced
        /// by a new list, which lets window threads spot a stale start by comparing references.
        /// </summary>
        private static List<WallSplashNameId> _wallSplashes;

        public void TurnOnIdentifyScreens()
        {
            lock (_lockIdentifyOn)
            {
                // Closes any windows still shown from an earlier call and clears the list before a
                // new one is made.
                TurnOffIdentifyScreens();

                var registryService = WallsSettingsManager.GetRegistryService() as ISpaceWallRegistryService;
                // Null when the configured registry service does not implement
                // ISpaceWallRegistryService, so nothing is shown.
                if (registryService == null)
                {
                    throw new Exception("No drivers intalled");
                }

                List<IdentityScreenModel> screenIpDeviceNamePairs = (registryService?.GetScreensDetails());

                _wallSplashes = new List<WallSplashNameId>();
                var wallSplashes = _wallSplashes;

                foreach (Screen screen in Screen.AllScreens)
                {
                    // A screen with no matching DisplayName, or a null details list, gets no
                    // window.
                    var currentScreen = screenIpDeviceNamePairs?.FirstOrDefault(item => item.DisplayName == screen.DeviceName);

                    if (currentScreen != null)
                    {
                        // Threads are started and not joined, so this method returns before the
                        // windows appear.
                        new Thread(() =>
                        {
                            using (var identityWindow = new WallSplashNameId(currentScreen.ClientIp,
                                currentScreen.Index.ToString(), screen.Bounds))
                            {
                                SetFormLocation(screen, identityWindow);
                                identityWindow.WindowState = FormWindowState.Normal;
                                identityWindow.BringToFront();
                                identityWindow.TopLevel = true;
                                identityWindow.Focus();
                                // The handle is made before the window is listed, so
                                // TurnOffIdentifyScreens can always post Close to it. The list is
                                // shared with TurnOffIdentifyScreens, so it is changed under its lock.
                                var handle = identityWindow.Handle;
                                lock (_lockIdentifyOff)
                                {
                                    // Identification was turned off, or on again, before the
                                    // window was listed: it is not shown.
                                    if (_wallSplashes != wallSplashes)
                                    {
                                        return;
                                    }

                                    _wallSplashes.Add(identityWindow);
                                }
                                // Blocks this thread until the window is closed; the using block
                                // then disposes it.
                                identityWindow.ShowDialog();
                            }
                        }).Start();
                    }
                }
            }

        }

        public void TurnOffIdentifyScreens()
        {
            lock (_lockIdentifyOff)
            {
                if (_wallSplashes != null)
                {
                    foreach (WallSplashNameId wallSplashNameId in _wallSplashes)
                    {
                        var asyncResult = wallSplashNameId.BeginInvoke(new Action(wallSplashNameId.Close));
                        // EndInvoke waits until the window's own thread has run Close, so labels
                        // are gone before the list is dropped. A listed window already has its
                        // handle.
                        wallSplashNameId.EndInvoke(asyncResult);
                    }

                    // Any window thread still waiting to list its window now sees a different list
                    // and returns.
                    _wallSplashes = null;
                }
            }
        }

        private static void SetFormLocation(Screen screen, Form identityWindow)
        {
            // Centres the window: on a screen at X 1920 and 1920 wide, a 400-wide window gets Left
            // 1920 + 960 - 200 = 2680.
            identityWindow.Left = screen.Bounds.X + (int)Math.Round(0.5 * screen.Bounds.Width) - (int)Math.Round(0.5 * identityWindow.Width);
            identityWindow.Top = screen.Bounds.Y + (int)Math.Round(0.5 * screen.Bounds.Height) - (int)Math.Round(0.5 * identityWindow.Height);
        }
    }
}
