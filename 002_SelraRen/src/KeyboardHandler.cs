using CefSharp;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelraRen
{
    /// <summary>
    /// Attached to every browser pane; key events reach it before the page does.
    /// </summary>
    internal class KeyboardHandler : IKeyboardHandler
    {
        /// <summary>
        /// Acts only on a raw key-down with Control as the sole modifier key, so Ctrl+Shift or Ctrl+Alt
        /// combinations go on to the page unchanged. Other flags (lock keys, keypad) are not modifier keys.
        /// </summary>
        bool handle(IBrowser browser, KeyType type, int windowsKeyCode, CefEventFlags modifiers)
        {
            // `modifiers` match event.ctrlKey etc.
            // which match the cef source in "libcef/browser/browser_host_impl.cc"
            // KEYEVENT_CHAR = WM_CHAR

            if (type == KeyType.RawKeyDown
                && (modifiers & (CefEventFlags.ShiftDown | CefEventFlags.ControlDown | CefEventFlags.AltDown)) == CefEventFlags.ControlDown)
            {
                Keys key = (Keys)windowsKeyCode;

                // check for "Ctrl"+"Subtract"
                bool ctrlMinus = key == Keys.Subtract || key == Keys.OemMinus;

                // check for "Ctrl"+"Add" ("Ctrl"+"+")
                bool ctrlPlus = key == Keys.Add || key == Keys.Oemplus;
                if (ctrlPlus || ctrlMinus)
                {
                    Task<double> task = browser.GetZoomLevelAsync();
                    // Blocks until the current zoom level is returned, so the new level is based
                    // on an up-to-date value.
                    task.Wait();
                    double curZoomLevel = task.Result;

                    int dir = (ctrlPlus) ? 1 : -1;
                    // Each press moves the zoom by one level, for example 0 to 1 to 2, with no
                    // clamping in this code.
                    double newZoomLevel = curZoomLevel + dir;

                    // <https://magpcss.org/ceforum/viewtopic.php?f=6&p=11325#p11325>
                    // <https://bitbucket.org/chromiumembedded/cef/commits/1f1264c53c0a>
                    browser.SetZoomLevel(newZoomLevel); // (range typically -8.0 ~ 8.0?)
                }

                // Ctrl key combinations are not passed on
                return true;
            }

            // let the host handle other keys
            return false;
        }

        //Bug in CefSharp.Winforms with KeyboardHandling! #1414
        public bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser,
            KeyType type, int windowsKeyCode, int nativeKeyCode,
            CefEventFlags modifiers, bool isSystemKey)
        {
            // All handling is done in OnPreKeyEvent; returning false leaves the key to default
            // processing.
            return false;
        }

        public bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser,
             KeyType type, int windowsKeyCode, int nativeKeyCode,
             CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            // isKeyboardShortcut is left unchanged.
            return handle(browser, type, windowsKeyCode, modifiers);
        }
    }
}
