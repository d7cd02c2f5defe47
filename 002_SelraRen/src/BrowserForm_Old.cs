using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using static SelraRen.Control;
using CefSharp;
using CefSharp.WinForms;
using SelraRen;
using log4net;
using System.Reflection;

namespace SelraRen
{
    public partial class BrowserForm_Old : Form
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private RemoveFormFromDictionary removeForm;
        private string file;
        private string filePath;
        private ChromiumWebBrowser chromiumWebBrowser1;
        private DateTime prevLastFileWrite = DateTime.UtcNow;
        private string mediaType = string.Empty;

        /// <summary>
        /// Single-entry form. removeForm is called with the file name when the form closes.
        /// </summary>
        public BrowserForm_Old(string url, string file, RemoveFormFromDictionary removeForm)
        {
            try
            {
                InitializeComponent();
                // Empty for entries starting with "http"; otherwise the file extension.
                mediaType = Helper.GetMediaType(url);//To Get Either File or WebURL
                this.removeForm = removeForm;
                this.file = file;

                //Create new Browser Instance
                chromiumWebBrowser1 = new ChromiumWebBrowser(url)
                {
                    Dock = DockStyle.Fill,
                    Location = new Point(0, 0),
                    Name = "chromiumWebBrowser1",
                    TabIndex = 0,
                    KeyboardHandler = new KeyboardHandler()
                };

                chromiumWebBrowser1.BrowserSettings.Javascript = CefState.Enabled;

                //For Image,Mp4 GenerateJavaScript Method Returns JavaScript Which Will be executed at the time of rendering
                // The script is built for the address shown, so it follows a reload from the content file.
                if (!Helper.IsValidWebURL(url))
                {
                    chromiumWebBrowser1.FrameLoadEnd += (object o, FrameLoadEndEventArgs ev) =>
                            {
                                chromiumWebBrowser1.ExecuteScriptAsync(Helper.GenerateJavaScript(chromiumWebBrowser1.Address, chromiumWebBrowser1.Width, chromiumWebBrowser1.Height));
                            };
                }

                this.Controls.Add(chromiumWebBrowser1);

                this.Text = $"{url} {file} {" - ZENLELIN Chrome Launcher"}";
                //FormBorder removed
                FormBorderStyle = FormBorderStyle.None;
                //Change it according to Multiple Screen Setting
                Screen currentScreen = Screen.FromControl(this);
                Size = currentScreen.WorkingArea.Size;
                Location = currentScreen.WorkingArea.Location;

                if (!string.IsNullOrEmpty(file))
                {
                    filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Bravavan Technologies", "ChromeLauncherFiles", file);
                    timer1.Start();
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Error when initializing Form. Exception: {e}");
            }
        }
        /// <summary>
        /// Multi-entry form that places browsers at absolute positions instead of using a table
        /// layout.
        /// </summary>
        public BrowserForm_Old(string[] data, string file, RemoveFormFromDictionary removeForm)
        {
            try
            {
                InitializeComponent();
                this.removeForm = removeForm;
                this.file = file;
                Screen currentScreen = Screen.FromControl(this);
                int i = 1;
                int left = 0;
                int top = 0;
                // Each pane is half the screen width. With more than two entries it is also half
                // the height; otherwise it is full height. Example on 1920x1080 with three
                // entries: 960x540.
                int browserXSize = currentScreen.Bounds.Width / 2;
                int browserYSize = data.Length > 2 ? currentScreen.Bounds.Height / 2 : currentScreen.Bounds.Height;
                foreach (var datum in data)
                {
                    mediaType = Helper.GetMediaType(datum);
                    //Create new Browser Instance
                    ChromiumWebBrowser chromiumWebBrowser1 = new ChromiumWebBrowser(datum)
                    {
                        Dock = DockStyle.None,
                        Location = new Point(left, top),
                        Name = "chromiumWebBrowser1",
                        TabIndex = 0,
                        KeyboardHandler = new KeyboardHandler(),
                        Size = new Size(browserXSize, browserYSize)
                    };

                    chromiumWebBrowser1.BrowserSettings.Javascript = CefState.Enabled;

                    //For Image,Mp4 GenerateJavaScript Method Returns JavaScript Which Will be executed at the time of rendering
                    if (!Helper.IsValidWebURL(datum))
                    {
                        chromiumWebBrowser1.FrameLoadEnd += (object o, FrameLoadEndEventArgs ev) =>
                            {
                                chromiumWebBrowser1.ExecuteScriptAsync(Helper.GenerateJavaScript(chromiumWebBrowser1.Address, browserXSize, browserYSize));
                            };
                    }

                    this.Controls.Add(chromiumWebBrowser1);
                    // The tick reloads the content file's entries into the last pane, whose type
                    // mediaType holds after the loop.
                    this.chromiumWebBrowser1 = chromiumWebBrowser1;
                    // Advances the position after each browser. On 1920x1080 the panes land at
                    // (0,0), (960,0), (0,540) and (960,540).
                    if (i == 2)
                    {
                        left = 0;
                        top = currentScreen.Bounds.Height / 2;
                    }
                    else if (i == 3)
                    {
                        left += currentScreen.Bounds.Width / 2; ;
                        top = currentScreen.Bounds.Height / 2;
                    }
                    else
                    {
                        left += currentScreen.Bounds.Width / 2;
                    }

                    i++;
                }

                this.Text = $"{"SplitMode"} {""} {" - ZENLELIN Chrome Launcher"}";
                //FormBorder removed
                FormBorderStyle = FormBorderStyle.None;
                //Change it according to Multiple Screen Setting
                Size = currentScreen.WorkingArea.Size;
                Location = currentScreen.WorkingArea.Location;

                if (!string.IsNullOrEmpty(file))
                {
                    filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Bravavan Technologies", "ChromeLauncherFiles", file);
                    timer1.Start();
                }
            }
            catch (Exception)
            {

            }
        }

        private void BrowserForm_Old_FormClosing(object sender, FormClosingEventArgs e)
        {
            // removeForm may be null, so it is invoked only when present.
            removeForm?.Invoke(file);
        }

        private void Timer1_Tick(object sender, EventArgs e)
        {
            // Stopped during the tick and restarted in finally, so ticks never overlap and an
            // exception does not end the polling.
            timer1.Stop();
            try
            {
                Screen currentScreen = Screen.FromControl(this);
                // Built from the current mediaType; it is empty for http(s) entries, and the
                // length check below then skips it.
                string js = Helper.GenerateJavaScript(mediaType, 0, 0);

                // Fit window into multiple monitor view
                if (Size != currentScreen.WorkingArea.Size)
                {
                    // Keeps the window filling the working area after it moves to another monitor
                    // or the resolution changes.
                    Size = currentScreen.WorkingArea.Size;
                    Location = currentScreen.WorkingArea.Location;
                }

                //For Image,Mp4 GenerateJavaScript Method Returns JavaScript Which Will be executed at the time of rendering
                if (js.Length > 0)
                {
                    // Reapplied every second rather than only after a load, so the media element
                    // keeps being resized.
                    chromiumWebBrowser1.ExecuteScriptAsync(js);
                }
                //If FilePath Exists, Render Page based on FilePath Content
                if (File.Exists(filePath))
                {
                    DateTime lastFileWrite = File.GetLastWriteTimeUtc(filePath);
                    // Only a strictly newer write time reloads the content.
                    if (prevLastFileWrite < lastFileWrite)
                    {
                        prevLastFileWrite = lastFileWrite;
                        string url = File.ReadAllText(filePath);
                        // mediaType is updated before the branch, so the next tick's script
                        // follows the new content.
                        mediaType = Helper.GetMediaType(url);
                        var splittedUrls = url.Split(',');
                        // if data contain more than one urls
                        if (splittedUrls.Length > 1)
                        {
                            // Several entries are combined into one local HTML page of iframes in
                            // this single browser; a single entry is loaded directly.
                            RenderSplittedPage(splittedUrls);
                        }
                        else
                        {
                            RenderPage(url);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in timer method in Control. Exception: {ex}");
            }
            finally
            {
                timer1.Start();
            }
        }

        private void Timer1_TickSplitMode(object sender, EventArgs e)
        {
            timer1.Stop();
        }

        /// <summary>
        /// Split given urls equally on the screen and load it on browser
        /// </summary>
        /// <param name="splittedUrls"></param>
        private void RenderSplittedPage(string[] splittedUrls)
        {
            // GenerateHtml overwrites the shared page.html on every call.
            string path = Helper.GenerateHtml(splittedUrls);
            Text = $"{"splitMode"} {file} {" - ZENLELIN Chrome Launcher"}";
            chromiumWebBrowser1.Load(path);
        }

        private void RenderPage(string url)
        {
            //Cannot Render blank Page
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            Text = $"{url} {file} {" - ZENLELIN Chrome Launcher"}";
            chromiumWebBrowser1.Load(url);
        }

    }
}
