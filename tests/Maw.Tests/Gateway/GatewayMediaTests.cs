/*
 * Runs the media features against the running Gateway: uploaded files, playlists and their
 * sharing, schedules, monitor tags, a PDF assigner and playback commands. Helpers connect an agent
 * with the desktop token and register a machine with one monitor, create playlists and post
 * schedules. Each test then watches the hub calls the agent receives, such as ScheduleUpdated,
 * HandlePlaylist, PlaylistChanged and CleanMonitors, and checks the HTTP statuses. Every test
 * registers its own machine address because the class shares one fixture and its data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Maw.Domain.Core.Entities;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Maw.Tests.Gateway
{
    /// <summary>Media files, playlists, schedules and playback through HTTP against the running Gateway.</summary>
    public class GatewayMediaTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// Given by xUnit once for the class; it provides the port, the HTTP client and helpers,
        /// the tokens, user creation and the run folder.
        /// </summary>
        private readonly GatewayFixture _gateway;

        public GatewayMediaTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        /// <summary>
        /// Upper bound for every wait on a hub call to the agent.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        /// <summary>Connects as the agent does and registers its machine with one monitor, "65537".</summary>
        private async Task<(HubConnection Connection, IHubProxy Proxy)> ConnectDesktopAsync(string address)
        {
            string token = (string)(await _gateway.TokenAsync("desktopToken", "admin@acme.test", GatewayFixture.Password)).Body["access_token"];
            // The connection is built directly, with the desktop token passed as the access_token
            // query value and the fixture's port on the loopback address.
            var connection = new HubConnection($"http://127.0.0.1:{_gateway.Port}/", new Dictionary<string, string> { ["access_token"] = token });
            // The proxy name must match the hub's name on the server, or invokes and pushed calls
            // would find no hub.
            var proxy = connection.CreateHubProxy("GatewayHub");
            // Start must complete before Invoke, because the proxy cannot send on a connection
            // that has not started.
            await connection.Start();
            await proxy.Invoke("RegisterToDesktopMachineGroup", new Machine
            {
                PhysicalAddress = address, Version = "1.0.0.0", Title = "Lobby",
                Monitors = new List<Monitor> { new Monitor { MachinePhysicalAddress = address, MonitorHandler = "65537", MonitorTitle = "Left", IsPrimary = true } },
            });
            return (connection, proxy);
        }

        /// <summary>
        /// Waits up to Wait for the first call recorded in the source and returns it; the test
        /// fails if no call arrives.
        /// </summary>
        private static async Task<JToken> ReceivedAsync(TaskCompletionSource<JToken> call)
        {
            Assert.True(await Task.WhenAny(call.Task, Task.Delay(Wait)) == call.Task, "the agent got no command");
            return call.Task.Result;
        }

        private async Task<int> CreatePlaylistAsync(string token, string title, string fileId = null)
        {
            // One item of type 1 that names the file, with a ten-second duration.
            var items = new[] { new { PlaylistItemType = 1, FileId = fileId, Title = "clip", TimeDuration = "00:00:10" } };
            // The items are sent only when a file id is given; otherwise PlaylistItems is null and
            // the playlist is created empty.
            var created = await _gateway.SendAsync(HttpMethod.Post, "api/Playlist", token, new { Title = title, IsRepeated = true, PlaylistItems = fileId == null ? null : items });
            // The response body goes into the failure message, so a refusal shows the server's
            // reason.
            Assert.True(200 == created.Status, created.Body?.ToString());
            return (int)created.Body["Id"];
        }

        /// <summary>
        /// Posts a schedule on monitor "65537". Recurrence defaults to 0 and RecurrenceEnd to null;
        /// callers pass 1 with an end date for a daily schedule.
        /// </summary>
        private Task<(int Status, JToken Body)> ScheduleAsync(string token, string address, int playlistId, DateTime start, DateTime end, int recurrence = 0, DateTime? recurrenceEnd = null) =>
            _gateway.SendAsync(HttpMethod.Post, "api/Schedule", token, new
            {
                Title = "morning", MachinePhysicalAddress = address, MonitorHandler = "65537", PlaylistId = playlistId,
                Start = start, End = end, Recurrence = recurrence, RecurrenceEnd = recurrenceEnd,
            });

        [Fact]
        public async Task AnUploadedFileIsListedAndDownloadedByItsId()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            var file = await _gateway.UploadAsync(token, "clip.mp4", "not really a video");
            string id = (string)file["Id"];
            // The stored name joins the stem, three underscores, the id and the extension, for
            // example clip___{id}.mp4, while Title keeps the uploaded name.
            Assert.Equal($"clip___{id}.mp4", (string)file["FileName"]);
            Assert.Equal("clip.mp4", (string)file["Title"]);
            // The duration reported for this upload is pinned to the value the server gives for
            // this content.
            Assert.Equal("00:00:07", (string)file["Duration"]);

            // The newest file is listed first, so the file just uploaded is at index 0.
            var recent = await _gateway.SendAsync(HttpMethod.Get, "api/File/GetRecentFiles?Count=5", token);
            Assert.Equal(id, (string)recent.Body[0]["Id"]);

            // the agent downloads with no more than the id
            var download = await _gateway.Client.GetAsync("api/File/GetFile/" + id);
            // The request is sent without any token.
            Assert.Equal(200, (int)download.StatusCode);
            // The ContentDisposition file name may be quoted, so the quotes are trimmed before
            // comparing.
            Assert.Equal($"clip___{id}.mp4", download.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.Equal("not really a video", await download.Content.ReadAsStringAsync());
            // An id that names no file gives 404.
            Assert.Equal(404, (int)(await _gateway.Client.GetAsync("api/File/GetFile/" + Guid.NewGuid())).StatusCode);
        }
    

        /// <summary>Tried as a new user would: upload, a playlist with the file, a schedule on a screen sent to the agent and in its sync package, the download, a start command.</summary>
        [Fact]
        public async Task AScheduledPlaylistReachesTheAgentWithItsFile()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            var (desktop, hub) = await ConnectDesktopAsync("0a0b0c0d0e0f");
            using (desktop)
            {
                // Both handlers are attached before the schedule and the start command that would
                // trigger them.
                var scheduleUpdated = new TaskCompletionSource<JToken>();
                hub.On<JToken>("ScheduleUpdated", p => scheduleUpdated.TrySetResult(p));
                var handlePlaylist = new TaskCompletionSource<JToken>();
                hub.On<JToken>("HandlePlaylist", p => handlePlaylist.TrySetResult(p));

                string fileId = (string)(await _gateway.UploadAsync(token, "intro.mp4", "frames"))["Id"];
                int playlistId = await CreatePlaylistAsync(token, "Lobby loop", fileId);
                var playlist = await _gateway.SendAsync(HttpMethod.Get, "api/Playlist/" + playlistId, token);
                // The playlist returns its item together with the file, named by the stored file
                // name.
                Assert.Equal($"intro___{fileId}.mp4", (string)playlist.Body["PlaylistItems"][0]["File"]["FileName"]);

                // The window runs from one hour before now to one hour after, so the schedule is
                // active at once.
                var scheduled = await ScheduleAsync(token, "0a0b0c0d0e0f", playlistId, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
                Assert.True(200 == scheduled.Status, scheduled.Body?.ToString());
                // The agent is told about the new schedule on its screen "65537", with
                // ScheduleActionType 0 and the playlist embedded.
                var created = await ReceivedAsync(scheduleUpdated);
                Assert.Equal("65537", (string)created["ScreenId"]);
                Assert.Equal(0, (int)created["ScheduleActionType"]);
                Assert.Equal(playlistId, (int)created["Schedule"]["Playlist"]["Id"]);

                // the agent's sync package carries the active schedule; it fetches the files that its items name
                string desktopToken = (string)(await _gateway.TokenAsync("desktopToken", "admin@acme.test", GatewayFixture.Password)).Body["access_token"];
                // The package is asked for with the desktop token, as the agent does.
                var package = await _gateway.SendAsync(HttpMethod.Get, "api/Machine/GetSynchDataAsync/0a0b0c0d0e0f", desktopToken);
                Assert.True(200 == package.Status, package.Body?.ToString());
                Assert.Equal("65537", (string)package.Body["MonitorProfiles"].Single()["MonitorHandler"]);
                // Single asserts exactly one active schedule and exactly one item in its playlist.
                var item = package.Body["ActiveSchedules"].Single()["Playlist"]["PlaylistItems"].Single();
                Assert.Equal($"intro___{fileId}.mp4", (string)item["File"]["FileName"]);
                Assert.Equal(1, (int)item["PlaylistItemType"]);
                // The file is fetched by the FileId taken from the package, without a token.
                var download = await _gateway.Client.GetAsync("api/File/GetFile/" + (string)item["FileId"]);
                Assert.Equal("frames", await download.Content.ReadAsStringAsync());

                var start = await _gateway.SendAsync(HttpMethod.Post, "api/Player/StartPlaylistOnMonitor", token,
                    new { MachinePhysicalAddress = "0a0b0c0d0e0f", MonitorHandler = "65537", PlaylistId = playlistId });
                Assert.True(200 == start.Status, start.Body?.ToString());
                // The start command reaches the agent with PlayerHandlingType 0 and carries the
                // playlist with its file id.
                var command = await ReceivedAsync(handlePlaylist);
                Assert.Equal(0, (int)command["PlayerHandlingType"]);
                Assert.Equal(fileId, (string)command["Playlist"]["PlaylistItems"][0]["FileId"]);

                // an edited playlist goes to the screens that run it; kept items keep their ids
                var playlistChanged = new TaskCompletionSource<JToken>();
                hub.On<JToken>("PlaylistChanged", p => playlistChanged.TrySetResult(p));
                // The items come from the earlier GET, so each kept item already carries its id;
                // that lets the update keep it instead of creating it again.
                var items = (JArray)playlist.Body["PlaylistItems"];
                // Type 2 item with a FullPath and no file id is appended after the kept video
                // item.
                items.Add(new JObject { ["PlaylistItemType"] = 2, ["Title"] = "clock", ["FullPath"] = "clock.exe" });
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Put, "api/Playlist", token, new { Id = playlistId, Title = "Lobby loop", PlaylistItems = items })).Status);
                var changed = await ReceivedAsync(playlistChanged);
                Assert.Equal("65537", (string)changed["ScreenId"]);
                // The kept first item has the same id after the update, and the new item follows
                // it.
                Assert.Equal((int)items[0]["Id"], (int)changed["Playlist"]["PlaylistItems"][0]["Id"]);
                Assert.Equal("clock", (string)changed["Playlist"]["PlaylistItems"][1]["Title"]);
            }
        }

        [Fact]
        public async Task OnlyTheOwnerChangesAPlaylistAndSharingShowsItToAnotherUser()
        {
            string admin = await _gateway.AccessTokenAsync("admin@acme.test");
            string editorId = _gateway.CreateUser("owner-rules@acme.test", "Editor");
            string editor = await _gateway.AccessTokenAsync("owner-rules@acme.test");
            int playlistId = await CreatePlaylistAsync(admin, "Shared loop");
            // Local helper that tells whether a playlist listing contains the playlist under test.
            bool Lists(JToken list) => list.Any(p => (int)p["Id"] == playlistId);

            // Before sharing, the editor does not see a playlist that the administrator owns.
            Assert.False(Lists((await _gateway.SendAsync(HttpMethod.Get, "api/Playlist", editor)).Body));
            var relation = new { UserId = editorId, PlaylistId = playlistId };
            // The editor may not share even with itself; only the administrator's request
            // succeeds.
            Assert.Equal(403, (await _gateway.SendAsync(HttpMethod.Post, "api/Admin/PlaylistManagement/SharePlaylistWithUser", editor, relation)).Status);
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Admin/PlaylistManagement/SharePlaylistWithUser", admin, relation)).Status);
            Assert.True(Lists((await _gateway.SendAsync(HttpMethod.Get, "api/Playlist", editor)).Body));
            var byUser = (await _gateway.SendAsync(HttpMethod.Get, "api/Admin/PlaylistManagement/UserPlaylistsByCompany", admin)).Body;
            // The per-user view marks the editor's only playlist as shared.
            Assert.True((bool)byUser.Single(u => (string)u["UserId"] == editorId)["Playlists"].Single()["IsShared"]);
            var byCompany = (await _gateway.SendAsync(HttpMethod.Get, "api/Admin/PlaylistManagement/PlaylistsByCompany", admin)).Body;
            // The company view names the administrator as the owner.
            Assert.Equal("admin@acme.test", (string)byCompany.Single(p => (int)p["Id"] == playlistId)["OwnerEmail"]);

            var update = new { Id = playlistId, Title = "Renamed", IsRepeated = false };
            // Sharing gives the editor sight of the playlist but no right to change or delete it.
            Assert.Equal(403, (await _gateway.SendAsync(HttpMethod.Put, "api/Playlist", editor, update)).Status);
            Assert.Equal(403, (await _gateway.SendAsync(HttpMethod.Delete, "api/Playlist/" + playlistId, editor)).Status);
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Put, "api/Playlist", admin, update)).Status);

            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Admin/PlaylistManagement/DiscardPlaylistFromUser", admin, relation)).Status);
            Assert.False(Lists((await _gateway.SendAsync(HttpMethod.Get, "api/Playlist", editor)).Body));
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Delete, "api/Playlist/" + playlistId, admin)).Status);
            // Deleting a playlist that is already deleted gives 410.
            Assert.Equal(410, (await _gateway.SendAsync(HttpMethod.Delete, "api/Playlist/" + playlistId, admin)).Status);
        }

        [Fact]
        public async Task OnlyActiveSchedulesGoToTheMachine()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            var (desktop, _) = await ConnectDesktopAsync("1a1b1c1d1e1f");
            using (desktop)
            {
                int playlistId = await CreatePlaylistAsync(token, "Activity");
                // now is captured once, so every schedule and the classification in ActiveAsync
                // use the same moment.
                var now = DateTime.Now;
                // A schedule whose end is before its start is refused with 400.
                Assert.Equal(400, (await ScheduleAsync(token, "1a1b1c1d1e1f", playlistId, now, now.AddHours(-1))).Status);
                // A machine address unknown to the user is refused with 403.
                Assert.Equal(403, (await ScheduleAsync(token, "ffffffffffff", playlistId, now, now.AddHours(1))).Status);
                await ScheduleAsync(token, "1a1b1c1d1e1f", playlistId, now.AddDays(-2), now.AddDays(-2).AddHours(1));          // over
                await ScheduleAsync(token, "1a1b1c1d1e1f", playlistId, now.AddDays(-2), now.AddDays(-2).AddHours(1), 1, now.AddDays(5)); // daily, still on
                await ScheduleAsync(token, "1a1b1c1d1e1f", playlistId, now.AddHours(1), now.AddHours(2));                    // to come

                // Each schedule is encoded as Recurrence times 10 plus 1 if it starts after now.
                // The daily one started two days ago gives 1*10+0 = 10, the one-off still to come
                // gives 0*10+1 = 1, and the finished one-off is not returned at all.
                async Task<int[]> ActiveAsync() => (await _gateway.SendAsync(HttpMethod.Get, "api/Schedule/GetByMachine?physicalAddress=1a1b1c1d1e1f", token))
                    .Body.Select(s => (int)s["Recurrence"] * 10 + ((DateTime)s["Start"] > now ? 1 : 0)).ToArray();
                Assert.Equal(new[] { 10, 1 }, await ActiveAsync());

                // With onlyActive=false all three schedules come back; the last one is taken as
                // the upcoming one-off created last.
                var all = (await _gateway.SendAsync(HttpMethod.Get, "api/Schedule/GetByMachine?physicalAddress=1a1b1c1d1e1f&onlyActive=false", token)).Body;
                int coming = (int)all.Last()["Id"];
                Assert.Equal(3, all.Count());
                // Turning the upcoming schedule off drops it from the active list, leaving only
                // the daily one; turning it on brings it back.
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Schedule/TurnOffSchedule/" + coming, token)).Status);
                Assert.Equal(new[] { 10 }, await ActiveAsync());
                await _gateway.SendAsync(HttpMethod.Post, "api/Schedule/TurnOnSchedule/" + coming, token);
                Assert.Equal(new[] { 10, 1 }, await ActiveAsync());

                // edited, found in a timeline window, removed
                var edited = new { Id = coming, Title = "later", MachinePhysicalAddress = "1a1b1c1d1e1f", MonitorHandler = "65537", PlaylistId = playlistId, Start = now.AddDays(3), End = now.AddDays(3).AddHours(1) };
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Put, "api/Schedule/UpdateSchedule", token, edited)).Status);
                // A window of one minute either side of the edited start finds the edited
                // schedule.
                var window = new { From = now.AddDays(3).AddMinutes(-1), To = now.AddDays(3).AddMinutes(1), PhysicalAddresses = new[] { "1a1b1c1d1e1f" } };
                // Only one-off schedules are kept, so a daily schedule that falls in the window
                // does not change the result.
                Assert.Equal(new[] { "later" }, (await _gateway.SendAsync(HttpMethod.Post, "api/Schedule/GetByTimelineRequest", token, window)).Body
                    .Where(x => (int)x["Recurrence"] == 0).Select(x => (string)x["Title"]));
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Delete, "api/Schedule/RemoveSchedule/" + coming, token)).Status);
                // Reading a removed schedule gives 410.
                Assert.Equal(410, (await _gateway.SendAsync(HttpMethod.Get, "api/Schedule/" + coming, token)).Status);

                // a daily showing counts on each day until it ends
                var tomorrow = (await _gateway.SendAsync(HttpMethod.Get, "api/Schedule/GetAllByDate?date=" + now.AddDays(1).ToString("yyyy-MM-dd"), token)).Body;
                // The daily schedule, which started two days ago and ends in five, is listed for
                // tomorrow's date.
                Assert.Equal(1, (int)tomorrow.Single(s => (string)s["MachinePhysicalAddress"] == "1a1b1c1d1e1f")["Recurrence"]);
            }
        }

        [Fact]
        public async Task MonitorTagsAreTheirOwnersAndMarkScreens()
        {
            string admin = await _gateway.AccessTokenAsync("admin@acme.test");
            _gateway.CreateUser("tagger@acme.test", "Editor");
            string editor = await _gateway.AccessTokenAsync("tagger@acme.test");
            var (desktop, _) = await ConnectDesktopAsync("2a2b2c2d2e2f");
            using (desktop)
            {
                // The editor creates the tag and so becomes its owner.
                var tag = (await _gateway.SendAsync(HttpMethod.Post, "api/MonitorTags", editor, new { Title = "Entrance" })).Body;
                var key = new { MonitorTagId = (int)tag["Id"], MachinePhysicalAddress = "2a2b2c2d2e2f", MonitorHandler = "65537" };
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/MonitorTags/assign-to-monitor", editor, key)).Status);
                var onScreen = (await _gateway.SendAsync(HttpMethod.Get, "api/MonitorTags/2a2b2c2d2e2f/65537", editor)).Body;
                Assert.Equal("Entrance", (string)onScreen.Single()["Title"]);
                // Even the administrator is refused with 403 when changing a tag that the editor
                // owns.
                Assert.Equal(403, (await _gateway.SendAsync(HttpMethod.Put, "api/MonitorTags", admin, new { Id = (int)tag["Id"], Title = "Mine" })).Status);
                var byUsers = (await _gateway.SendAsync(HttpMethod.Get, "api/Admin/monitor-tag-management/monitor-tags-by-users", admin)).Body;
                // The admin overview lists the editor's tags with the monitors they mark, here the
                // machine's address.
                Assert.Equal("2a2b2c2d2e2f", (string)byUsers.Single(u => (string)u["Email"] == "tagger@acme.test")["MonitorTags"][0]["Monitors"][0]["MachinePhysicalAddress"]);
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/MonitorTags/unassign-from-monitor", editor, key)).Status);
                // After unassigning, the screen has no tags.
                Assert.Empty((await _gateway.SendAsync(HttpMethod.Get, "api/MonitorTags/2a2b2c2d2e2f/65537", editor)).Body);
            }
        }
    

        [Fact]
        public async Task PdfAssignerPutsAPdfFromSapOnTheTaggedScreens()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            var (desktop, hub) = await ConnectDesktopAsync("3a3b3c3d3e3f");
            using (desktop)
            {
                var handlePlaylist = new TaskCompletionSource<JToken>();
                hub.On<JToken>("HandlePlaylist", p => handlePlaylist.TrySetResult(p));
                // The PDF goes to the assigner's own upload route, not to the general file upload.
                var uploaded = await _gateway.UploadAsync(token, "manual.pdf", "%PDF-1.4 manual", "api/pdf-assigner/upload-file");
                Assert.Equal("manual.pdf", (string)(await _gateway.SendAsync(HttpMethod.Get, "api/pdf-assigner/file-title/" + (string)uploaded["Id"], token)).Body);

                // The folder is created under the fixture's run folder, at root/App_Data/Sap, and
                // holds the document for material M100.
                string sapFolder = System.IO.Path.Combine(_gateway.RunFolder, "root", "App_Data", "Sap");
                System.IO.Directory.CreateDirectory(sapFolder);
                System.IO.File.WriteAllText(System.IO.Path.Combine(sapFolder, "M100.pdf"), "%PDF-1.4 M100");
                // Settings with wrong credentials are refused with 400; the right ones are stored.
                Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/pdf-assigner/update-settings", token, new { Username = "sap", Password = "wrong" })).Status);
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/pdf-assigner/update-settings", token, new { Username = "sap", Password = "sap" })).Status);
                var fetched = await _gateway.SendAsync(HttpMethod.Get, "api/pdf-assigner/call-sap-api?material=M100&cell=C1&physicalAddress=3a3b3c3d3e3f", token);
                Assert.True(fetched.Status == 200, fetched.Body.ToString());
                // The body is a path on disk whose file holds the document placed in the folder.
                Assert.Equal("%PDF-1.4 M100", System.IO.File.ReadAllText((string)fetched.Body));
                var missing = await _gateway.SendAsync(HttpMethod.Get, "api/pdf-assigner/call-sap-api?material=M404&cell=C1&physicalAddress=3a3b3c3d3e3f", token);
                Assert.Equal(400, missing.Status);
                // An unknown material gives 400 with a Message and no Exception field in the body.
                Assert.Null(missing.Body["Exception"]);
                Assert.NotNull((string)missing.Body["Message"]);
                var recent = (await _gateway.SendAsync(HttpMethod.Get, "api/pdf-assigner/recent-pdf", token)).Body;
                // The recent list is newest first: the fetched M100.pdf, then the uploaded
                // manual.pdf.
                Assert.Equal(new[] { "M100.pdf", "manual.pdf" }, recent.Select(f => (string)f["Title"]).ToArray());

                // The PDF playlist is built from recent[0], the fetched M100 document.
                var playlist = (await _gateway.SendAsync(HttpMethod.Post, "api/pdf-assigner/create-pdf-playlist", token, new { Title = "Line 1", FileId = (string)recent[0]["Id"] })).Body;
                var tag = (await _gateway.SendAsync(HttpMethod.Post, "api/MonitorTags", token, new { Title = "Line 1 screens" })).Body;
                await _gateway.SendAsync(HttpMethod.Post, "api/MonitorTags/assign-to-monitor", token, new { MonitorTagId = (int)tag["Id"], MachinePhysicalAddress = "3a3b3c3d3e3f", MonitorHandler = "65537" });
                // Monitor "99999" was never registered on this machine, so the recreate below
                // cannot reach it.
                await _gateway.SendAsync(HttpMethod.Post, "api/MonitorTags/assign-to-monitor", token, new { MonitorTagId = (int)tag["Id"], MachinePhysicalAddress = "3a3b3c3d3e3f", MonitorHandler = "99999" });
                var missed = (await _gateway.SendAsync(HttpMethod.Put, "api/pdf-assigner/recreate-playlists", token, new { PdfPlaylistId = (int)playlist["Id"], MonitorTagIds = new[] { (int)tag["Id"] } })).Body;
                // The response lists only the monitors that could not be reached, here "99999".
                Assert.Equal("99999", (string)missed.Single()["MonitorHandler"]);
                var command = await ReceivedAsync(handlePlaylist);
                // The registered monitor gets a HandlePlaylist whose single item is the PDF.
                Assert.Equal("65537", (string)command["ScreenId"]);
                Assert.Equal((string)recent[0]["Id"], (string)command["Playlist"]["PlaylistItems"].Single()["FileId"]);
                Assert.Equal((int)playlist["Id"], (int)(await _gateway.SendAsync(HttpMethod.Get, "api/pdf-assigner/pdf-playlists-by-current-user", token)).Body.Single()["Id"]);

                _gateway.CreateUser("no-pdf@acme.test", "Editor");
                // A user with the Editor role who has no PDF access is refused the recent list
                // with 403.
                Assert.Equal(403, (await _gateway.SendAsync(HttpMethod.Get, "api/pdf-assigner/recent-pdf", await _gateway.AccessTokenAsync("no-pdf@acme.test"))).Status);
            }
        }
    

        [Fact]
        public async Task PlaybackCommandsReachTheScreen()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            var (desktop, hub) = await ConnectDesktopAsync("4a4b4c4d4e4f");
            using (desktop)
            {
                // A BlockingCollection keeps every HandlePlaylist call in arrival order, since
                // five are expected and a single source would keep only the first.
                var commands = new System.Collections.Concurrent.BlockingCollection<JToken>();
                hub.On<JToken>("HandlePlaylist", p => commands.Add(p));
                var cleaned = new TaskCompletionSource<JToken>();
                hub.On<JToken>("CleanMonitors", p => cleaned.TrySetResult(p));
                int playlistId = await CreatePlaylistAsync(token, "Assigned");
                var key = new { MachinePhysicalAddress = "4a4b4c4d4e4f", MonitorHandler = "65537" };

                // AssignAndPlay sends the first command, of type 0, which carries the playlist.
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Monitor/AssignAndPlay", token, new { PlaylistId = playlistId, Keys = new[] { key } })).Status);
                // Each route is paired with the PlayerHandlingType the agent should see; all four
                // use the same monitor key as the body.
                foreach (var (route, type) in new[] { ("ForwardOnMonitor", 2), ("BackwardOnMonitor", 3), ("RefreshContentOnMonitor", 4), ("StopPlaylistOnMonitor", 1) })
                    Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Player/" + route, token, key)).Status);
                // Takes five commands, waiting up to Wait for each, and fails if one is missing.
                var received = Enumerable.Range(0, 5).Select(_ => { Assert.True(commands.TryTake(out var c, Wait), "the agent got no command"); return c; }).ToList();
                // The commands arrive in the order they were sent: 0, then 2, 3, 4 and 1.
                Assert.Equal(new[] { 0, 2, 3, 4, 1 }, received.Select(c => (int)c["PlayerHandlingType"]).ToArray());
                Assert.All(received, c => Assert.Equal("65537", (string)c["ScreenId"]));
                Assert.Equal(playlistId, (int)received.Single(c => (int)c["PlayerHandlingType"] == 0)["Playlist"]["Id"]);

                await _gateway.SendAsync(HttpMethod.Post, "api/Player/CleanMonitor", token, new { MachinePhysicalAddress = "4a4b4c4d4e4f", MonitorHandlers = new[] { "65537" } });
                // CleanMonitors carries the list of handlers; its first entry is the cleaned
                // monitor.
                Assert.Equal("65537", (string)(await ReceivedAsync(cleaned))[0]);
                // A machine address that the user does not have is refused with 403.
                Assert.Equal(403, (await _gateway.SendAsync(HttpMethod.Post, "api/Player/StopPlaylistOnMonitor", token, new { MachinePhysicalAddress = "ffffffffffff", MonitorHandler = "1" })).Status);
            }
        }
    }
}
