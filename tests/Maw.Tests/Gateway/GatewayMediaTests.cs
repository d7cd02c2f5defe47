using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Maw.Tests.Gateway
{
    /// <summary>Media files, playlists, schedules and playback through HTTP against the running Gateway.</summary>
    public class GatewayMediaTests : IClassFixture<GatewayFixture>
    {
        private readonly GatewayFixture _gateway;

        public GatewayMediaTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        private async Task<JObject> UploadAsync(string token, string name, string text)
        {
            var form = new MultipartFormDataContent { { new StringContent("00:00:07"), "AudioFileDuration" } };
            var file = new ByteArrayContent(Encoding.UTF8.GetBytes(text));
            file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"file\"", FileName = "\"" + name + "\"" };
            form.Add(file);
            var request = new HttpRequestMessage(HttpMethod.Post, "api/File/UploadFile") { Content = form };
            request.Headers.Add("Authorization", "Bearer " + token);
            var response = await _gateway.Client.SendAsync(request);
            Assert.Equal(200, (int)response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AnUploadedFileIsListedAndDownloadedByItsId()
        {
            string token = await _gateway.AccessTokenAsync("admin@acme.test");
            var file = await UploadAsync(token, "clip.mp4", "not really a video");
            string id = (string)file["Id"];
            Assert.Equal($"clip___{id}.mp4", (string)file["FileName"]);
            Assert.Equal("clip.mp4", (string)file["Title"]);
            Assert.Equal("00:00:07", (string)file["Duration"]);

            var recent = await _gateway.SendAsync(HttpMethod.Get, "api/File/GetRecentFiles?Count=5", token);
            Assert.Equal(id, (string)recent.Body[0]["Id"]);

            // the agent downloads with no more than the id
            var download = await _gateway.Client.GetAsync("api/File/GetFile/" + id);
            Assert.Equal(200, (int)download.StatusCode);
            Assert.Equal($"clip___{id}.mp4", download.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.Equal("not really a video", await download.Content.ReadAsStringAsync());
            Assert.Equal(404, (int)(await _gateway.Client.GetAsync("api/File/GetFile/" + Guid.NewGuid())).StatusCode);
        }
    }
}
