/*
 * Startup runs through this hidden host form. It initialises CEF once, with a disk cache under the
 * machine-wide common application data folder. It then opens the visible BrowserForm with the
 * split entry list and the content file name. Load makes the host invisible and keeps it off the
 * taskbar, while it stays the main form of the message loop. Its exit handlers end that loop,
 * which also closes the browser window. Startup errors are logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using CefSharp;
using CefSharp.WinForms;
using log4net;
using SystemWindowsForms = System.Windows.Forms;

namespace SelraRen
{
    public partial class Control : System.Windows.Forms.Form
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Callback type that takes a content file name; BrowserForm_Old calls it with its file
        /// name when it closes.
        /// </summary>
        public delegate void RemoveFormFromDictionary(string file);

        /// <summary>
        /// Hidden host form passed to Application.Run. It initialises CEF and opens the visible
        /// BrowserForm; entries is the comma-separated entry list. Errors are rethrown, so startup
        /// fails instead of running without a browser.
        /// </summary>
        public Control(string entries, string file)
        {
            try
            {
                InitializeComponent();
                // CEF is set up before BrowserForm is built, so the cache setting is in place
                // before any ChromiumWebBrowser exists.
                InitializeCef();
                
                // Split gives one entry per comma, so an argument without commas yields a single
                // pane. Show is modeless, so the constructor returns and this form stays the one
                // Application.Run waits on.
                new BrowserForm(entries.Split(','), file).Show();
              
                timer1.Enabled = true;
            }
            catch (Exception e)
            {
                _logger.Error($"Error when initializing Control. Exception: {e}");
                throw;
            }
        }

        private void Control_Load(object sender, EventArgs e)
        {
            // Opacity 0 hides the host while it remains the main form; closing it would end the
            // application.
            Opacity = 0;
            ShowInTaskbar = false;
        }

        private void TmrKill_Tick(object sender, EventArgs e)
        {
            // Application.Exit closes every open form and ends the message loop.
            SystemWindowsForms.Application.Exit();
        }

        private void Control_Closing(object sender, CancelEventArgs e)
        {
            SystemWindowsForms.Application.Exit();
        }

        private void Control_FormClosed(object sender, SystemWindowsForms.FormClosedEventArgs e)
        {
            SystemWindowsForms.MessageBox.Show("FormClosed Event");
        }

        /// <summary>
        /// CEF can be initialised only once per process, hence the IsInitialized check. Failures
        /// are logged and rethrown to the constructor, which rethrows them again.
        /// </summary>
        private void InitializeCef()
        {
            try
            {
                // The cache sits next to the ChromeLauncherFiles folder, which holds the content
                // files that the browser forms poll.
                string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies","ChromeLauncherCache");

                CefSharp.BrowserSettings browserSettings = new BrowserSettings(false);
                CefSharp.WinForms.CefSettings cefSettings = new CefSharp.WinForms.CefSettings()
                {
                    CachePath = cachePath
                };
               
                if (!Cef.IsInitialized)
                    Cef.Initialize(cefSettings);

            }
            catch (Exception e)
            {
                _logger.Error($"Error in InitializeCef. Exception: {e}");
                throw;
            }
        }

        [DllImport("USER32.DLL", EntryPoint = "GetShellWindow")]
        static extern IntPtr GetShellWindow();

        delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        [DllImport("USER32.DLL", EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("USER32.DLL", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc enumFunc, int lParam);

        [DllImport("USER32.DLL")]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("USER32.DLL")]
        static extern int GetWindowTextLength(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("USER32.DLL")]
        static extern bool IsWindowVisible(IntPtr hWnd);
    }
}
