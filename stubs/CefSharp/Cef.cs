// Stand-in for CefSharp (namespace CefSharp): only the members that 002_SelraRen calls.
// No browser engine is behind it; ChromiumWebBrowser (CefSharp.WinForms) is a plain pane.
using System;
using System.IO;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum CefState { Default, Enabled, Disabled }

    public enum KeyType { RawKeyDown, KeyDown, KeyUp, Char }

    [Flags]
    public enum CefEventFlags { None = 0, ShiftDown = 2, ControlDown = 4, AltDown = 8 }

    public class CefSettingsBase
    {
        public string CachePath { get; set; }
    }

    /// <summary>Process-wide start, once: makes the cache folder.</summary>
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettingsBase settings)
        {
            if (IsInitialized)
                throw new InvalidOperationException("Cef can only be initialized once per process.");
            try
            {
                if (!string.IsNullOrEmpty(settings.CachePath))
                    Directory.CreateDirectory(settings.CachePath);
            }
            catch (UnauthorizedAccessException)
            {
                // As the engine does, a cache folder that cannot be made leaves the cache in memory.
            }
            return IsInitialized = true;
        }
    }

    public class BrowserSettings
    {
        public BrowserSettings(bool autoDispose = false) { }
        public CefState Javascript { get; set; }
    }

    public interface IBrowser
    {
        Task<double> GetZoomLevelAsync();
        void SetZoomLevel(double zoomLevel);
    }

    public interface IWebBrowser { }

    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode,
            int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode,
            int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IBrowser browser) { Browser = browser; }
        public IBrowser Browser { get; }
    }
}
