using CefSharp;
using CefSharp.WinForms;
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SelraRen;
using System.IO;

namespace SelraRen
{
    public partial class BrowserForm : Form
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string file;
        private readonly string filePath;
        /// <summary>
        /// Starting at construction time means only writes made after the form opens trigger a
        /// reload; a content file already on disk is not applied.
        /// </summary>
        private DateTime prevLastFileWrite = DateTime.UtcNow;
        private Screen currentScreen;
        private TableLayoutPanel panel;
        private List<ChromiumWebBrowser> browsersList = new List<ChromiumWebBrowser>();
        private bool closing;

        /// <summary>
        /// Builds one browser pane per comma-separated entry and fills the working area of the
        /// screen the form opens on. GenerateBrowserLayout sets currentScreen, so it must run
        /// before Size and Location are read. Exceptions are logged and not rethrown, so the caller
        /// still gets a form.
        /// </summary>
        public BrowserForm(string[] data, string file)
        {
            try
            {
                this.file = file;
                //Initialize Form
                InitializeComponent();
                //This Method Helps in creating layout for Grid which is based on number of URL Passed
                GenerateBrowserLayout(data);
                //Changing Form Title
                this.Text = $"{string.Join(",", data)} {file} {" - ZENLELIN Chrome Launcher"}";
                //FormBorder removed
                FormBorderStyle = FormBorderStyle.None;
                //Change it according to Multiple Screen Setting
                StartPosition = FormStartPosition.Manual;
                Size = currentScreen.WorkingArea.Size;
                Location = currentScreen.WorkingArea.Location;

                if (!string.IsNullOrEmpty(file))
                {
                    // filePath stays null when no file name is given, and the timer is then never
                    // started, so Timer_Tick never sees a null path.
                    filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Bravavan Technologies", "ChromeLauncherFiles", file);
                    timer.Start();
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

        }

        /// <summary>
        /// To Handle Resize on Full Screen
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Browser_OnSizeChanged(object sender, EventArgs e)
        {
            // Re-reads the screen because the form may now sit on another monitor. Pane sizes come
            // from the form size here, but from the full screen bounds when the layout is first
            // built.
            currentScreen = Screen.FromControl(this);
            Size browserSize = GetBrowserSize(browsersList.Count, Size);
            foreach (var browser in browsersList)
                browser.Size = browserSize;
            panel.Bounds = currentScreen.Bounds;
            panel.Location = new Point(0, 0);
            // Setting Size raises SizeChanged again, but the nested call finds the size already
            // equal and sets nothing new, so the recursion stops after one level.
            Size = currentScreen.WorkingArea.Size;
            Location = currentScreen.WorkingArea.Location;
        }

        /// <summary>
        /// Browser Form Close Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Browser_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Mono's Application.Exit closes this form again; the guard stops the recursion.
            if (closing) return;
            closing = true;
            //Closing Application (So that the Chromium Web Browser will be closed)
            Application.Exit();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopped for the duration of the tick and restarted in finally, so a slow read or
            // reload never overlaps the next tick and an exception does not end the polling.
            timer.Stop();
            try
            {
                //If FilePath Exists, Render Page based on FilePath Content
                if (File.Exists(filePath))
                {
                    DateTime lastFileWrite = File.GetLastWriteTimeUtc(filePath);
                    // Only a strictly newer write time reloads; rewriting the file with an
                    // unchanged timestamp is ignored.
                    if (prevLastFileWrite < lastFileWrite)
                    {
                        prevLastFileWrite = lastFileWrite;
                        var splittedUrls = File.ReadAllText(filePath).TrimEnd().Split(',');
                        RefreshBrowser(splittedUrls);
                        this.Text = $"{string.Join(",", splittedUrls)} {file} {" - ZENLELIN Chrome Launcher"}";
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in timer method in Control. Exception: {ex}");
            }
            finally
            {
                timer.Start();
            }
        }


        /// <summary>
        /// Size of one pane. Example on 1920x1080: one entry gives 1920x1080, two give 960x1080,
        /// three give 640x1080, four give 960x540. Any other count leaves Width at 0.
        /// </summary>
        private Size GetBrowserSize(int count, Size area)
        {
            Size size = new Size() { Height = area.Height };

            switch (count)
            {
                case 1:
                    size.Width = (area.Width);
                    break;
                case 2:
                    size.Width = (area.Width / 2);
                    break;
                case 3:
                    size.Width = (area.Width / 3);
                    break;
                case 4:
                    size.Width = (area.Width / 2);
                    size.Height = (area.Height / 2);
                    break;
            }
            return size;
        }

        private TableLayoutPanel InitTableLayout(int dataLength)
        {
            // One to three entries use the entry count for both rows and columns; four or more use
            // 2, for a 2x2 grid.
            var columnRow = dataLength > 3 ? 2 : dataLength;

            TableLayoutPanel panel = new TableLayoutPanel()
            {
                RowCount = columnRow,
                ColumnCount = columnRow,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
                Bounds = currentScreen.Bounds,
                Location = new Point(0, 0)
            };

            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.ColumnStyles.Add(new ColumnStyle());

            return panel;
        }


        private void GenerateBrowserLayout(string[] data)
        {
            // Replaces the list without disposing the old browsers, so the caller must remove and
            // dispose the old controls first, as RefreshBrowser does.
            browsersList = new List<ChromiumWebBrowser>();
            currentScreen = Screen.FromControl(this);
            Size browserSize = GetBrowserSize(data.Length, currentScreen.Bounds.Size);
            panel = InitTableLayout(data.Length);
            foreach (var d in data)
            {
                var url = Helper.FixUrl(d);
                var webBrowser = new ChromiumWebBrowser(url)
                {
                    Dock = DockStyle.None,
                    Location = new Point(0, 0),
                    Name = "chromiumWebBrowser",
                    TabIndex = 0,
                    KeyboardHandler = new KeyboardHandler(),
                    Size = browserSize,
                    Margin = new Padding(0)
                };

                webBrowser.BrowserSettings.Javascript = CefState.Enabled;

                // Non-web entries such as local images, videos and PDFs get a script that sizes
                // the media element to the pane after every frame load. Tag holds the script of
                // the pane's current entry (empty for web pages), as RefreshBrowser replaces it.
                webBrowser.Tag = Helper.IsValidWebURL(d) ? string.Empty : Helper.GenerateJavaScript(d, browserSize.Width, browserSize.Height);
                webBrowser.FrameLoadEnd += (object o, FrameLoadEndEventArgs ev) =>
                {
                    if (((string)webBrowser.Tag).Length > 0)
                        webBrowser.ExecuteScriptAsync((string)webBrowser.Tag);
                };

                panel.Controls.Add(webBrowser);
                browsersList.Add(webBrowser);
            }
            Controls.Add(panel);
        }

        private void RefreshBrowser(string[] data)
        {
            try
            {
                // A different entry count rebuilds the whole grid. The same count reuses the
                // existing browsers and reloads only the panes whose entry text differs from the
                // current address.
                if (browsersList.Count != data.Length)
                {
                    Controls.Clear();
                    // Disposing the grid releases its browsers too.
                    panel.Dispose();
                    GenerateBrowserLayout(data);
                }
                else
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        var d = data[i];
                        var browser = browsersList[i];
                        if (d == browser.Address)
                            continue;
                        //For Image,Mp4 GenerateJavaScript Method Returns JavaScript Which Will be executed at the time of rendering
                        // The size is taken from the existing browser, so the script matches the
                        // current layout; the pane's FrameLoadEnd handler runs it once the new page loads.
                        browser.Tag = Helper.IsValidWebURL(d) ? string.Empty : Helper.GenerateJavaScript(d, browser.Size.Width, browser.Size.Height);
                        var url = Helper.FixUrl(d);
                        browser.Load(url);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}
