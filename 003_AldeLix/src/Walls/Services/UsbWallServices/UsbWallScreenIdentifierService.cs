/*
 * Shows an identification window, named and numbered from ScreenManager's screen info, at the
 * stored bounds of each non-primary screen whose splash is not already open. Each window has its
 * own thread and ShowDialog loop. A static list guarded by _lockIdentifyOff is shared between
 * those threads and TurnOffIdentifyScreens. Each thread also removes its window from that list
 * once the dialog ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.Walls.Forms;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Managers;

namespace AldeLix.Walls.Services.UsbWallServices
{
    public class UsbWallScreenIdentifierService : IScreenIdentifierService
    {
        private static readonly object _lockIdentifyOn = new object();
        private static readonly object _lockIdentifyOff = new object();

        private static List<WallSplashNameId> _wallSplashes;

        public void TurnOnIdentifyScreens()
        {
            lock (_lockIdentifyOn)
            {
                TurnOffIdentifyScreens();

                // No null check follows, so a registry service that is not an
                // IUSBWallRegistryService makes the next line throw.
                var registryService = WallsSettingsManager.GetRegistryService() as IUSBWallRegistryService;
                registryService.GetPresetFromRegistry();

                _wallSplashes = new List<WallSplashNameId>();
                var wallSplashes = _wallSplashes;

                foreach (ScreenInfo screenInfo in ScreenManager.ScreenInfoList)
                {
                    List<Screen> screens = Screen.AllScreens.ToList();
                    if (!screenInfo.SplashIsOpen && !screenInfo.IsPrimaryScreen)
                    {
                        Screen screen = screens.FirstOrDefault(s => s.DeviceName == screenInfo.WindowsName);

                        new Thread(() =>
                        {
                            // The position comes from screenInfo.ScreenBounds passed to the form,
                            // not from a centring step.
                            using (var identityWindow = new WallSplashNameId(screenInfo.Name, screenInfo.IndexByUID.ToString(),
                                screenInfo.ScreenBounds))
                            {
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
                                identityWindow.ShowDialog();
                                // A closed window, also one the user closed, is disposed next, so
                                // it leaves the list first.
                                lock (_lockIdentifyOff)
                                {
                                    // The list may be null after turn-off, or it may be a newer
                                    // list that never held this window; List.Remove then just
                                    // returns false. Removing under the same lock keeps the
                                    // foreach in TurnOffIdentifyScreens from seeing the list
                                    // change.
                                    _wallSplashes?.Remove(identityWindow);
                                }
                            }
                        }).Start();
                    }
                }
                ;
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
                        // BeginInvoke only posts Close to each window's thread and returns, so
                        // windows may still be open when this method ends.
                        wallSplashNameId?.BeginInvoke(new Action(wallSplashNameId.Close));
                    }

                    // Window threads that have not yet listed their window see the list changed
                    // and return without showing it.
                    _wallSplashes = null;
                }
            }
        }
    }
}
