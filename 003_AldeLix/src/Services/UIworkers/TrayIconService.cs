using System;
using System.Linq;
using System.Windows.Forms;
using Maw.Domain.Core.Constants.Desktop;
using AldeLix.Forms;
using AldeLix.Helpers;
using AldeLix.Properties;
using AldeLix.DraroLio.Util;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones;

namespace AldeLix.Services.UIworkers
{
    /// <summary>
    /// Process-wide tray icon holding the version tooltip, the context menu and balloon
    /// notifications.
    /// </summary>
    internal class TrayIconService : IDisposable
    {
        private static TrayIconService instance;
        private bool isSettingLoaded;
        private readonly NotifyIcon notifyIcon;
        private static readonly object padlock = new object();
        readonly ContextMenus contextMenu = new ContextMenus();
        private DateTime showUntil = DateTime.MinValue;
        // A window on the icon's thread, where notices are shown. Mono's WinForms makes a balloon a window of the thread
        // that shows it: on a worker no loop serves it, and the worker keeps a WinForms context whose awaits then wait
        // for the thread of the process's first window.
        private readonly Control iconThread = WindowOfThisThread();
               
        private TrayIconService()
        {
            notifyIcon = new NotifyIcon();
            // The menu's events are forwarded to this service's own events, so subscribers only
            // need this class.
            contextMenu.LogOutClicked += (s, e) => LogOutClicked(s, e);
            contextMenu.ExitClicked += (s, e) => ExitClicked(s, e);
            notifyIcon.MouseClick += ni_MouseClick;
            notifyIcon.Icon = Resources.favicon;
            notifyIcon.Text = string.Format(DesktopConstants.DesktopClientNameWithVersion, ClientService.GetClientVersion());
            notifyIcon.Visible = true;
            notifyIcon.BalloonTipShown += ni_BalloonTipShown;
            notifyIcon.BalloonTipClosed += ni_BalloonTipClosed;
            notifyIcon.ContextMenuStrip = contextMenu.Create();
        }
        
        public static TrayIconService Instance
        {
            get
            {
                lock(padlock)
                {
                    // Creation happens under the lock, so concurrent first calls still produce a
                    // single icon.
                    return instance ?? (instance = new TrayIconService());
                }
            }
        }

        public void Dispose()
        {
            notifyIcon.Dispose();
        }

        public event EventHandler LogOutClicked;
        public event EventHandler ExitClicked;

        /// <summary>
        /// Unlike Instance, this does not take the lock. It should be called before other threads
        /// use the service.
        /// </summary>
        public static void Init()
        {
            if (instance == null)
            {
                instance = new TrayIconService();
            }
        }

        private void ni_BalloonTipShown(object sender, EventArgs e)
        {
            
        }

        private void ni_BalloonTipClosed(object sender, EventArgs e)
        {
            // Windows may close a balloon before the requested time. It is shown again while the
            // requested window is still open, and HideNotification stops the repeat by clearing
            // the deadline.
            if (showUntil > DateTime.Now)
            {
                notifyIcon.ShowBalloonTip(60000);
            }
        }

        public void ShowNotification(string title, string text, int seconds = 1, 
            ToolTipIcon icon = ToolTipIcon.Info)
        {
            if (iconThread.InvokeRequired)
            {
                iconThread.BeginInvoke(new Action(() => ShowNotification(title, text, seconds, icon)));
                return;
            }
            // Mono closes the shown balloon first and raises BalloonTipClosed at once: with the old deadline still
            // running, the handler would show it again, which closes it again, until the stack overflows.
            showUntil = DateTime.MinValue;
            // Mono's balloon window also throws on a null title or text, which a caller (a command package) may pass.
            title = title ?? string.Empty;
            text = text ?? string.Empty;
            notifyIcon.BalloonTipTitle = title;
            notifyIcon.BalloonTipText = text;
            notifyIcon.BalloonTipIcon = icon;
            notifyIcon.ShowBalloonTip(seconds * 1000);
            // The deadline is set after showing, and ShowBalloonTip takes milliseconds. For
            // example, seconds = 5 gives a 5000 ms tip and a deadline five seconds from now.
            showUntil = DateTime.Now.AddSeconds(seconds);
        }

        private static Control WindowOfThisThread()
        {
            var window = new Control();
            window.CreateControl();
            var handle = window.Handle;
            return window;
        }

        public void HideNotification()
        {
            showUntil = DateTime.MinValue;
        }

        private void ni_MouseClick(object sender, MouseEventArgs e)
        {
            // Only a left click while the server is unavailable opens the reconnect dialog. It
            // closes every other form first.
            if (e.Button == MouseButtons.Left && !SetupService.IsServerAvailable)
            {
                // Hide is called before Close so the window disappears from view right away,
                // before closing finishes. A closed form leaves OpenForms, so a copy is walked.
                foreach (Form openForm in Application.OpenForms.Cast<Form>().ToList())
                {
                    openForm.Hide();
                    openForm.Close();
                }
                var dialogResult = ReconnectionTimerForm.Show(ReconnectionTimerHelper.TimeLeft);
                // A null result means the dialog gave no decision, so nothing happens. OK reloads
                // the client, No keeps the current state, and anything else ends the process.
                if (!dialogResult.HasValue) return;
                if (dialogResult == DialogResult.OK)
                {
                    ReconnectionTimerHelper.StopTimerAndReloadClient();
                }
                else if (dialogResult == DialogResult.No)
                {
                    return;
                }
                else
                {
                    Environment.Exit(DesktopConstants.ExitCode1);
                }
            }
        }
    }
}
