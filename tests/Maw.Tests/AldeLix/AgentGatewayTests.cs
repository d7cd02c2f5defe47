/*
 * Drives the agent's login, linking and command handling against a live gateway that is shared by
 * all tests in the class. Each test first writes agent settings that point at a port, either the
 * gateway's or an unused one, and then calls the agent's static managers. Login covers a good
 * account, each refusal, and an absent server. The linking test has the agent register its
 * screens, then acts as the web side, over both REST and a hub connection, to start and stop a
 * playlist, rename the screen and the location, fetch a snapshot and ask for local launchers,
 * waiting on the agent after each step.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using AldeLix.Services.Auth;
using AldeLix.Services.Singletones;
using AldeLix.Services.Singletones.SettingsService;
using Maw.Domain.Core.Enumerations;
using Maw.Tests.Gateway;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using Errors = AldeLix.Constants.AuthenticationConstants.ErrorMessages;

namespace Maw.Tests.AldeLix
{
    /// <summary>The agent's own classes against the Gateway started as its README starts it.</summary>
    public class AgentGatewayTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// One gateway fixture serves every test in the class, so accounts made by one test remain
        /// for the others.
        /// </summary>
        private readonly GatewayFixture _gateway;

        public AgentGatewayTests(GatewayFixture gateway) => _gateway = gateway;

        /// <summary>
        /// The snapshot interval of 1 makes a screen image reach the gateway quickly, and the
        /// reconnect interval of 3600 keeps a reconnect from starting during the test.
        /// </summary>
        private void EnterAgent(int port) =>
            AgentSandbox.Enter($"{{\"GatewayIp\":\"127.0.0.1\",\"GatewayPort\":{port},\"HubName\":\"GatewayHub\",\"LocationName\":\"Lobby\",\"ReconnectInterval\":3600,\"SnapshotInterval\":1}}");

        [Fact]
        public async Task The_login_box_logs_in_on_desktopToken_registers_and_shows_each_refusal()
        {
            EnterAgent(_gateway.Port);
            var login = await AuthenticationManager.Login("admin@acme.test", GatewayFixture.Password);
            Assert.True(login.Success, login.Error);
            // The token's expiry must be at least an hour and at most thirty days away from the
            // moment of login.
            Assert.InRange(login.Token.ExpiresAt, DateTime.Now.AddHours(1), DateTime.Now.AddDays(30));

            Assert.Equal(Errors.InvalidUsernameOrPassword, (await AuthenticationManager.Login("nobody@acme.test", "x")).Error);
            _gateway.CreateUser("off@acme.test", "Administrator", AccountStatus.Disabled);
            Assert.Equal(Errors.AccountWasDisabled, (await AuthenticationManager.Login("off@acme.test", GatewayFixture.Password)).Error);
            // The account is made active and then switched off in the database, which the agent
            // reports as deleted rather than as disabled.
            _gateway.Execute("UPDATE \"AspNetUsers\" SET \"IsActive\" = false WHERE \"Id\" = @id", new { id = _gateway.CreateUser("gone@acme.test", "Administrator") });
            Assert.Equal(Errors.AccountWasDeleted, (await AuthenticationManager.Login("gone@acme.test", GatewayFixture.Password)).Error);

            // a registered account has no role yet: the desktop endpoint, for administrators, refuses it
            Assert.True((await AuthenticationManager.Register("new@acme.test", "Secret3!", "Secret3!")).Success);
            // Registration fails when the password and its confirmation differ.
            Assert.False((await AuthenticationManager.Register("other@acme.test", "Secret3!", "Secret4!")).Success);
            Assert.Equal(string.Format(Errors.SomeErrorOccured, "You don't have permission to login"), (await AuthenticationManager.Login("new@acme.test", "Secret3!")).Error);

            // A fresh free port has no listener, so the login reaches no server and reports the
            // server as unavailable.
            EnterAgent(TestSupport.FreePort());
            Assert.Equal(Errors.ServerIsNotAvailable, (await AuthenticationManager.Login("admin@acme.test", GatewayFixture.Password)).Error);
        }

        [Fact]
        public async Task The_agent_links_registers_its_screens_and_acts_on_the_web_side_s_commands()
        {
            EnterAgent(_gateway.Port);
            var login = await AuthenticationManager.Login("admin@acme.test", GatewayFixture.Password);
            // The agent needs a stored token for the calls it makes on its own once Init runs.
            new TokenManager().RefreshToken(login.Token);
            // A separate web token lets the test call the gateway's API as the web side.
            string web = await _gateway.AccessTokenAsync("admin@acme.test");
            // a file that the gateway does not have (404) fails its download
            Assert.Throws<System.Net.WebException>(() => ServerInteractionProvider.FetchFileFromServer(
                new Maw.Domain.Core.Entities.PlaylistItem { FileId = Guid.NewGuid().ToString(), File = new Maw.Domain.Core.Entities.MediaFile { FileName = "gone.mp4" } }));

            // The upload's content, "frames", is compared with the agent's downloaded copy further
            // down.
            var file = await _gateway.UploadAsync(web, "intro.mp4", "frames");
            // The item runs a shell that sleeps for 60 s, so a real process with a PID exists to
            // be checked and later stopped; its ten-minute duration keeps the player from moving
            // on first.
            var item = new { PlaylistItemType = 1, FileId = (string)file["Id"], Title = "clip", FullPath = "/bin/sh", Parameters = "-c \"sleep 60\"", TimeDuration = "00:10:00" };
            var playlist = (await _gateway.SendAsync(HttpMethod.Post, "api/Playlist", web, new { Title = "Lobby loop", IsRepeated = true, PlaylistItems = new[] { item } })).Body;
            int playlistId = (int)playlist["Id"];

            SetupService.Instance.Init(false);
            // Init's control gave this thread a WinForms context that no loop pumps here (see AgentSandbox.Enter)
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                // Init must have reached the gateway before the machine and its monitors can be
                // read from the API.
                Assert.True(SetupService.IsServerAvailable);
                var screen = ScreenManager.ScreenInfoList[0];
                var machine = (await _gateway.SendAsync(HttpMethod.Get, "api/Machine", web)).Body.Single();
                string address = (string)machine["PhysicalAddress"];
                var monitor = machine["Monitors"].Single();
                // The gateway keys each monitor by the agent's screen ID, and that pair is then
                // used to address player and title commands.
                Assert.Equal(screen.ScreenID, (string)monitor["MonitorHandler"]);
                // the screen is named with its number, as Mono gives it ("Display 0"), so each screen has its own identity
                Assert.Equal(System.Windows.Forms.Screen.AllScreens[0].DeviceName, (string)monitor["MonitorTitle"]);
                var key = new { MachinePhysicalAddress = address, MonitorHandler = screen.ScreenID };

                // This connection is the web side's own hub link, separate from the agent's
                // connection.
                var (connection, hub) = await _gateway.ConnectAsync(web);
                using (connection)
                {
                    // a player start: the file that the item names is fetched, then its program runs on the screen
                    var frame = new TaskCompletionSource<JObject>();
                    // Only frames for this playlist complete the wait; frames about other
                    // playlists are ignored.
                    hub.On<JObject>("GetServerUpdate", f => { if ((int?)f["PlaylistId"] == playlistId) frame.TrySetResult(f); });
                    // Joining the monitor's group is what routes that screen's updates to this
                    // connection.
                    await hub.Invoke("RegisterToWebMonitorGroup", screen.ScreenID, address);
                    Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Player/StartPlaylistOnMonitor", web, new { key.MachinePhysicalAddress, key.MonitorHandler, PlaylistId = playlistId })).Status);
                    // Polls until the screen's current app has a process ID, which shows that the
                    // start command reached the agent and the program was launched.
                    Assert.True(AgentSandbox.WaitFor(() => screen.ContentManager?.CurrentApp?.PID != null));
                    Assert.Equal("frames", File.ReadAllText(Path.Combine(DirectoryHelper.GetPlaylistDataFilesPath(), (string)file["FileName"])));
                    // the web's frames of the screen name the playlist and the item that plays
                    var shown = await GatewayFixture.Received(frame, "GetServerUpdate");
                    Assert.Equal(("Lobby loop", "clip", (int)playlist["PlaylistItems"][0]["Id"]),
                        ((string)shown["PlaylistTitle"], (string)shown["ApplicationTitle"], (int)shown["ApplicationId"]));
                    int pid = screen.ContentManager.CurrentApp.PID.Value;
                    Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Player/StopPlaylistOnMonitor", web, key)).Status);
                    // The process recorded before the stop must be gone, so the stop ends the
                    // program rather than only the playlist state.
                    Assert.True(AgentSandbox.WaitFor(() => !AgentSandbox.Running(pid)));

                    // the screen's profile, the location's name, the snapshots and the local launchers
                    await _gateway.SendAsync(HttpMethod.Post, "api/Monitor/UpdateMonitorTitle", web, new { key.MachinePhysicalAddress, key.MonitorHandler, MonitorTitle = "Front window" });
                    Assert.True(AgentSandbox.WaitFor(() => screen.Name == "Front window"));
                    await _gateway.SendAsync(HttpMethod.Post, $"api/Client/ClientService/rename-location?machineAddress={address}&newLocationName=Hall", web);
                    // Both sides must change: the agent's saved location name and the machine
                    // title that the gateway returns.
                    Assert.True(AgentSandbox.WaitFor(() => SettingsService.Instance.Config.LocationName == "Hall"
                        && (string)_gateway.SendAsync(HttpMethod.Get, "api/Machine", web).Result.Body.Single()["Title"] == "Hall"));
                    // The gateway caches snapshots under the machine address and the screen ID
                    // joined by an underscore.
                    var snapshot = await _gateway.Client.GetAsync($"ImageCache/Get?key={address}_{screen.ScreenID}");
                    Assert.StartsWith("image/", snapshot.Content.Headers.ContentType?.MediaType);

                    var launchers = new TaskCompletionSource<JToken>();
                    hub.On<JToken>("LocalDataFetched", l => launchers.TrySetResult(l));
                    await hub.Invoke("TriggerFetchingLocalData", address);
                    // The launchers answer must arrive as a JSON array, even when it is empty.
                    Assert.IsType<JArray>(await GatewayFixture.Received(launchers, "LocalDataFetched"));
                }
            }
            finally
            {
                // Disconnecting the agent's connection keeps it from staying open after this test.
                SignalRService.Connection.Disconnect();
            }
        }
    }
}
