/*
 * Tests remote control of a screen against a recording hub. RemoteControlService.Proxy is replaced
 * with RecordingHub, so every hub invocation lands in a queue that the test reads in order. The
 * test requests an area a quarter of the screen's height and half its width; it expects a scaling
 * factor to be sent first, then frames of the reduced size. A cursor position sent from the web
 * must be multiplied by that factor and offset by the screen's origin. A disconnect must stop the
 * stream, and the finally block disconnects and restores the pointer even if an assertion fails.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.Services.RemoteControl;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Maw.Tests.AldeLix
{
    /// <summary>Remote control of a screen: its frames streamed to the hub, the web's cursor placed on it.</summary>
    public class RemoteControlTests
    {
        /// <summary>The hub connection's proxy, recording what the agent invokes on the hub.</summary>
        private class RecordingHub : IHubProxy
        {
            /// <summary>
            /// Each entry holds the method name and then the invocation's argument array.
            /// </summary>
            public readonly BlockingCollection<object[]> Calls = new BlockingCollection<object[]>();
            public JToken this[string name] { get => null; set { } }
            public JsonSerializer JsonSerializer { get; } = new JsonSerializer();
            /// <summary>
            /// Only the untyped Invoke is recorded, and it returns a completed task. The other
            /// members throw, so any other use of the hub fails the test.
            /// </summary>
            public Task Invoke(string method, params object[] args)
            {
                Calls.Add(new object[] { method, args });
                return Task.FromResult(0);
            }
            public Task<T> Invoke<T>(string method, params object[] args) => throw new NotSupportedException();
            public Task Invoke<T>(string method, Action<T> onProgress, params object[] args) => throw new NotSupportedException();
            public Task<TResult> Invoke<TResult, TProgress>(string method, Action<TProgress> onProgress, params object[] args) => throw new NotSupportedException();
            public Subscription Subscribe(string eventName) => throw new NotSupportedException();
        }

        [Fact]
        public void Screen_frames_reach_the_hub_scaled_to_the_shown_area_and_the_cursor_lands_on_the_screen()
        {
            AgentSandbox.Enter();
            ScreenManager.Init();
            var screen = ScreenManager.ScreenInfoList[0];
            var hub = new RecordingHub();
            RemoteControlService.Proxy = hub;
            object[] Next()
            {
                Assert.True(hub.Calls.TryTake(out var call, 10000));
                return call;
            }
            var pointer = Cursor.Position;
            try
            {
                // Height/4 against width/2: the expected factor is 4, the larger of the two
                // ratios, so frames must be width/4 by height/4.
                RemoteControlService.ConnectToRemoteDesktop(screen.ScreenID, screen.ScreenBounds.Height / 4, screen.ScreenBounds.Width / 2, true);
                var scaling = Next();
                Assert.Equal("SendRemoteControlScaling", scaling[0]);
                Assert.Equal(4f, ((object[])scaling[1])[0]);
                var frame = Next();
                Assert.Equal("RemoteControlStreaming", frame[0]);
                using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)((object[])frame[1])[0]))))
                    Assert.Equal(new Size(screen.ScreenBounds.Width / 4, screen.ScreenBounds.Height / 4), image.Size);

                try
                {
                    RemoteControlService.SetCursorPosition(10, 20, false, screen.ScreenID);
                }
                catch (EntryPointNotFoundException)
                {
                    // The button itself goes through user32 mouse_event, which this host lacks.
                }
                // Trace: (10, 20) times the factor 4 gives (40, 80), which is added to the
                // screen's top-left corner.
                Assert.Equal(new Point(screen.ScreenBounds.X + 40, screen.ScreenBounds.Y + 80), Cursor.Position);

                RemoteControlService.ConnectToRemoteDesktop(screen.ScreenID, 0, 0, false);
                // Frames already queued are drained first; then a full second with no new call
                // shows the stream has stopped.
                while (hub.Calls.TryTake(out _, 500)) { }
                Assert.False(hub.Calls.TryTake(out _, 1000));
            }
            finally
            {
                RemoteControlService.ConnectToRemoteDesktop(screen.ScreenID, 0, 0, false);
                Cursor.Position = pointer;
            }
        }
    }
}
