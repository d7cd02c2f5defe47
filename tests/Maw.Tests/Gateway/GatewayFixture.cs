/*
 * Starts one Gateway for each test class by running start.sh with a free port, a second free port
 * for FastCGI and a freshly named database. It then inserts a company row and an administrator
 * straight into that database, and waits until the site root answers before any test runs. Its
 * helpers give tests bearer tokens, JSON and multipart requests, SQL access, SignalR hub
 * connections and the text of the newest mail. Dispose stops the processes through the same script
 * and drops the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Web.Data;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Maw.Tests.Gateway
{
    /// <summary>
    /// Starts the Gateway as its README does (001_Gateway/start.sh: PostgreSQL, a fresh database, fastcgi-mono-server4
    /// behind nginx on 127.0.0.1), makes a company with users the way the installer does (UserManager over
    /// ApplicationDbContext), and stops it all at the end.
    /// </summary>
    public sealed class GatewayFixture : IDisposable
    {
        public const string Password = "Secret1!";

        private readonly string _script = TestSupport.PathOf("001_Gateway", "start.sh");

        public GatewayFixture()
        {
            TestSupport.KeepAgentSettingsUntilTheRunEnds();
            Port = TestSupport.FreePort();
            // Twelve characters of a new Guid in N format keep the name unique per run. Since they
            // are only lowercase hex after a fixed prefix, the name also works unquoted in the
            // DROP DATABASE in Dispose.
            Database = "maw_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            ConnectionString = $"Host=127.0.0.1;Port=5432;Database={Database};Username=maw;Password=maw";
            // RunFolder follows from the port; tests read the mail and backup folders under
            // root/App_Data below it.
            RunFolder = "/tmp/maw-gateway-" + Port;
            // The script gets 180000 ms, three minutes. A nonzero exit fails the fixture, and so
            // every test in the class, with the script's output in the message.
            var (exitCode, output) = TestSupport.Run("bash", $"{_script} --port {Port} --database {Database} --fcgi-port {TestSupport.FreePort()}", 180000);
            if (exitCode != 0) throw new InvalidOperationException("start.sh failed: " + output);
            // The trailing slash in BaseAddress makes relative paths such as api/Account/GetCaller
            // resolve below the site root.
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(120) };
            using (var db = new ApplicationDbContext(ConnectionString))
                CompanyId = db.Database.Connection.QuerySingle<int>("INSERT INTO \"Companies\" (\"Name\") VALUES ('Acme') RETURNING \"Id\"");
            // The administrator is written straight to the database through Identity, so it does
            // not need the site to be answering yet.
            AdminId = CreateUser("admin@acme.test", "Administrator");
            WaitUntilAnswering();
        }

        /// <summary>Links a desktop (or web) client to the hub with its token, as the agent does.</summary>
        public async Task<(HubConnection Connection, IHubProxy Proxy)> ConnectAsync(string token)
        {
            // The token travels in the query string as access_token, the same form that the
            // query-string test in GatewayAccountTests accepts.
            var connection = new HubConnection($"http://127.0.0.1:{Port}/", new Dictionary<string, string> { ["access_token"] = token });
            var proxy = connection.CreateHubProxy("GatewayHub");
            await connection.Start();
            return (connection, proxy);
        }

        /// <summary>The arguments of a server call, once it has come (30 s at most).</summary>
        public static async Task<T> Received<T>(TaskCompletionSource<T> call, string name)
        {
            // If the 30 s delay finishes first, the assertion fails with the call's name. Result
            // is read only after the task has completed, so it never blocks.
            Assert.True(await Task.WhenAny(call.Task, Task.Delay(TimeSpan.FromSeconds(30))) == call.Task, name + " not received");
            return call.Task.Result;
        }

        public int Port { get; }

        public string Database { get; }

        public string ConnectionString { get; }

        public string RunFolder { get; }

        public HttpClient Client { get; }

        public int CompanyId { get; }

        public string AdminId { get; }

        /// <summary>Makes a user of the company with the role, the way the installer makes the first administrator.</summary>
        public string CreateUser(string email, string role, AccountStatus status = AccountStatus.Active)
        {
            using (var manager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(new ApplicationDbContext(ConnectionString))))
            {
                // The validator accepts addresses as user names, even with @ and dots, and refuses
                // a second user with the same address, so CreateUser throws on an address that is
                // reused.
                manager.UserValidator = new UserValidator<ApplicationUser>(manager) { AllowOnlyAlphanumericUserNames = false, RequireUniqueEmail = true };
                var user = new ApplicationUser
                {
                    UserName = email, Email = email, EmailConfirmed = true, CompanyId = CompanyId, DateRegistered = DateTime.Now,
                    IsMainDashboardAllowed = true, LastReloginAffectingUpdate = DateTime.Now, IsActive = true, AccountStatus = status,
                };
                // Result and Wait run the Identity calls synchronously. Every user gets the shared
                // Password, and a failed create throws with its errors joined.
                var created = manager.CreateAsync(user, Password).Result;
                if (!created.Succeeded) throw new InvalidOperationException(string.Join(" ", created.Errors));
                manager.AddToRoleAsync(user.Id, role).Wait();
                return user.Id;
            }
        }

        public void Execute(string sql, object parameters)
        {
            using (var db = new ApplicationDbContext(ConnectionString))
                db.Database.Connection.Execute(sql, parameters);
        }

        public T Scalar<T>(string sql, object parameters)
        {
            using (var db = new ApplicationDbContext(ConnectionString))
                return db.Database.Connection.ExecuteScalar<T>(sql, parameters);
        }

        /// <summary>Posts the password grant to a token endpoint; returns the status and the JSON answer.</summary>
        public async Task<(int Status, JObject Body)> TokenAsync(string endpoint, string email, string password)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = email, ["password"] = password });
            var response = await Client.PostAsync(endpoint, form);
            // The body is parsed as JSON whatever the status, so refusals expose their error field
            // the same way successes expose their token.
            return ((int)response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
        }

        public async Task<string> AccessTokenAsync(string email, string password = Password) =>
            (string)(await TokenAsync("token", email, password)).Body["access_token"];

        /// <summary>Sends a request with the bearer token (none when null) and a JSON body (none when null).</summary>
        public async Task<(int Status, JToken Body)> SendAsync(HttpMethod method, string path, string token, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            if (body != null) request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = await Client.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // An empty body gives null rather than a parse error, so endpoints that answer nothing
            // can still be checked by status.
            return ((int)response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>Uploads a file as the web client does (multipart, with an audio duration); the Gateway's answer.</summary>
        public async Task<JObject> UploadAsync(string token, string name, string text, string path = "api/File/UploadFile")
        {
            // AudioFileDuration is always 00:00:07. The file name is quoted by hand in the header,
            // and any answer other than 200 fails the test right here.
            var form = new MultipartFormDataContent { { new StringContent("00:00:07"), "AudioFileDuration" } };
            var file = new ByteArrayContent(Encoding.UTF8.GetBytes(text));
            file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"file\"", FileName = "\"" + name + "\"" };
            form.Add(file);
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = form };
            request.Headers.Add("Authorization", "Bearer " + token);
            var response = await Client.SendAsync(request);
            Assert.Equal(200, (int)response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>The text of the newest e-mail the Gateway wrote into its mail folder.</summary>
        public string LastMailBody()
        {
            string folder = Path.Combine(RunFolder, "root", "App_Data", "Mail");
            // The newest .eml file by last write time is used, and its body starts after the first
            // blank line (CRLF CRLF) that ends the headers.
            string raw = File.ReadAllText(new DirectoryInfo(folder).GetFiles("*.eml").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
            string body = raw.Substring(raw.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
            // Quoted-printable soft breaks (= followed by CRLF) are removed, and each = followed
            // by two hex digits becomes the char with that value. Example: =41 becomes A. Base64
            // bodies are trimmed and decoded as UTF-8.
            if (raw.Contains("quoted-printable"))
                body = System.Text.RegularExpressions.Regex.Replace(body.Replace("=\r\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            else if (raw.Contains("Content-Transfer-Encoding: base64"))
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Trim()));
            return body.Trim();
        }

        private void WaitUntilAnswering()
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Result blocks the thread, and a refused connection surfaces as an
                    // AggregateException, which is swallowed only during the first two minutes.
                    if (Client.GetAsync("").Result.IsSuccessStatusCode) return;
                }
                catch (AggregateException) when (watch.Elapsed < TimeSpan.FromMinutes(2)) { }
                // An error status raises no exception, so this check also ends the loop after two
                // minutes when the site keeps answering with failures.
                if (watch.Elapsed > TimeSpan.FromMinutes(2)) throw new TimeoutException("The Gateway did not answer on port " + Port);
                Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            Client.Dispose();
            // The stop call's exit code is not checked, so the database is dropped even when
            // stopping fails. WITH (FORCE) drops it even while connections are still open.
            TestSupport.Run("bash", $"{_script} stop --port {Port}");
            TestSupport.Run("runuser", $"-u postgres -- psql -q -c \"DROP DATABASE IF EXISTS {Database} WITH (FORCE)\"");
        }
    }
}
