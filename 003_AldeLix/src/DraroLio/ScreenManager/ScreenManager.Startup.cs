/*
 * Starts the screen manager: after an optional wait on a fresh boot, it syncs with the server,
 * loads registered screens, stops running content, reloads screen info and backgrounds, hooks
 * display changes, collects processes and applications, then fires the start options. Each stage
 * first advances the splash screen, but only while one exists and is not finished.
 */
using System;
using System.Threading;
using Maw.Infrastructure;
using Maw.Services.Services.Implementation;
using AldeLix.Services.Singletones;
using AldeLix.Services.Singletones.SettingsService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        public static void Init(bool isForcedRestart = false)
        {

            #region "restart pc"
            // Soon after boot (uptime of two minutes or less) the start is delayed; the setting is
            // in seconds, so 30 gives Thread.Sleep(30000).
            if (UpTimeMinutes() <= 2)
            {
                Thread.Sleep(SettingsService.Instance.Config.StartPlayingDelay * 1000);
            }
            #endregion

            #region SynchService With Server
            SynchService.SynchWithServer();
            #endregion

            if (IsSplashFinished != true && Splash != null)
            {
                // Invoke runs the update on the splash's own thread; the guard treats the splash
                // as unfinished unless the flag is exactly true.
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvanceVersion();
                }));
            }
            if (IsSplashFinished != true && Splash != null)
            {
                // Tag is set before Invoke so the delegate reads the current step label.
                Splash.Tag = "Loading From Database ";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvanceStep(Splash.Tag.ToString());
                }));
            }

            FillMyRegisteredScreens();
            if (ScreenInfoList != null)
            {
                // Content with a running scheduler is stopped before the screen info is reloaded
                // below.
                foreach (var screen in ScreenInfoList)
                {
                    if (screen.IsSchedulerRunning())
                    {
                        screen.ContentManager.StopContent();
                    }
                }
            }
            #region Loading From CMS
            if (IsSplashFinished != true && Splash != null)
            {
                Splash.Tag = "Loading Info ";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvanceStep(Splash.Tag.ToString());
                }));
            }

            FillScreensInfoList();
            SendBackgroundToScreens();
            #endregion
            #region Loading database file
            if (IsSplashFinished != true && Splash != null)
            {
                Splash.Tag = "Loading Processes";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvanceStep(Splash.Tag.ToString());
                }));
            }

            // Display changes later call UpdateScreenInfo, keeping screen info current after
            // startup.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(UpdateScreenInfo);
            GetAllRelevantRunningProcesses();
            FillApplications();
            #endregion

            if (IsSplashFinished != true && Splash != null)
            {
                Splash.Tag = "Loading Events ";
                Splash.Invoke(new Action(() =>
                {
                    Splash.AdvanceStep(Splash.Tag.ToString());
                }));
            }
            // The restart flag is passed on unchanged so start options can tell a forced restart
            // from a normal start.
            FireStartOptions(isForcedRestart);
        }
    }
}
