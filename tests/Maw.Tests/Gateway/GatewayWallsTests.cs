/*
 * Exercises the walls, ADB, license, admin and utility routes through HTTP and the SignalR hub
 * against the shared gateway fixture. ConnectAsync opens a desktop connection with a token from
 * the desktopToken grant and a web connection with the ordinary access token, then registers both,
 * so every test starts from a linked pair. Commands sent with the admin's web token must surface
 * as desktop hub events, and answers posted with the desktop token must surface as web hub events.
 * Received fails a test when an awaited event does not arrive within 30 seconds.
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
    /// <summary>
    /// Walls, ADB and the admin lookups: the web's requests reach the desktop as hub events, and the desktop's answers
    /// on the notify-user-* routes reach the user's web client.
    /// </summary>
    public class GatewayWallsTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// Every test in this class registers and addresses the same machine under this address.
        /// </summary>
        private const string Address = "c1c2c3d4e5f6";
        private readonly GatewayFixture _gateway;

        public GatewayWallsTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        /// <summary>
        /// Races the event against a 30-second delay. WhenAny returns whichever task finishes
        /// first, so equality with event_.Task means the handler fired. Reading Result afterwards
        /// cannot block, because that task has already completed.
        /// </summary>
        private async Task<T> Received<T>(TaskCompletionSource<T> event_, string name)
        {
            Assert.True(await Task.WhenAny(event_.Task, Task.Delay(TimeSpan.FromSeconds(30))) == event_.Task, name + " not received");
            return event_.Task.Result;
        }

        /// <summary>A desktop with its machine registered and a web client in the administrator's group, as the clients connect.</summary>
        private async Task<(HubConnection Desktop, IHubProxy DesktopHub, HubConnection Web, IHubProxy WebHub, string DesktopToken, string WebToken)> ConnectAsync()
        {
            // The desktop token comes from the desktopToken grant with the fixture password and is
            // read from the access_token field. The web token uses AccessTokenAsync. Both tokens
            // belong to the same admin account.
            string desktopToken = (string)(await _gateway.TokenAsync("desktopToken", "admin@acme.test", GatewayFixture.Password)).Body["access_token"];
            string webToken = await _gateway.AccessTokenAsync("admin@acme.test");
            // The token is passed as the access_token query value on the hub connection, not as a
            // header.
            var desktop = new HubConnection($"http://127.0.0.1:{_gateway.Port}/", new Dictionary<string, string> { ["access_token"] = desktopToken });
            var desktopHub = desktop.CreateHubProxy("GatewayHub");
            var web = new HubConnection($"http://127.0.0.1:{_gateway.Port}/", new Dictionary<string, string> { ["access_token"] = webToken });
            var webHub = web.CreateHubProxy("GatewayHub");
            // Invoke needs a started connection, so both Start calls come before the two
            // registrations.
            await desktop.Start();
            await web.Start();
            await webHub.Invoke("RegisterToWebUserGroup");
            await desktopHub.Invoke("RegisterToDesktopMachineGroup", new Machine { PhysicalAddress = Address, Version = "1.0.0.0", Title = "Hall",
                Monitors = new List<Monitor> { new Monitor { MachinePhysicalAddress = Address, MonitorHandler = "65537", MonitorTitle = "Main", IsPrimary = true } } });
            // The caller owns both connections and must dispose them, as each test does with using
            // blocks.
            return (desktop, desktopHub, web, webHub, desktopToken, webToken);
        }

        [Fact]
        public async Task WallsCommandsReachTheDesktopAndItsAnswersTheUser()
        {
            // Here admin is the web token returned by ConnectAsync.
            var (desktop, desktopHub, web, webHub, desktopToken, admin) = await ConnectAsync();
            using (desktop)
            using (web)
            {
                var rightsAsked = new TaskCompletionSource<string>();
                // The desktop is told which user asked, so its answer can name that user.
                desktopHub.On<string>("CheckIfClientIsRunningAsAdmin", userId => rightsAsked.TrySetResult(userId));
                var rightsTold = new TaskCompletionSource<bool>();
                webHub.On<bool>("NotifyUserIsRunningAsAdmin", isAdmin => rightsTold.TrySetResult(isAdmin));
                var applied = new TaskCompletionSource<(string, string, int)>();
                // The event carries three arguments: the preset as a JSON string, the requesting
                // user id and a count.
                desktopHub.On<string, string, int>("ApplyPresetOnMachine", (json, userId, count) => applied.TrySetResult((json, userId, count)));
                var calibrated = new TaskCompletionSource<JObject>();
                desktopHub.On<JObject>("CalibrateWall", wall => calibrated.TrySetResult(wall));

                // The request names the machine in the path, and the desktop event must carry
                // AdminId, the account behind the web token.
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Get, $"api/walls/wall-management/recognize-desktop-rights/{Address}", admin)).Status);
                Assert.Equal(_gateway.AdminId, await Received(rightsAsked, "CheckIfClientIsRunningAsAdmin"));
                // The desktop answers with its own token and names the user in the path; the web
                // client receives only the bool from the query.
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Get, $"api/walls/wall-management/notify-user-with-client-rights/{_gateway.AdminId}?isRunningAsAdmin=true", desktopToken)).Status);
                Assert.True(await Received(rightsTold, "NotifyUserIsRunningAsAdmin"));
                // A path segment that is not a physical address is refused with 400.
                Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/walls/wall-management/identify-on/not-an-address", admin)).Status);

                // The Rows and Columns body reaches the desktop whole as a JObject, so Columns
                // reads back as 3.
                await _gateway.SendAsync(HttpMethod.Post, $"api/walls/spacewall-management/calibrate-wall/{Address}", admin, new { Rows = 2, Columns = 3 });
                Assert.Equal(3, (int)(await Received(calibrated, "CalibrateWall"))["Columns"]);

                // The Id returned on creation drives the rename, delete and single-fetch routes
                // below.
                var created = await _gateway.SendAsync(HttpMethod.Post, "api/walls/presets", admin, new { Title = "Two walls", MachinePhysicalAddress = Address, Preset = new { Quality = 3 } });
                Assert.Equal(200, created.Status);
                int id = (int)created.Body["Id"];
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Put, $"api/walls/presets/{id}?title=Renamed", admin)).Status);
                // Single requires exactly one preset for this address. The rename must be kept,
                // and the nested Preset object must round-trip with Quality 3.
                var kept = (await _gateway.SendAsync(HttpMethod.Get, $"api/walls/presets/{Address}", admin)).Body.Single();
                Assert.Equal("Renamed", (string)kept["Title"]);
                Assert.Equal(3, (int)kept["Preset"]["Quality"]);
                // Applies the stored Preset object, which the desktop receives as a JSON string
                // and the test parses back.
                await _gateway.SendAsync(HttpMethod.Post, $"api/walls/presets/apply/{Address}", admin, kept["Preset"]);
                var (json, by, count) = await Received(applied, "ApplyPresetOnMachine");
                Assert.Equal(3, (int)JObject.Parse(json)["Quality"]);
                // The event's user id must be the admin's, and its count arrives as 0.
                Assert.Equal((_gateway.AdminId, 0), (by, count));
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Delete, $"api/walls/presets/{id}", admin)).Status);
                // After deletion, fetching the single preset answers 410 rather than 404.
                Assert.Equal(410, (await _gateway.SendAsync(HttpMethod.Get, $"api/walls/presets/single/{id}", admin)).Status);
            }
        }

        [Fact]
        public async Task AdbCommandsAndTheOSBaseKeysRequestReachTheDesktop()
        {
            var (desktop, desktopHub, web, webHub, desktopToken, admin) = await ConnectAsync();
            using (desktop)
            using (web)
            {
                var devicesAsked = new TaskCompletionSource<(string, string)>();
                // The connect event carries the user id and the ipadress query value, in that
                // order.
                desktopHub.On<string, string>("AdbConnectDevice", (userId, ip) => devicesAsked.TrySetResult((userId, ip)));
                var answer = new TaskCompletionSource<JObject>();
                webHub.On<JObject>("NotifyUserAdb", n => answer.TrySetResult(n));
                var keysAsked = new TaskCompletionSource<(string, string)>();
                desktopHub.On<string, string>("GenerateOSBaseLicenseFile", (address, userId) => keysAsked.TrySetResult((address, userId)));

                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Get, $"api/ADB/ConnectDevice?physicalAddress={Address}&ipadress=127.0.0.7", admin)).Status);
                Assert.Equal((_gateway.AdminId, "127.0.0.7"), await Received(devicesAsked, "AdbConnectDevice"));
                // The desktop posts its answer with its own token and names the target user in
                // UserId; the web client receives the whole object.
                await _gateway.SendAsync(HttpMethod.Post, "api/ADB/notify-user-adb", desktopToken,
                    new { UserId = _gateway.AdminId, Sender = "AdbConnectDevice", Message = "Connected", PhysicalAddress = Address });
                Assert.Equal("Connected", (string)(await Received(answer, "NotifyUserAdb"))["Message"]);

                // A deviceKey that is not a GUID is refused with 400, while a freshly generated
                // GUID is accepted.
                Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/ADB/RegisterDeviceKey?deviceKey=not-a-key&ipadress=127.0.0.7", admin)).Status);
                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, $"api/ADB/RegisterDeviceKey?deviceKey={Guid.NewGuid()}&ipadress=127.0.0.7", admin)).Status);

                // The download answers 410 before any file is uploaded.
                Assert.Equal(410, (await _gateway.SendAsync(HttpMethod.Get, "api/ADB/download-spacedesk-file?isLatestVersion=true", desktopToken)).Status);
                // Built by hand as multipart form data with the field name file and the file name
                // spacedesk.apk, with the bearer header added directly.
                var upload = new HttpRequestMessage(HttpMethod.Post, "api/ADB/UploadSpacedeskFile") { Content = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 5, 6 }), "file", "spacedesk.apk" } } };
                upload.Headers.Add("Authorization", "Bearer " + admin);
                Assert.Equal(200, (int)(await _gateway.Client.SendAsync(upload)).StatusCode);
                var download = new HttpRequestMessage(HttpMethod.Get, "api/ADB/download-spacedesk-file?isLatestVersion=true");
                download.Headers.Add("Authorization", "Bearer " + desktopToken);
                // The download must return exactly the two bytes uploaded above.
                Assert.Equal(new byte[] { 5, 6 }, await (await _gateway.Client.SendAsync(download)).Content.ReadAsByteArrayAsync());

                Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Get, $"api/licenses/generate-osbase-license-keys/{Address}", admin)).Status);
                // This event's arguments come as address then user id, the reverse of the ADB
                // connect event.
                Assert.Equal((Address, _gateway.AdminId), await Received(keysAsked, "GenerateOSBaseLicenseFile"));

                // the admin lookups see the company and its registered machine
                Assert.Contains((await _gateway.SendAsync(HttpMethod.Get, "api/Admin/AdminUtils/GetCompanies", admin)).Body, c => (string)c["Name"] == "Acme");
                Assert.Contains((await _gateway.SendAsync(HttpMethod.Get, "api/Admin/AdminUtils/GetMachines", admin)).Body, m => (string)m["PhysicalAddress"] == Address);
            }
        }

        [Fact]
        public async Task StatusCheckPastTheTrialTellsTheWebOfTheEvaluationRestriction()
        {
            // Only the web hub listens in this test, so the desktop proxy and both extra values
            // are discarded.
            var (desktop, _, web, webHub, _, admin) = await ConnectAsync();
            using (desktop)
            using (web)
            {
                var restriction = new TaskCompletionSource<bool>();
                // The handler is attached before the status call, so an event raised while the
                // call is handled is not lost.
                webHub.On("TriggerEvaluationRestriction", () => restriction.TrySetResult(true));
                var status = (await _gateway.SendAsync(HttpMethod.Get, "api/licenses/status", admin)).Body;
                // Either outcome passes: a restricted status must be followed by the web event,
                // and an unrestricted one must still report IsTrial.
                if ((bool)status["IsEvaluationRestricted"])
                    Assert.True(await Received(restriction, "TriggerEvaluationRestriction"));
                else
                    Assert.True((bool)status["IsTrial"]);
            }
        }

        [Fact]
        public async Task UtilitiesGiveRolesAndRefuseWhatIsNoYoutubeVideo()
        {
            string admin = await _gateway.AccessTokenAsync("admin@acme.test");
            var roles = (await _gateway.SendAsync(HttpMethod.Get, "api/Utils/GetRoles", admin)).Body;
            // Role texts are sorted before comparing, so the order the route returns them in does
            // not matter.
            Assert.Equal(new[] { "Administrator", "Editor", "PDF Assigner" }, roles.Select(r => (string)r["Text"]).OrderBy(t => t).ToArray());
            // The video URL is percent-encoded in the query, and a URL that is not a YouTube video
            // is refused with 400.
            Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Get, "api/Utils/GetYoutubeVideoDuration?videoUrl=https%3A%2F%2Fexample.test%2Fclip", admin)).Status);
        }
    }
}
