/*
 * Drives the monitor and application routes end to end against the shared gateway fixture. One
 * test registers a machine's monitors over HTTP and reads back titles, start options and the
 * fullscreen choice. The other links a desktop connection and a web connection to the hub and
 * checks that HTTP commands arrive as hub events on the desktop and that a message route reaches
 * the web client. Each hub handler completes a TaskCompletionSource that GatewayFixture.Received
 * awaits, so handlers must be attached before the HTTP call that fires them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Maw.Domain.Core.Entities;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Maw.Tests.Gateway
{
    /// <summary>api/Monitor and api/Application as the agent and the web client call them, with an agent linked to the hub.</summary>
    public class GatewayMonitorTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// xUnit shares one instance across all tests in this class; the two tests use different
        /// physical addresses, so neither test's lookups by address match the other's machine.
        /// </summary>
        private readonly GatewayFixture _gateway;

        public GatewayMonitorTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        [Fact]
        public async Task MonitorsTheAgentRegistersAreListedAndTheirSettingsKept()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            // Each monitor repeats the machine's PhysicalAddress, and later updates and lookups
            // identify it by that address together with MonitorHandler.
            var machine = new Machine
            {
                PhysicalAddress = "4a2b3c4d5e6f", Title = "Hall", Version = "1.0.0.0",
                Monitors = new List<Monitor> { new Monitor { MachinePhysicalAddress = "4a2b3c4d5e6f", MonitorHandler = "65537", MonitorTitle = "Main", IsPrimary = true } },
            };
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Monitor/RegisterMonitors", token, machine)).Status);
            // Re-fetches the whole list on every call and picks this machine's entry; Single
            // throws when the address appears zero times or more than once, so a duplicate
            // registration also fails the test.
            Func<Task<JToken>> monitor = async () =>
                (await _gateway.SendAsync(HttpMethod.Get, "api/Monitor/all-monitors", token)).Body.Single(m => (string)m["MachinePhysicalAddress"] == "4a2b3c4d5e6f");
            Assert.Equal("Main", (string)(await monitor())["MonitorTitle"]);
            // The plain api/Monitor listing must also include the newly registered machine.
            Assert.Contains((await _gateway.SendAsync(HttpMethod.Get, "api/Monitor", token)).Body, m => (string)m["MachinePhysicalAddress"] == "4a2b3c4d5e6f");

            // The statuses of the two update calls are not checked; their effect is proved by the
            // re-reads below.
            await _gateway.SendAsync(HttpMethod.Post, "api/Monitor/UpdateMonitorTitle", token, new { MachinePhysicalAddress = "4a2b3c4d5e6f", MonitorHandler = "65537", MonitorTitle = "Door" });
            await _gateway.SendAsync(HttpMethod.Post, "api/Monitor/UpdateMonitorStartOptions", token, new { MachinePhysicalAddress = "4a2b3c4d5e6f", MonitorHandler = "65537", StartOptions = 1 });
            Assert.Equal("Door", (string)(await monitor())["MonitorTitle"]);
            Assert.Equal(1, (int)(await monitor())["StartOptions"]);

            // The flag travels in the query string, and get-fullscreen returns a single object
            // rather than a list, whose MonitorHandler must match the one just set.
            await _gateway.SendAsync(HttpMethod.Put, "api/Monitor/set-fullscreen?machinePhysicalAddress=4a2b3c4d5e6f&monitorHandler=65537&isFullscreen=true", token);
            Assert.Equal("65537", (string)(await _gateway.SendAsync(HttpMethod.Get, "api/Monitor/get-fullscreen", token)).Body["MonitorHandler"]);
            // Turns fullscreen off again at the end; this call's result is not checked.
            await _gateway.SendAsync(HttpMethod.Put, "api/Monitor/set-fullscreen?machinePhysicalAddress=4a2b3c4d5e6f&monitorHandler=65537&isFullscreen=false", token);
        }

        [Fact]
        public async Task ScreenCommandsReachTheAgentAndItsMessageTheUser()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            // Both connections use the same admin token: one plays the desktop agent and the other
            // the web client. The using blocks below dispose both.
            var (desktop, desktopHub) = await _gateway.ConnectAsync(token);
            var (web, webHub) = await _gateway.ConnectAsync(token);
            using (desktop)
            using (web)
            {
                // Links the desktop connection to the machine whose address the later HTTP
                // commands name.
                await desktopHub.Invoke("RegisterToDesktopMachineGroup", new Machine
                {
                    PhysicalAddress = "5a2b3c4d5e6f", Monitors = new List<Monitor> { new Monitor { MachinePhysicalAddress = "5a2b3c4d5e6f", MonitorHandler = "65537" } },
                });
                // Joins the web connection to the user group that the notify route targets.
                await webHub.Invoke("RegisterToWebUserGroup");
                var identify = new TaskCompletionSource<string[]>();
                // TrySetResult keeps only the first delivery, so a repeated event neither throws
                // nor changes the awaited value.
                desktopHub.On<string[]>("EnableIdentifyScreens", handlers => identify.TrySetResult(handlers));
                var resolution = new TaskCompletionSource<string>();
                // Flattens the payload into one string. For example, screen id 65537, width 640
                // and flag false give "65537 640 False", because a bool formats as False.
                desktopHub.On<JObject, bool>("ChangeScreenImageResolution", (size, flag) => resolution.TrySetResult($"{size["ScreenId"]} {size["ImageResolutionWidth"]} {flag}"));
                var relaunch = new TaskCompletionSource<bool>();
                desktopHub.On("RelaunchAldeLix", () => relaunch.TrySetResult(true));
                var message = new TaskCompletionSource<string>();
                webHub.On<string, int>("NotifyUserWithMessage", (text, type) => message.TrySetResult(text + " " + type));

                // The body is an array of address and handler pairs, but the desktop receives only
                // the handler strings.
                await _gateway.SendAsync(HttpMethod.Post, "api/Monitor/enable-identify-screens", token, new[] { new { MachinePhysicalAddress = "5a2b3c4d5e6f", MonitorHandler = "65537" } });
                Assert.Equal(new[] { "65537" }, await GatewayFixture.Received(identify, "EnableIdentifyScreens"));
                // The query flag arrives as the event's second argument, separate from the size
                // object.
                await _gateway.SendAsync(HttpMethod.Put, "api/Monitor/change-image-resolution?isToDecreaseResolutionForScreensExceptFullScreen=false", token,
                    new { MachinePhysicalAddress = "5a2b3c4d5e6f", ScreenId = "65537", ImageResolutionWidth = 640, ImageResolutionHeight = 360 });
                Assert.Equal("65537 640 False", await GatewayFixture.Received(resolution, "ChangeScreenImageResolution"));
                // The relaunch route takes an array of physical addresses and answers 200.
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Application/relaunch-aldelix", token, new[] { "5a2b3c4d5e6f" })).Status);
                await GatewayFixture.Received(relaunch, "RelaunchAldeLix");

                // Message and type go in the query string; the web handler receives them as a
                // string and an int and joins them as "Updated 1".
                await _gateway.SendAsync(HttpMethod.Post, "api/Application/notify-user-with-message?message=Updated&type=1", token);
                Assert.Equal("Updated 1", await GatewayFixture.Received(message, "NotifyUserWithMessage"));
            }
        }
    }
}
