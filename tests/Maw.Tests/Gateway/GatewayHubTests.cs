/*
 * Drives the running Gateway end to end through its SignalR hub and its HTTP routes, using an
 * agent connection and a web connection opened from the shared GatewayFixture. Each test first
 * registers a machine through RegisterToDesktopMachineGroup. It then waits, through
 * TaskCompletionSource handlers, for the calls that the hub or an HTTP route should push to the
 * other side, and fails if a call does not arrive within Wait. Every handler is attached before
 * the invoke or post that triggers it, so a call pushed at once is not missed. Each test uses its
 * own physical address because every test in the class shares the fixture and its database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Maw.Common.Domain.Enums;
using Maw.Domain.Core.Entities;
using Maw.Web.Data;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Maw.Tests.Gateway
{
    /// <summary>The desktop agent's link: the hub, the machines and monitors it stores, the realtime calls, the snapshot cache.</summary>
    public class GatewayHubTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// Upper bound for every wait on a pushed hub call; when the delay task wins the race, the
        /// assertion fails with the call's name in its message.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Given by xUnit once for the whole class; it supplies the tokens, the hub connections,
        /// the HTTP client, the connection string and the administrator's id used below.
        /// </summary>
        private readonly GatewayFixture _gateway;

        public GatewayHubTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        /// <summary>
        /// Builds the machine an agent reports: two monitors with handlers "65537" and "65539", the
        /// first marked primary, and each carrying the machine's address so the stored monitor rows
        /// point back to that machine.
        /// </summary>
        private static Machine NewMachine(string address) => new Machine
        {
            PhysicalAddress = address, Version = "1.0.0.0", Title = "Lobby",
            Monitors = new List<Monitor>
            {
                new Monitor { MachinePhysicalAddress = address, MonitorHandler = "65537", MonitorTitle = "Left", IsPrimary = true },
                new Monitor { MachinePhysicalAddress = address, MonitorHandler = "65539", MonitorTitle = "Right" },
            },
        };

        [Fact]
        public async Task DesktopRegistersItsMachineAndAnswersTheWebTrigger()
        {
            // The desktop token comes from TokenAsync with "desktopToken" and the fixture's
            // password, and is read from the access_token field of the JSON body. The web side
            // gets its token from AccessTokenAsync for the same user.
            string desktopToken = (string)(await _gateway.TokenAsync("desktopToken", "admin@acme.test", GatewayFixture.Password)).Body["access_token"];
            string webToken = await _gateway.AccessTokenAsync("admin@acme.test");
            // ConnectAsync returns the connection and its hub proxy as a tuple; the connection is
            // disposed by the using blocks below, which closes it at the end of the test.
            var (web, webHub) = await _gateway.ConnectAsync(webToken);
            var (desktop, desktopHub) = await _gateway.ConnectAsync(desktopToken);
            using (web)
            using (desktop)
            {
                // Every handler completes its source with TrySetResult, so a second call of the
                // same name is ignored rather than throwing.
                var screenCacheChanged = new TaskCompletionSource<bool>();
                webHub.On("ScreenCacheChanged", () => screenCacheChanged.TrySetResult(true));
                var fetchLocalData = new TaskCompletionSource<string>();
                desktopHub.On<string>("FetchLocalData", id => fetchLocalData.TrySetResult(id));
                // The web connection joins its user's group before the desktop registers, so that
                // the ScreenCacheChanged raised by the registration can reach it.
                await webHub.Invoke("RegisterToWebUserGroup");

                await desktopHub.Invoke("RegisterToDesktopMachineGroup", NewMachine("a1b2c3d4e5f6"));
                // Task.WhenAny returns whichever task finishes first; it equals the source's task
                // only if the pushed call beat the 30-second delay.
                Assert.True(await Task.WhenAny(screenCacheChanged.Task, Task.Delay(Wait)) == screenCacheChanged.Task, "ScreenCacheChanged not received");

                using (var db = new ApplicationDbContext(_gateway.ConnectionString))
                {
                    // The stored rows are read directly with Dapper on the context's connection to
                    // prove that the machine is owned by the administrator whose desktop token
                    // registered it.
                    Assert.Equal(_gateway.AdminId, db.Database.Connection.QuerySingle<string>("SELECT \"UserId\" FROM \"Machines\" WHERE \"PhysicalAddress\" = 'a1b2c3d4e5f6'"));
                    // ORDER BY 1 sorts on the single selected column, so the comparison with the
                    // expected array does not depend on the order in which the monitors were
                    // inserted.
                    Assert.Equal(new[] { "65537", "65539" }, db.Database.Connection.Query<string>(
                        "SELECT \"MonitorHandler\" FROM \"Monitors\" WHERE \"MachinePhysicalAddress\" = 'a1b2c3d4e5f6' ORDER BY 1"));
                }

                // The web connection asks for the local data of a machine given by its address;
                // the agent should receive the asking connection's id, so it knows whom to answer.
                await webHub.Invoke("TriggerFetchingLocalData", "a1b2c3d4e5f6");
                Assert.True(await Task.WhenAny(fetchLocalData.Task, Task.Delay(Wait)) == fetchLocalData.Task, "FetchLocalData not received");
                // Result does not block here because the assertion above proved the task had
                // already completed.
                Assert.Equal(web.ConnectionId, fetchLocalData.Task.Result);
            }
        }
        [Fact]
        public async Task SnapshotPostedReachesTheScreensViewersAndIsServedAsJpeg()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            var (desktop, desktopHub) = await _gateway.ConnectAsync(token);
            var (web, webHub) = await _gateway.ConnectAsync(token);
            using (desktop)
            using (web)
            {
                // Both connections use the same administrator token, so the viewer belongs to the
                // machine owner's side.
                await desktopHub.Invoke("RegisterToDesktopMachineGroup", NewMachine("0a0b0c0d0e0f"));
                var frame = new TaskCompletionSource<JObject>();
                webHub.On<JObject>("GetServerUpdate", f => frame.TrySetResult(f));
                var fetchMachineData = new TaskCompletionSource<string>();
                desktopHub.On<string>("FetchMachineData", id => fetchMachineData.TrySetResult(id));
                // Joins the viewers of monitor "65539" on this machine, so a snapshot posted for
                // that screen is pushed to this connection as GetServerUpdate.
                await webHub.Invoke("RegisterToWebMonitorGroup", "65539", "0a0b0c0d0e0f");

                string image;
                // A 4 by 3 bitmap saved as PNG and base64-encoded gives a small screen image,
                // whose size can be checked again after the server serves it back.
                using (var bitmap = new Bitmap(4, 3))
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    image = Convert.ToBase64String(stream.ToArray());
                }
                // The anonymous object is sent as the JSON body; its ScreenId matches the monitor
                // that the web connection joined, which makes the push reach it.
                var posted = await _gateway.SendAsync(HttpMethod.Post, "ImageCache/Post", token, new
                {
                    MachinePhysicalAddress = "0a0b0c0d0e0f", MachineName = "Lobby",
                    Screens = new[] { new { Image = image, ScreenId = "65539", ScreenIndex = 1, IsPrimary = true } },
                });
                Assert.Equal(200, posted.Status);
                Assert.True(await Task.WhenAny(frame.Task, Task.Delay(Wait)) == frame.Task, "GetServerUpdate not received");
                Assert.Equal("65539", (string)frame.Task.Result["MonitorHandler"]);
                string url = (string)frame.Task.Result["ImageUrl"];
                // The cache key is the machine address, an underscore and the monitor handler, for
                // example 0a0b0c0d0e0f_65539. The v value is not fixed by the test, so only the
                // prefix is compared.
                Assert.StartsWith("/ImageCache/Get?key=0a0b0c0d0e0f_65539&v=", url);

                // The leading slash is trimmed so that the path is resolved relative to the
                // client's base address.
                var response = await _gateway.Client.GetAsync(url.TrimStart('/'));
                // The media type is checked as image/jpg even though a PNG was posted; the decoded
                // bitmap must still be 4 by 3.
                Assert.Equal("image/jpg", response.Content.Headers.ContentType.MediaType);
                using (var served = new Bitmap(await response.Content.ReadAsStreamAsync()))
                    Assert.Equal(new Size(4, 3), served.Size);
                // GetByteArrayAsync throws on a non-success status, so passing here means an
                // unknown key gives a success with an empty body, not an error code.
                Assert.Empty(await _gateway.Client.GetByteArrayAsync("ImageCache/Get?key=unknown"));
                // a screen that does not decode is refused, and the batch's other screens are still kept
                var bad = await _gateway.SendAsync(HttpMethod.Post, "ImageCache/Post", token, new
                {
                    MachinePhysicalAddress = "0a0b0c0d0e0f", Screens = new[] { new { Image = "not base64", ScreenId = "65539" }, new { Image = image, ScreenId = "65537" } },
                });
                // One undecodable screen makes the whole response 400.
                Assert.Equal(400, bad.Status);
                // The good screen of the same failed batch, "65537", is still cached under its own
                // key.
                Assert.NotEmpty(await _gateway.Client.GetByteArrayAsync("ImageCache/Get?key=0a0b0c0d0e0f_65537"));

                // The machine has posted lately, so it counts as active: the web trigger reaches it.
                await webHub.Invoke("TriggerFetchingMachineData");
                // Without the snapshot posted above, the machine would not count as active and
                // this trigger would not be expected to reach it.
                Assert.True(await Task.WhenAny(fetchMachineData.Task, Task.Delay(Wait)) == fetchMachineData.Task, "FetchMachineData not received");
                // The agent is handed the id of the web connection that triggered the fetch.
                Assert.Equal(web.ConnectionId, fetchMachineData.Task.Result);
            }
        }

        /// <summary>Connects an agent of the administrator and registers its machine; returns it with a queue of the server calls it listens to.</summary>
        private async Task<(HubConnection Connection, IHubProxy Proxy)> RegisterDesktopAsync(string address, string token)
        {
            // The tuple from ConnectAsync is returned as it is after registration, so callers
            // deconstruct it just as they would a plain connection.
            var desktop = await _gateway.ConnectAsync(token);
            await desktop.Proxy.Invoke("RegisterToDesktopMachineGroup", NewMachine(address));
            return desktop;
        }

        [Fact]
        public async Task ClientServiceCommandsReachTheAgentAndItsDataReachesTheAskingViewer()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            // The machine is registered before the web connection opens, so no registration push
            // is awaited in this test.
            var (desktop, desktopHub) = await RegisterDesktopAsync("1a2b3c4d5e6f", token);
            var (web, webHub) = await _gateway.ConnectAsync(token);
            using (desktop)
            using (web)
            {
                var restart = new TaskCompletionSource<bool>();
                desktopHub.On("Restart", () => restart.TrySetResult(true));
                var rename = new TaskCompletionSource<string>();
                desktopHub.On<string>("RenameLocation", name => rename.TrySetResult(name));
                var machineData = new TaskCompletionSource<JObject>();
                webHub.On<JObject>("MachineDataFetched", data => machineData.TrySetResult(data));

                // The body is the array of machine addresses the restart applies to; the route
                // answers 200 and the agent should get a parameterless Restart.
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Client/ClientService/restart", token, new[] { "1a2b3c4d5e6f" })).Status);
                // Received awaits the source's task and gives back its result; the name is the
                // call being waited for.
                await GatewayFixture.Received(restart, "Restart");
                // An update with no link given comes from the Gateway's own installer; a link reaches the agent as Store, whose address it fetches.
                var update = new TaskCompletionSource<string>();
                // The handler drops the version and joins the source with the link, separated by a
                // space, so one string checks both arguments.
                desktopHub.On<string, ClientInstallerSources, string>("UpdateClient", (version, source, link) => update.TrySetResult(source + " " + link));
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Client/ClientService/update-clients", token, new[] { "1a2b3c4d5e6f" })).Status);
                // With no link given, the link is null or empty, so the expected text is the enum
                // name Gateway followed by a single trailing space.
                Assert.Equal(ClientInstallerSources.Gateway + " ", await GatewayFixture.Received(update, "UpdateClient"));
                // A fresh source is needed because the first one has already completed, and
                // TrySetResult would ignore the second UpdateClient.
                update = new TaskCompletionSource<string>();
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Client/ClientService/update-clients?source=http://127.0.0.1/AldeLixSetup.msi", token, new[] { "1a2b3c4d5e6f" })).Status);
                Assert.Equal(ClientInstallerSources.Store + " http://127.0.0.1/AldeLixSetup.msi", await GatewayFixture.Received(update, "UpdateClient"));
                // This route takes both the address and the new name from the query string and
                // sends no body.
                var renamed = await _gateway.SendAsync(HttpMethod.Post, "api/Client/ClientService/rename-location?machineAddress=1a2b3c4d5e6f&newLocationName=Hall", token);
                Assert.Equal(200, renamed.Status);
                Assert.Equal("Hall", await GatewayFixture.Received(rename, "RenameLocation"));

                // The agent answers a viewer's request on the route it uses, with the viewer's connection id.
                var posted = await _gateway.SendAsync(HttpMethod.Post, "api/Client/ClientService/GetMachineData/" + web.ConnectionId, token, new { MachineName = "LOBBY-PC", ProcessorCount = 4 });
                Assert.Equal(200, posted.Status);
                Assert.Equal("LOBBY-PC", (string)(await GatewayFixture.Received(machineData, "MachineDataFetched"))["MachineName"]);

                // The agent's update progress reaches the users who see the machine.
                var progress = new TaskCompletionSource<string>();
                webHub.On<string, int>("ClientUpdatePercentage", (mac, percentage) => progress.TrySetResult(mac + " " + percentage));
                // The viewer joins its user group only now, just before the progress notice that
                // is pushed to that group.
                await webHub.Invoke("RegisterToWebUserGroup");
                // Address and percentage travel in the query string; the handler formats them as
                // "1a2b3c4d5e6f 40".
                await _gateway.SendAsync(HttpMethod.Post, "api/Client/ClientService/notify-web-client-with-update-percentage?macAddress=1a2b3c4d5e6f&percentage=40", token);
                Assert.Equal("1a2b3c4d5e6f 40", await GatewayFixture.Received(progress, "ClientUpdatePercentage"));

                // The schedule round trip: the viewer asks through the hub, the agent answers on GetScheduleData.
                var fetchSchedule = new TaskCompletionSource<string>();
                desktopHub.On<string>("FetchScheduleData", id => fetchSchedule.TrySetResult(id));
                var scheduleData = new TaskCompletionSource<bool>();
                webHub.On<JObject>("ScheduleDataFetched", data => scheduleData.TrySetResult(true));
                await webHub.Invoke("TriggerScheduleData", "1a2b3c4d5e6f");
                // The id the agent receives is the id of the viewer's connection, and it is posted
                // back unchanged in the route below.
                string viewer = await GatewayFixture.Received(fetchSchedule, "FetchScheduleData");
                // An empty object is enough as the body; the test only checks that
                // ScheduleDataFetched reaches the viewer.
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Client/ClientService/GetScheduleData/" + viewer, token, new { })).Status);
                await GatewayFixture.Received(scheduleData, "ScheduleDataFetched");

                var all = await _gateway.SendAsync(HttpMethod.Get, "api/Client/ClientService/GetData", token);
                // GetData lists the user's machines; the earlier rename-location has stored "Hall"
                // as this machine's LocationName.
                Assert.Equal("Hall", (string)all.Body.Single(m => (string)m["PhysicalAddress"] == "1a2b3c4d5e6f")["LocationName"]);

                // A machine that has posted no snapshot lately counts as inactive and may be deleted.
                await _gateway.SendAsync(HttpMethod.Post, "api/Client/ClientService/delete-inactive", token, new[] { "1a2b3c4d5e6f" });
                // This machine has never posted a snapshot, so delete-inactive removes it and it
                // drops out of the listing.
                all = await _gateway.SendAsync(HttpMethod.Get, "api/Client/ClientService/GetData", token);
                Assert.DoesNotContain(all.Body, m => (string)m["PhysicalAddress"] == "1a2b3c4d5e6f");
            }
        }

        [Fact]
        public async Task InstallerUploadedIsDownloadedByTheAgent()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            // 410 before any installer has been uploaded; only this test uploads one in the
            // class's fixture.
            Assert.Equal(410, (await _gateway.SendAsync(HttpMethod.Get, "api/Client/ClientService/Download-client", token)).Status);
            // Multipart form with a field named "file" that carries four bytes and an installer
            // file name.
            var upload = new HttpRequestMessage(HttpMethod.Post, "api/Client/ClientService/Upload-client")
            {
                Content = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3, 4 }), "file", "AldeLixSetup.msi" } },
            };
            // The raw request gets its bearer token header added by hand because it is sent
            // through the plain HttpClient.
            upload.Headers.Add("Authorization", "Bearer " + token);
            Assert.Equal(200, (int)(await _gateway.Client.SendAsync(upload)).StatusCode);
            var download = new HttpRequestMessage(HttpMethod.Get, "api/Client/ClientService/Download-client");
            download.Headers.Add("Authorization", "Bearer " + token);
            // The bytes downloaded by the agent are exactly the bytes uploaded.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, await (await _gateway.Client.SendAsync(download)).Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task RemoteControlCommandsGoToTheDesktopAndItsFramesToTheController()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            var (desktop, desktopHub) = await RegisterDesktopAsync("2a2b3c4d5e6f", token);
            var (web, webHub) = await _gateway.ConnectAsync(token);
            using (desktop)
            using (web)
            {
                var connect = new TaskCompletionSource<string>();
                // The handler writes handler, height x width and the connect flag into one string,
                // so the order of the parameters is checked in a single comparison.
                desktopHub.On<string, int, int, bool>("ConnectToDesktopForRemoteControl", (handler, height, width, isConnect) => connect.TrySetResult($"{handler} {height}x{width} {isConnect}"));
                var click = new TaskCompletionSource<string>();
                desktopHub.On<int, int, int>("SetClickEvent", (type, x, y) => click.TrySetResult($"{type} {x} {y}"));
                var frame = new TaskCompletionSource<string>();
                webHub.On<string>("ReceiveRemoteControlStream", f => frame.TrySetResult(f));

                var connected = await _gateway.SendAsync(HttpMethod.Post, "api/RemoteControl/connect-to-machine", token,
                    new { PhysicalAddress = "2a2b3c4d5e6f", MonitorHandler = "65537", ShowAreaHeight = 600, ShowAreaWidth = 800 });
                Assert.Equal(200, connected.Status);
                // ShowAreaHeight 600 arrives as height and ShowAreaWidth 800 as width, and the
                // connect flag is true.
                Assert.Equal("65537 600x800 True", await GatewayFixture.Received(connect, "ConnectToDesktopForRemoteControl"));
                // The click carries only its type and its coordinates; it reaches the desktop that
                // the connect call chose.
                await _gateway.SendAsync(HttpMethod.Post, "api/RemoteControl/click-remote-desktop", token, new { ClickType = 1, X = 10, Y = 20 });
                Assert.Equal("1 10 20", await GatewayFixture.Received(click, "SetClickEvent"));

                // The viewer joins the machine's remote-control group; the desktop's frame is then
                // sent to that group and not back to the desktop.
                await webHub.Invoke("AddRemoteControlGroup", "2a2b3c4d5e6f");
                await desktopHub.Invoke("RemoteControlStreaming", "frame-1", "2a2b3c4d5e6f");
                Assert.Equal("frame-1", await GatewayFixture.Received(frame, "ReceiveRemoteControlStream"));
            }

            // A user of another company may not reach the machine.
            _gateway.CreateUser("other@rival.test", "Administrator");
            // Clearing CompanyId puts the new administrator outside the company that owns the
            // machine.
            _gateway.Execute("UPDATE \"AspNetUsers\" SET \"CompanyId\" = NULL WHERE \"Email\" = 'other@rival.test'", null);
            string other = await _gateway.AccessTokenAsync("other@rival.test");
            var refused = await _gateway.SendAsync(HttpMethod.Post, "api/RemoteControl/connect-to-machine", other, new { PhysicalAddress = "2a2b3c4d5e6f", MonitorHandler = "65537" });
            // The refusal for a machine in another company is a 400, not a 403.
            Assert.Equal(400, refused.Status);
            var (stranger, strangerHub) = await _gateway.ConnectAsync(other);
            using (stranger)
            {
                // A hub method that the server rejects faults the Invoke task, so any exception
                // type is accepted here.
                await Assert.ThrowsAnyAsync<Exception>(() => strangerHub.Invoke("AddRemoteControlGroup", "2a2b3c4d5e6f"));
                // nor send into its group, nor register as its desktop and take it over
                await Assert.ThrowsAnyAsync<Exception>(() => strangerHub.Invoke("RemoteControlStreaming", "forged", "2a2b3c4d5e6f"));
                await Assert.ThrowsAnyAsync<Exception>(() => strangerHub.Invoke("SendRemoteControlScaling", 2f, "2a2b3c4d5e6f"));
                await Assert.ThrowsAnyAsync<Exception>(() => strangerHub.Invoke("RegisterToDesktopMachineGroup", NewMachine("2a2b3c4d5e6f")));
                // The refused registration left the machine owned by the first administrator.
                Assert.Equal(_gateway.AdminId, _gateway.Scalar<string>("SELECT \"UserId\" FROM \"Machines\" WHERE \"PhysicalAddress\" = '2a2b3c4d5e6f'", null));
            }
        }
    }
}
