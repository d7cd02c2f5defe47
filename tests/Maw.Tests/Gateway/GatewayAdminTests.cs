/*
 * Exercises the Gateway's launcher, backup, licence and OS-base key endpoints over HTTP through
 * the shared GatewayFixture, with one running Gateway and one database for the whole class. JSON
 * calls go through the fixture's SendAsync. SendFileAsync builds multipart forms and returns raw
 * bytes together with the response, for image uploads, zip exports, imports and downloaded files.
 * Because the database is shared, the backup import rolls the launcher rows back to that test's
 * own export. Several checks read files under the fixture's RunFolder directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Maw.Tests.Gateway
{
    /// <summary>Backups, launchers, licences and utilities, through HTTP against the running Gateway.</summary>
    public class GatewayAdminTests : IClassFixture<GatewayFixture>
    {
        private readonly GatewayFixture _gateway;

        public GatewayAdminTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        /// <summary>
        /// Adds a bearer header only when a token is given. The form is built only when a file or a
        /// password is present, so launcherId alone is dropped, and a call with neither file nor
        /// password sends no body.
        /// </summary>
        private async Task<(int Status, byte[] Body, HttpResponseMessage Response)> SendFileAsync(
            HttpMethod method, string path, string token, byte[] file = null, string fileName = null, string launcherId = null, string password = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            if (file != null || password != null)
            {
                var form = new MultipartFormDataContent();
                if (file != null) form.Add(new ByteArrayContent(file), "file", fileName);
                if (launcherId != null) form.Add(new StringContent(launcherId), "launcherId");
                if (password != null) form.Add(new StringContent(password), "password");
                request.Content = form;
            }
            var response = await _gateway.Client.SendAsync(request);
            // The response itself is returned as well, so tests can read content headers such as
            // Content-Disposition.
            return ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync(), response);
        }

        /// <summary>
        /// The which value picks the list: GetAll, GetAllGeneric, GetAllLocal, or GetLocalByMachine
        /// followed by a machine value.
        /// </summary>
        private async Task<JArray> LaunchersAsync(string token, string which = "GetAll") =>
            (JArray)(await _gateway.SendAsync(HttpMethod.Get, "api/Utils/Launchers/" + which, token)).Body;

        [Fact]
        public async Task AdministratorKeepsLaunchersWithImagesAndFeatures()
        {
            string admin = await _gateway.AccessTokenAsync("admin@acme.test");
            // A launcher saved without a MachinePhysicalAddress appears among the generic ones.
            // One saved with that address appears among the local ones and under
            // GetLocalByMachine.
            var generic = await _gateway.SendAsync(HttpMethod.Post, "api/Admin/Launchers/SetLauncher", admin, new { LauncherTitle = "Browser", LauncherPath = "chrome.exe" });
            Assert.Equal(200, generic.Status);
            int id = (int)generic.Body["Id"];
            var local = await _gateway.SendAsync(HttpMethod.Post, "api/Admin/Launchers/SetLauncher", admin, new { LauncherTitle = "Player", MachinePhysicalAddress = "0A1B2C3D4E5F" });
            // With an Id, SetLauncher updates that launcher. A launcher without a LauncherTitle is
            // refused with 400, and an Id that does not exist gives 410.
            Assert.Equal("Browser 2", (string)(await _gateway.SendAsync(HttpMethod.Post, "api/Admin/Launchers/SetLauncher", admin, new { Id = id, LauncherTitle = "Browser 2" })).Body["LauncherTitle"]);
            Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/Admin/Launchers/SetLauncher", admin, new { LauncherPath = "x.exe" })).Status);
            Assert.Equal(410, (await _gateway.SendAsync(HttpMethod.Post, "api/Admin/Launchers/SetLauncher", admin, new { Id = 99999, LauncherTitle = "Nobody's" })).Status);

            Assert.Contains(await LaunchersAsync(admin, "GetAllGeneric"), l => (int)l["Id"] == id);
            Assert.DoesNotContain(await LaunchersAsync(admin, "GetAllLocal"), l => (int)l["Id"] == id);
            Assert.Equal(new[] { "Player" }, (await LaunchersAsync(admin, "GetLocalByMachine/0A1B2C3D4E5F")).Select(l => (string)l["LauncherTitle"]).ToArray());

            // The upload answers with the stored file name as a JSON string, with its extension
            // lowercased from .PNG, and the bytes are then served unchanged under
            // Images/Launchers.
            var image = await SendFileAsync(HttpMethod.Post, "api/Admin/Launchers/UploadLauncherImage", admin, new byte[] { 1, 2, 3 }, "logo.PNG", id.ToString());
            Assert.Equal(200, image.Status);
            string fileName = JToken.Parse(System.Text.Encoding.UTF8.GetString(image.Body)).ToString();
            Assert.EndsWith(".png", fileName);
            Assert.Equal(new byte[] { 1, 2, 3 }, await _gateway.Client.GetByteArrayAsync("Images/Launchers/" + fileName));
            Assert.Equal(fileName, (string)(await LaunchersAsync(admin)).Single(l => (int)l["Id"] == id)["ImageFileName"]);
            // Resetting to the default image returns default.png and removes the uploaded file, so
            // fetching it afterwards gives 404.
            Assert.Equal("default.png", (string)(await _gateway.SendAsync(HttpMethod.Post, $"api/Admin/Launchers/SetDefaultLauncherImage/{id}", admin)).Body);
            Assert.Equal(404, (int)(await _gateway.Client.GetAsync("Images/Launchers/" + fileName)).StatusCode);

            // A feature is keyed by launcher, playlist item and name. A second post with the same
            // three values replaces the value instead of adding a row, so only the feature with b
            // remains.
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/Utils/Launchers/set-features-to-launcher", admin, new { LauncherId = id, PlaylistItemId = 7, Name = "Url", Value = "a" })).Status);
            await _gateway.SendAsync(HttpMethod.Post, "api/Utils/Launchers/set-features-to-launcher", admin, new { LauncherId = id, PlaylistItemId = 7, Name = "Url", Value = "b" });
            var features = (await _gateway.SendAsync(HttpMethod.Get, $"api/Utils/Launchers/get-launcher-features/{id}/7", admin)).Body;
            Assert.Equal("b", (string)features.Single()["Value"]);

            string editor = _gateway.CreateUser("launch-editor@acme.test", "Editor");
            // A fresh Editor token is refused with 403 on DeleteLauncher, while the
            // administrator's delete succeeds.
            Assert.Equal(403, (await _gateway.SendAsync(HttpMethod.Delete, $"api/Admin/Launchers/DeleteLauncher/{id}", await _gateway.AccessTokenAsync("launch-editor@acme.test"))).Status);
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Delete, $"api/Admin/Launchers/DeleteLauncher/{id}", admin)).Status);
            Assert.DoesNotContain(await LaunchersAsync(admin), l => (int)l["Id"] == id);
            // The local launcher is deleted as well, so no launcher from this test stays behind.
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Delete, $"api/Admin/Launchers/DeleteLauncher/{(int)local.Body["Id"]}", admin)).Status);
        }

        [Fact]
        public async Task BackupWithMediaComesBackOnImportAndNeedsItsPassword()
        {
            string admin = await _gateway.AccessTokenAsync("admin@acme.test");
            int kept = (int)(await _gateway.SendAsync(HttpMethod.Post, "api/Admin/Launchers/SetLauncher", admin, new { LauncherTitle = "Kept" })).Body["Id"];
            var upload = await SendFileAsync(HttpMethod.Post, "api/Admin/Launchers/UploadLauncherImage", admin, new byte[] { 9, 8, 7 }, "kept.png", kept.ToString());
            string image = JToken.Parse(System.Text.Encoding.UTF8.GetString(upload.Body)).ToString();

            // The export form carries only the password. isMediaIncluded=true adds the uploaded
            // images under media/, while tables go under data/ as CSV entries encrypted with
            // WinZip AES-256.
            var export = await SendFileAsync(HttpMethod.Post, "api/Admin/backups?isMediaIncluded=true", admin, password: "S3cret");
            Assert.Equal(200, export.Status);
            Assert.Equal("attachment", export.Response.Content.Headers.ContentDisposition.DispositionType);
            using (var zip = ZipFile.Read(new MemoryStream(export.Body)))
            {
                Assert.Contains(zip, e => e.FileName == "data/Launchers.csv" && e.Encryption == EncryptionAlgorithm.WinZipAes256);
                Assert.Contains(zip, e => e.FileName == "media/Images/Launchers/" + image);
                // Extracting with a different password throws, which shows the entries are
                // encrypted with the password given at export.
                Assert.Throws<BadPasswordException>(() => zip["data/Launchers.csv"].ExtractWithPassword(new MemoryStream(), "wrong"));
            }

            // the data changes after the export
            await _gateway.SendAsync(HttpMethod.Delete, $"api/Admin/Launchers/DeleteLauncher/{kept}", admin);
            await _gateway.SendAsync(HttpMethod.Post, "api/Admin/Launchers/SetLauncher", admin, new { LauncherTitle = "Later" });

            // A wrong password refuses the import with 400 and leaves the later launcher in place.
            // A form with the password but no file is refused as well.
            Assert.Equal(400, (await SendFileAsync(HttpMethod.Post, "api/Admin/backups/import-backup", admin, export.Body, "b.zip", password: "wrong")).Status);
            Assert.Contains(await LaunchersAsync(admin), l => (string)l["LauncherTitle"] == "Later");
            Assert.Equal(400, (await SendFileAsync(HttpMethod.Post, "api/Admin/backups/import-backup", admin, password: "S3cret")).Status);

            // The correct import replaces the launcher rows with the exported ones, keeping their
            // ids and image names, and writes the media file back to disk.
            Assert.Equal(200, (await SendFileAsync(HttpMethod.Post, "api/Admin/backups/import-backup", admin, export.Body, "b.zip", password: "S3cret")).Status);
            var launchers = await LaunchersAsync(admin);
            Assert.Contains(launchers, l => (int)l["Id"] == kept && (string)l["ImageFileName"] == image);
            Assert.DoesNotContain(launchers, l => (string)l["LauncherTitle"] == "Later");
            Assert.Equal(new byte[] { 9, 8, 7 }, await _gateway.Client.GetByteArrayAsync("Images/Launchers/" + image));
            // the sequences moved past the restored rows, and the caller's token still holds
            Assert.NotEqual(kept, (int)(await _gateway.SendAsync(HttpMethod.Post, "api/Admin/Launchers/SetLauncher", admin, new { LauncherTitle = "New" })).Body["Id"]);

            // Exports leave their zip in App_Data/Backups under the site root, and a DELETE on
            // api/Admin/backups empties that folder.
            string folder = Path.Combine(_gateway.RunFolder, "root", "App_Data", "Backups");
            Assert.NotEmpty(Directory.GetFiles(folder));
            Assert.Equal(200, (await SendFileAsync(HttpMethod.Delete, "api/Admin/backups", admin)).Status);
            Assert.Empty(Directory.GetFiles(folder));
        }
    
        [Fact]
        public async Task LicenceStaysWithTheTrialAndEveryActivationIsRefused()
        {
            string admin = await _gateway.AccessTokenAsync("admin@acme.test");
            // the trial start that the installer records on this machine decides; no activation is ever granted
            DateTime? start = Maw.Common.Licensing.LicenseManager.GetStartDate(Maw.Common.Domain.Enums.Licensing.SoftwareTypes.Maw);
            // Evaluation counts as restricted when no start date is recorded or when 30 days have
            // passed since it. Example: a start 31 days ago gives restricted true, so
            // IsEvaluationRestricted must be true and allowed-features must be empty.
            bool restricted = start == null || DateTime.UtcNow >= start.Value.AddDays(30);
            var status = (await _gateway.SendAsync(HttpMethod.Get, "api/licenses/status", admin)).Body;
            Assert.False((bool)status["IsLicensed"]);
            Assert.Equal(restricted, (bool)status["IsEvaluationRestricted"]);
            Assert.Equal(restricted, !(await _gateway.SendAsync(HttpMethod.Get, "api/licenses/allowed-features", admin)).Body.Any());
            Assert.False((bool)(await _gateway.SendAsync(HttpMethod.Get, "api/licenses/info", admin)).Body["IsLicensed"]);
            Assert.Equal(401, (await _gateway.SendAsync(HttpMethod.Get, "api/licenses/status", null)).Status);

            // Activation by key answers the JSON value false, and an empty key gives 400. The file
            // activation answers false even without a token, a call with no file gives 400, and
            // none of these calls change IsLicensed.
            Assert.False((bool)(await _gateway.SendAsync(HttpMethod.Post, "api/licenses/activate?licenseKey=AAAA-BBBB-CCCC", admin)).Body);
            Assert.Equal(400, (await _gateway.SendAsync(HttpMethod.Post, "api/licenses/activate?licenseKey=", admin)).Status);
            var anonymous = await SendFileAsync(HttpMethod.Post, "api/licenses/activate-file", null, new byte[] { 60, 76, 62 }, "licence.xml");
            Assert.Equal("false", System.Text.Encoding.UTF8.GetString(anonymous.Body));
            Assert.Equal(400, (await SendFileAsync(HttpMethod.Post, "api/licenses/activate-file", null)).Status);
            Assert.False((bool)(await _gateway.SendAsync(HttpMethod.Get, "api/licenses/status", admin)).Body["IsLicensed"]);

            // The licence request is answered with an XML attachment named LicenseRequest.xml,
            // holding the posted company name and a non-empty ServerId.
            var request = await _gateway.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "api/licenses/request")
            {
                Headers = { { "Authorization", "Bearer " + admin } },
                Content = new StringContent("{\"CompanyName\":\"Acme\",\"Email\":\"admin@acme.test\"}", System.Text.Encoding.UTF8, "application/json"),
            });
            Assert.Equal("LicenseRequest.xml", request.Content.Headers.ContentDisposition.FileName);
            var xml = System.Xml.Linq.XDocument.Parse(await request.Content.ReadAsStringAsync());
            Assert.Equal("Acme", (string)xml.Root.Element("CompanyName"));
            Assert.False(string.IsNullOrEmpty((string)xml.Root.Element("ServerId")));
        }

        [Fact]
        public async Task DesktopsOSBaseKeysComeBackAsTheFileItActivates()
        {
            // These endpoints are called with a desktop token, which the endpoint only grants to
            // administrators.
            string desktop = (string)(await _gateway.TokenAsync("desktopToken", "admin@acme.test", GatewayFixture.Password)).Body["access_token"];
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Get, "api/licenses/generate-osbase-license-keys/0A1B2C3D4E5F", desktop)).Status);
            // Generating keys is not enough for activation, which gives 410 until a key file has
            // been posted under the OSBaseLicense_ name for that same machine value.
            Assert.Equal(410, (await _gateway.SendAsync(HttpMethod.Post, "api/licenses/activate-osbase-license/0A1B2C3D4E5F", desktop)).Status);
            var posted = await _gateway.SendAsync(HttpMethod.Post, "api/licenses/generate-osbase-license-keys-file", desktop,
                new { Keys = new[] { "KEY-ONE", "KEY-TWO" }, FileName = "OSBaseLicense_0A1B2C3D4E5F.reg" });
            Assert.Equal(200, posted.Status);
            Assert.Equal(200, (await _gateway.SendAsync(HttpMethod.Post, "api/licenses/activate-osbase-license/0A1B2C3D4E5F", desktop)).Status);

            var file = await SendFileAsync(HttpMethod.Get, "api/licenses/download-osbase-file?fileName=OSBaseLicense_0A1B2C3D4E5F.reg", desktop);
            // The file is split on CRLF with empty lines dropped. After the first line it must
            // hold the registry key header, then Key1 and Key2 numbered in the order the keys were
            // posted.
            var lines = System.Text.Encoding.UTF8.GetString(file.Body).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "[HKEY_LOCAL_MACHINE\\SOFTWARE\\OSBASE\\DeviceKeys]", "\"Key1\"=\"KEY-ONE\"", "\"Key2\"=\"KEY-TWO\"" }, lines.Skip(1).ToArray());
            // A file name that contains a parent-folder segment is answered with 410.
            Assert.Equal(410, (await SendFileAsync(HttpMethod.Get, "api/licenses/download-osbase-file?fileName=../Web.config", desktop)).Status);
        }
}
}
