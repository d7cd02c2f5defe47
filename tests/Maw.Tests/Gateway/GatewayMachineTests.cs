/*
 * Exercises api/Machine end to end for one user who holds both an agent connection and a web
 * connection to the hub. After the agent registers a machine with one monitor, the test checks the
 * machine listing, the title update, the sync package and the local-data round trip through the
 * hub and PostLocalData. It also checks the stored user location and that an error report is
 * pushed to viewers. Handlers are attached before each trigger, and each wait goes through
 * GatewayFixture.Received.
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
    /// <summary>api/Machine as the agent and the web client call it, with an agent linked to the hub.</summary>
    public class GatewayMachineTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// Given by xUnit once for the class; it provides the HTTP sender, the tokens, the hub
        /// connections and the administrator's id.
        /// </summary>
        private readonly GatewayFixture _gateway;

        public GatewayMachineTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        [Fact]
        public async Task MachineRegisteredByTheAgentIsListedAndReportsReachTheViewer()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            var (desktop, desktopHub) = await _gateway.ConnectAsync(token);
            var (web, webHub) = await _gateway.ConnectAsync(token);
            using (desktop)
            using (web)
            {
                var machine = new Machine
                {
                    PhysicalAddress = "3a2b3c4d5e6f", Title = "Hall", Version = "1.0.0.0",
                    Monitors = new List<Monitor> { new Monitor { MachinePhysicalAddress = "3a2b3c4d5e6f", MonitorHandler = "65537", MonitorTitle = "Main", IsPrimary = true } },
                };
                // The agent registers first, then the web connection joins its user group, so
                // later pushes to the machine's users reach it.
                await desktopHub.Invoke("RegisterToDesktopMachineGroup", machine);
                await webHub.Invoke("RegisterToWebUserGroup");

                // Single asserts that exactly one listed machine has this address.
                var listed = (await _gateway.SendAsync(HttpMethod.Get, "api/Machine", token)).Body.Single(m => (string)m["PhysicalAddress"] == "3a2b3c4d5e6f");
                Assert.Equal("Main", (string)listed["Monitors"].Single()["MonitorTitle"]);

                // SnapshotInterval is sent along with the new title; the title is then read back
                // as the machine's location name.
                await _gateway.SendAsync(HttpMethod.Post, "api/Machine/UpdateMachineTitle", token, new { PhysicalAddress = "3a2b3c4d5e6f", Title = "Hall 2", SnapshotInterval = 5 });
                Assert.Equal("Hall 2", (string)(await _gateway.SendAsync(HttpMethod.Get, "api/Machine/location-name/3a2b3c4d5e6f", token)).Body);
                // The sync package lists the machine's monitor profiles; the single profile is the
                // monitor registered above.
                var sync = await _gateway.SendAsync(HttpMethod.Get, "api/Machine/GetSynchDataAsync/3a2b3c4d5e6f", token);
                Assert.Equal("65537", (string)sync.Body["MonitorProfiles"].Single()["MonitorHandler"]);

                // Local data: the viewer asks through the hub, the agent answers on PostLocalData with the viewer's id.
                var fetch = new TaskCompletionSource<string>();
                desktopHub.On<string>("FetchLocalData", id => fetch.TrySetResult(id));
                var launchers = new TaskCompletionSource<JArray>();
                webHub.On<JArray>("LocalDataFetched", list => launchers.TrySetResult(list));
                await webHub.Invoke("TriggerFetchingLocalData", "3a2b3c4d5e6f");
                // The id the agent receives is the viewer's connection id, and it is reused in the
                // PostLocalData route.
                string viewer = await GatewayFixture.Received(fetch, "FetchLocalData");
                // The body carries one launcher, with Id 7 and the title "Player", which must
                // reach the viewer as LocalDataFetched.
                var posted = await _gateway.SendAsync(HttpMethod.Post, "api/Machine/PostLocalData/" + viewer, token,
                    new { PhysicalAddress = "3a2b3c4d5e6f", LastUpdated = DateTime.Now, LocalLaunchers = new[] { new { Id = 7, LauncherTitle = "Player" } } });
                Assert.Equal(200, posted.Status);
                Assert.Equal("Player", (string)(await GatewayFixture.Received(launchers, "LocalDataFetched")).Single()["LauncherTitle"]);

                // The user's location is kept.
                await _gateway.SendAsync(HttpMethod.Post, "api/Machine/SetUserLocation", token, new { LocationName = "Hall" });
                // The location is read back by the administrator's user id.
                Assert.Equal("Hall", (string)(await _gateway.SendAsync(HttpMethod.Get, "api/Machine/UserLocation/" + _gateway.AdminId, token)).Body);

                // An error report is stored and reaches the users who see the machine.
                var error = new TaskCompletionSource<JObject>();
                webHub.On<JObject>("MonitorErrorOnDesktop", e => error.TrySetResult(e));
                // ErrorType and the monitor handler go with the message; the test checks only the
                // message that is pushed to viewers.
                await _gateway.SendAsync(HttpMethod.Post, "api/Machine/ReportMachineError", token,
                    new { PhysicalAddress = "3a2b3c4d5e6f", MonitorHandler = "65537", ErrorType = 1, Message = "Playback failed" });
                Assert.Equal("Playback failed", (string)(await GatewayFixture.Received(error, "MonitorErrorOnDesktop"))["Message"]);
            }
        }
    }
}
