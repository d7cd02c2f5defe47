using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AldeLix.DraroLio.Info_classes;
using AldeLix.Walls.Helpers;
using log4net;
using Maw.Common.Domain.Models.RemoteDesktopModels;
using Microsoft.AspNet.SignalR.Client;

namespace AldeLix.Services.RemoteControl
{
    /// <summary>
    /// Remote control of one screen from the web: its picture streamed through the hub
    /// (RemoteControlStreaming, with the scaling first through SendRemoteControlScaling), and the
    /// cursor, clicks and keys the web sends applied to it.
    /// </summary>
    public static class RemoteControlService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RemoteControlService));
        private static readonly object padlock = new object();
        private const int FrameIntervalMilliseconds = 200;

        private static CancellationTokenSource streaming;
        private static ScreenInfo screen;
        private static float scaling = 1f;

        public static IHubProxy Proxy { private get; set; }

        private const uint MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004, MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const byte VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint dwFlags, int dx, int dy, uint dwData, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>Starts streaming the screen scaled into the shown area (or stops it).</summary>
        public static void ConnectToRemoteDesktop(string monitorHandler, int showAreaHeight, int showAreaWidth, bool isConnect)
        {
            lock (padlock)
            {
                streaming?.Cancel();
                streaming = null;
                if (!isConnect) return;

                screen = DraroLio.ScreenManager.ScreenManager.ScreenInfoList?.FirstOrDefault(s => s.ScreenID == monitorHandler);
                if (screen == null)
                {
                    _logger.Warn($"Remote control asked for unknown screen {monitorHandler}");
                    return;
                }
                var bounds = screen.ScreenBounds;
                scaling = Math.Max((float)bounds.Width / Math.Max(1, showAreaWidth), (float)bounds.Height / Math.Max(1, showAreaHeight));
                var size = new Size(Math.Max(1, (int)(bounds.Width / scaling)), Math.Max(1, (int)(bounds.Height / scaling)));
                var mac = PhysicalAddressHelper.GetLocalPhysicalAddress();
                var cancel = new CancellationTokenSource();
                streaming = cancel;
                new Thread(() => Stream(bounds, size, mac, scaling, cancel.Token)) { IsBackground = true, Name = "RemoteControl" }.Start();
            }
        }

        private static void Stream(Rectangle bounds, Size size, string mac, float scale, CancellationToken cancel)
        {
            try
            {
                Proxy.Invoke("SendRemoteControlScaling", scale, mac).Wait();
                while (!cancel.IsCancellationRequested)
                {
                    Proxy.Invoke("RemoteControlStreaming", CaptureJpeg(bounds, size), mac).Wait();
                    cancel.WaitHandle.WaitOne(FrameIntervalMilliseconds);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Remote control streaming stopped", ex);
            }
        }

        private static string CaptureJpeg(Rectangle bounds, Size size)
        {
            using (var full = new Bitmap(bounds.Width, bounds.Height))
            using (var shown = new Bitmap(size.Width, size.Height))
            {
                using (var g = Graphics.FromImage(full))
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }
                using (var g = Graphics.FromImage(shown))
                {
                    g.DrawImage(full, 0, 0, size.Width, size.Height);
                }
                using (var stream = new MemoryStream())
                {
                    shown.Save(stream, ImageFormat.Jpeg);
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        /// <summary>A point of the shown picture on the desktop.</summary>
        private static Point ToDesktop(int x, int y)
        {
            var origin = screen?.ScreenBounds.Location ?? Point.Empty;
            return new Point(origin.X + (int)(x * scaling), origin.Y + (int)(y * scaling));
        }

        /// <summary>Moves the cursor; with <paramref name="isHold"/> the left button is held (a drag).</summary>
        public static void SetCursorPosition(int x, int y, bool isHold, string monitorHandler)
        {
            if (screen == null || screen.ScreenID != monitorHandler) return;
            System.Windows.Forms.Cursor.Position = ToDesktop(x, y);
            mouse_event(isHold ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero);
        }

        public static void SetClickEvent(ClickType clickType, int x, int y)
        {
            if (screen == null) return;
            System.Windows.Forms.Cursor.Position = ToDesktop(x, y);
            switch (clickType)
            {
                case ClickType.Right:
                    mouse_event(MOUSEEVENTF_RIGHTDOWN | MOUSEEVENTF_RIGHTUP, 0, 0, 0, UIntPtr.Zero);
                    break;
                case ClickType.Double:
                    mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero);
                    mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero);
                    break;
                default:
                    mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero);
                    break;
            }
        }

        /// <summary>Presses the key (a virtual-key code) with the modifiers held.</summary>
        public static void SetKeyCode(int keyCode, ShortcutKey shortcutKey)
        {
            var modifiers = new[] { shortcutKey?.Ctrl == true ? VK_CONTROL : (byte)0, shortcutKey?.Shift == true ? VK_SHIFT : (byte)0, shortcutKey?.Alt == true ? VK_MENU : (byte)0 }
                .Where(k => k != 0).ToList();
            modifiers.ForEach(k => keybd_event(k, 0, 0, UIntPtr.Zero));
            keybd_event((byte)keyCode, 0, 0, UIntPtr.Zero);
            keybd_event((byte)keyCode, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            modifiers.AsEnumerable().Reverse().ToList().ForEach(k => keybd_event(k, 0, KEYEVENTF_KEYUP, UIntPtr.Zero));
        }
    }
}
