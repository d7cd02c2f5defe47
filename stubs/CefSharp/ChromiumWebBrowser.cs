// Stand-in for CefSharp.WinForms: a plain pane that shows the address it was given (scaled by its
// zoom level) instead of rendering the page, hands key-downs to KeyboardHandler and raises
// FrameLoadEnd after each load. Scripts are not run: there is no page to run them on.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class CefSettings : CefSettingsBase { }

    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        readonly PaneBrowser browser;

        public ChromiumWebBrowser(string address)
        {
            browser = new PaneBrowser(this);
            Address = address;
        }

        public string Address { get; private set; }
        public BrowserSettings BrowserSettings { get; set; } = new BrowserSettings();
        public IKeyboardHandler KeyboardHandler { get; set; }
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public void Load(string url)
        {
            Address = url;
            Invalidate();
            if (IsHandleCreated)
                BeginInvoke((Action)Loaded);
        }

        public void ExecuteScriptAsync(string script) { }

        void Loaded() => FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(browser));

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BeginInvoke((Action)Loaded);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var flags = ((keyData & Keys.Control) != 0 ? CefEventFlags.ControlDown : 0)
                | ((keyData & Keys.Shift) != 0 ? CefEventFlags.ShiftDown : 0)
                | ((keyData & Keys.Alt) != 0 ? CefEventFlags.AltDown : 0);
            bool shortcut = false;
            return KeyboardHandler?.OnPreKeyEvent(this, browser, KeyType.RawKeyDown, (int)(keyData & Keys.KeyCode),
                       (int)msg.LParam, flags, (keyData & Keys.Alt) != 0, ref shortcut) == true
                   || base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(Color.White);
            using (var font = new Font(FontFamily.GenericSansSerif, (float)(12 * Math.Pow(1.2, browser.Level))))
                TextRenderer.DrawText(e.Graphics, Address, font, ClientRectangle, Color.Black,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.Gray, ButtonBorderStyle.Solid);
        }

        /// <summary>The pane's browser: holds its zoom level (each level is 1.2 times the last, as in Chromium).</summary>
        class PaneBrowser : IBrowser
        {
            readonly Control owner;
            public PaneBrowser(Control owner) { this.owner = owner; }
            public double Level;
            public Task<double> GetZoomLevelAsync() => Task.FromResult(Level);
            public void SetZoomLevel(double zoomLevel) { Level = zoomLevel; owner.Invalidate(); }
        }
    }
}
