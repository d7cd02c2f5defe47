/*
 * Tests the SelraRen launcher inside the test process. RunProgram builds its Control on a
 * dedicated STA thread, takes the BrowserForm it opened, and steps through a script from a
 * WinForms timer while Application.Run handles messages. Scripts are iterators: code between
 * yields runs on the UI thread, and each yielded condition is polled until it holds or a 10 s
 * deadline passes. When the script ends, the form is closed, and Application.Run must return with
 * no form left. Other tests start the real executable or call Helper's URL and JavaScript
 * functions directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Xunit;
using Launcher = global::SelraRen;

namespace Maw.Tests.SelraRen
{
    /// <summary>The launcher's jobs, each through Control and BrowserForm as Main joins them, on a display (Xvfb).</summary>
    public class SelraRenTests
    {
        /// <summary>
        /// Runs the program as Main does, Application.Run(new Control(entries, file)), on its own STA thread.
        /// The script acts on the visible form, up to its first step before the loop starts, then from the loop:
        /// each step it yields is a condition awaited before the next. At its end the form is closed, which must
        /// end the program.
        /// </summary>
        static void RunProgram(string entries, string file, Func<Launcher.BrowserForm, IEnumerable<Func<bool>>> script)
        {
            // Set on the UI thread and read after Join; the outer catch keeps an earlier error, so
            // the first exception is the one thrown.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // Mono: a thread's timers started before it has a window (as BrowserForm's) tick only on
                    // the first such thread, unless the thread has its message queue first.
                    Application.DoEvents();
                    var control = new Launcher.Control(entries, file);
                    // Constructing Control opens the BrowserForm, and the last one open is taken
                    // as the newest.
                    var form = Application.OpenForms.OfType<Launcher.BrowserForm>().Last();
                    var steps = script(form).GetEnumerator();
                    // The first MoveNext runs the script's code up to its first yield before the
                    // loop starts; a script with no yield leaves wait null.
                    Func<bool> wait = steps.MoveNext() ? steps.Current : null;
                    // A single deadline for the whole script, not one per step.
                    var until = DateTime.UtcNow.AddSeconds(10);
                    var poll = new System.Windows.Forms.Timer { Interval = 50 };
                    poll.Tick += (s, e) =>
                    {
                        try
                        {
                            // Keeps waiting while the condition is false and the deadline has not
                            // passed.
                            if (wait != null && !wait() && DateTime.UtcNow < until)
                                return;
                            // Reached once the condition holds or time is up; the condition is
                            // checked again, so a timeout fails with this message, while a null
                            // wait (finished script) passes.
                            Assert.True(wait?.Invoke() ?? true, "the awaited change did not come");
                            // Moving on runs the script's code up to its next yield, including its
                            // assertions.
                            wait = steps.MoveNext() ? steps.Current : null;
                            if (wait != null)
                                return;
                        }
                        catch (Exception x) { error = x; }
                        // When the script ends or anything throws, polling stops and the form is
                        // closed, which must make Application.Run return.
                        poll.Stop();
                        form.Close();
                    };
                    poll.Start();
                    Application.Run(control);
                    // Runs only after the message loop has returned.
                    Assert.Empty(Application.OpenForms.OfType<Form>());
                }
                catch (Exception e) { error = error ?? e; }
            });
            // WinForms and the browser control need an STA thread; as a background thread, a hung
            // loop cannot keep the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Waits up to 30 s; a program that does not end after its form closes fails here.
            Assert.True(thread.Join(30000), "closing the form did not end the program");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// The browsers inside the form's single TableLayoutPanel, in control order; Single throws
        /// if the form holds no panel or more than one.
        /// </summary>
        static List<ChromiumWebBrowser> Panes(Form form) =>
            form.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<ChromiumWebBrowser>().ToList();

        [Fact]
        public void StartLaysOutOneToFourEntriesInAGrid()
        {
            for (int n = 1; n <= 4; n++)
            {
                var entries = Enumerable.Range(1, n).Select(i => "https://site" + i + ".test").ToArray();
                RunProgram(string.Join(",", entries), "", form => Check(form, entries));
            }
            IEnumerable<Func<bool>> Check(Form form, string[] entries)
            {
                int n = entries.Length;
                Rectangle screen = Screen.FromControl(form).Bounds;
                // Four entries give a 2×2 grid of half-width, half-height panes; fewer entries
                // share one row at full height, so 3 entries on a 1920-pixel-wide screen give
                // 640-pixel-wide panes.
                var pane = n == 4 ? new Size(screen.Width / 2, screen.Height / 2) : new Size(screen.Width / n, screen.Height);
                var panes = Panes(form);
                Assert.Equal(entries, panes.Select(p => p.Address));
                var grid = (TableLayoutPanel)panes[0].Parent;
                for (int i = 0; i < n; i++)
                {
                    // With four entries, entry i goes to column i % 2 and row i / 2, so the third
                    // entry (i = 2) sits at column 0, row 1; otherwise entry i sits in column i of
                    // row 0.
                    Assert.Equal(n == 4 ? new TableLayoutPanelCellPosition(i % 2, i / 2) : new TableLayoutPanelCellPosition(i, 0),
                        grid.GetPositionFromControl(panes[i]));
                    Assert.Equal(pane, panes[i].Size);
                }
                // The form covers exactly the working area of its screen.
                Assert.Equal(Screen.FromControl(form).WorkingArea, form.Bounds);
                // The title starts with the comma-joined entries followed by a space.
                Assert.StartsWith(string.Join(",", entries) + " ", form.Text);
                // With no step yielded, all these checks run in the first MoveNext, before the
                // loop starts.
                yield break;
            }
        }

        [Fact]
        public void StartWithoutEntryIsRefusedAndLogged()
        {
            string folder = TestSupport.NewTempFolder();
            // The built program is copied to a temporary folder, so its log is written there.
            TestSupport.CopyFolder(TestSupport.PathOf("002_SelraRen", "bin", "Debug", "net48"), folder);
            string log = Path.Combine(folder, "SelraRen.log");
            File.Delete(log);
            using (var process = TestSupport.Start("mono", "\"" + Path.Combine(folder, "SelraRen.exe") + "\""))
            {
                try
                {
                    // Polls up to 200 times at 50 ms (about 10 s) until the log holds an ERROR
                    // line.
                    for (int i = 0; i < 200 && !(File.Exists(log) && File.ReadAllText(log).Contains("ERROR")); i++)
                        Thread.Sleep(50);
                    Assert.Contains("ERROR SelraRen.Program - Web site URL parameter is missing.", File.ReadAllText(log));
                    // The message box waits for the user.
                    Assert.False(process.WaitForExit(1000));
                }
                finally { process.Kill(); }
            }
        }

        /// <summary>A new content file's name and path, and a writer dating each write seconds ahead, so the next tick takes it.</summary>
        static (string name, string path, Action<string, int> write) ContentFile()
        {
            // The content folder lies under the shared common application data folder, so every
            // file used here gets a unique name and is deleted at the end of its test.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Bravavan Technologies", "ChromeLauncherFiles");
            string name = "test-" + Guid.NewGuid().ToString("N"), path = Path.Combine(folder, name);
            Directory.CreateDirectory(folder);
            return (name, path, (text, seconds) =>
            {
                File.WriteAllText(path, text);
                // The write time is set the given number of seconds ahead; the scripts pass 1 and
                // then 2, so each write is newer than the one before.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(seconds));
            });
        }

        [Fact]
        public void ContentFileWrittenWithNewlineSwitchesThePanes()
        {
            var (name, path, Write) = ContentFile();
            IEnumerable<Func<bool>> Script(Form form)
            {
                var first = Panes(form)[0];
                // The agent writes its entries with a line end; the same count reloads the panes in place.
                Write("https://a.test,/media/c.pdf" + Environment.NewLine, 1);
                // The second pane's address leaving its start value shows that the file was taken.
                yield return () => Panes(form)[1].Address != "https://b.test";
                // The same pane object is reused when the count stays the same.
                Assert.Same(first, Panes(form)[0]);
                Assert.Equal("/media/c.pdf#toolbar=0&statusbar=0&view=fitH,100&scrollbar=0", Panes(form)[1].Address);
                // The title shows the entries, then the content file's name.
                Assert.StartsWith("https://a.test,/media/c.pdf " + name + " ", form.Text);
                // Another count rebuilds the grid.
                Write("www.d.test,https://e.test,https://f.test\n", 2);
                yield return () => Panes(form).Count == 3;
                Assert.Equal(new[] { "https://www.d.test", "https://e.test", "https://f.test" }, Panes(form).Select(p => p.Address));
                Assert.True(first.IsDisposed, "the replaced panes are released");
            }
            try { RunProgram("https://a.test,https://b.test", name, Script); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void OldSplitFormFollowsTheContentFileAndHandsItsFileBackOnClose()
        {
            var (name, path, Write) = ContentFile();
            string closed = null;
            IEnumerable<Func<bool>> Script(Form form)
            {
                // The callback receives the form's file name when the form closes.
                var old = new Launcher.BrowserForm_Old(new[] { "https://a.test", "https://b.test" }, name, file => closed = file);
                old.Show();
                Write("https://c.test", 1);
                yield return () => old.Controls.OfType<ChromiumWebBrowser>().Any(p => p.Address == "https://c.test");
                old.Close();
                Assert.Equal(name, closed);
            }
            try { RunProgram("https://a.test", "", Script); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void CtrlPlusAndMinusZoomThePane()
        {
            IEnumerable<Func<bool>> Script(Form form)
            {
                var pane = Panes(form)[0];
                IBrowser browser = null;
                // The browser becomes available on the first frame load, which the next step waits
                // for.
                pane.FrameLoadEnd += (s, e) => browser = e.Browser;
                yield return () => browser != null;
                double ZoomAfter(Keys key, CefEventFlags modifiers)
                {
                    bool shortcut = false;
                    // Calls the pane's keyboard handler directly, as the browser would on a raw
                    // key-down.
                    pane.KeyboardHandler.OnPreKeyEvent(pane, browser, KeyType.RawKeyDown, (int)key, 0, modifiers, false, ref shortcut);
                    return browser.GetZoomLevelAsync().Result;
                }
                // Starting from 0, Ctrl with Add goes to 1, Ctrl with Oemplus to 2, and Ctrl with
                // Subtract back to 1.
                Assert.Equal(1, ZoomAfter(Keys.Add, CefEventFlags.ControlDown));
                Assert.Equal(2, ZoomAfter(Keys.Oemplus, CefEventFlags.ControlDown));
                Assert.Equal(1, ZoomAfter(Keys.Subtract, CefEventFlags.ControlDown));
                // Only Control alone zooms, whichever lock keys are on (CapsLockOn 1, NumLockOn 256).
                Assert.Equal(1, ZoomAfter(Keys.Add, CefEventFlags.ControlDown | CefEventFlags.ShiftDown));
                Assert.Equal(2, ZoomAfter(Keys.Add, CefEventFlags.ControlDown | (CefEventFlags)257));
            }
            RunProgram("https://a.test", "", Script);
        }

        [Fact]
        public void ResizedFormFillsTheScreenAgain()
        {
            IEnumerable<Func<bool>> Script(Form form)
            {
                Rectangle area = Screen.FromControl(form).WorkingArea;
                // Setting a smaller size snaps the form straight back to the working area.
                form.Size = new Size(400, 300);
                Assert.Equal(area, form.Bounds);
                // Two panes each take half the width and the full height.
                Assert.All(Panes(form), p => Assert.Equal(new Size(area.Width / 2, area.Height), p.Size));
                yield break;
            }
            RunProgram("https://a.test,https://b.test", "", Script);
        }

        [Fact]
        public void ClosingTheFormEndsTheProgram()
        {
            // RunProgram closes the form and fails unless Application.Run returns with no form left.
            RunProgram("https://a.test,https://b.test", "", form => Enumerable.Empty<Func<bool>>());
        }

        [Theory]
        [InlineData("www.example.com", "https://www.example.com")]
        [InlineData("https://example.com/a.pdf", "https://example.com/a.pdf")]
        [InlineData("/media/a.pdf", "/media/a.pdf#toolbar=0&statusbar=0&view=fitH,100&scrollbar=0")]
        [InlineData("www.example.com/a.pdf", "https://www.example.com/a.pdf#toolbar=0&statusbar=0&view=fitH,100&scrollbar=0")]
        [InlineData("/media/a.png", "/media/a.png")]
        public void FixUrlAddsTheSchemeOrPdfViewerOptions(string entry, string url)
        {
            Assert.Equal(url, Launcher.Helper.FixUrl(entry));
        }

        [Theory]
        [InlineData("https://example.com/a.png", true)]
        [InlineData("www.example.com", true)]
        [InlineData("/media/a.png", false)]
        [InlineData(@"C:\media\a.png", false)]
        [InlineData("ftp://example.com/a.png", false)]
        public void IsValidWebURLTellsWebEntriesFromFiles(string entry, bool web)
        {
            Assert.Equal(web, Launcher.Helper.IsValidWebURL(entry));
        }

        [Theory]
        [InlineData("/media/a.png", "img")]
        [InlineData("/media/a.webm", "video")]
        [InlineData("/media/a.pdf", "embed")]
        public void GenerateJavaScriptSizesTheMediaElement(string entry, string element)
        {
            // The element is chosen from the extension (img, video or embed) and sized with height
            // first, then width; the same entries as web URLs give an empty string.
            Assert.Equal("var el = document.querySelector('" + element + "');el.height = 540; el.width = 960;",
                Launcher.Helper.GenerateJavaScript(entry, 960, 540));
            Assert.Equal("", Launcher.Helper.GenerateJavaScript("https://example.com" + entry, 960, 540));
        }
    }
}
