/*
 * Tests agent rules that need no real gateway: token expiry on disk, settings defaults and
 * reloads, settings validation, the gateway URL, the local JSON store, schedule triggers, and
 * turning playlist items into programs. The settings service is pointed at a temporary file
 * through reflection, so each test starts with an empty cached configuration. Tests that touch the
 * token file change the process-wide current directory and set it back in finally. The tray test
 * runs on its own thread so WinForms windows and its timer work outside the test thread. Login is
 * checked against a small HttpListener that plays the gateway's token and check endpoints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using HttpListener = System.Net.HttpListener;
using HttpListenerContext = System.Net.HttpListenerContext;
using System.Text;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows.Forms;
using AldeLix.DraroLio.Content_manager.ScheduleFactory;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.DraroLio.Info_classes;
using AldeLix.Helpers;
using AldeLix.Services.Auth;
using AldeLix.Services.Singletones.SettingsService;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Xunit;

namespace Maw.Tests.AldeLix
{
    /// <summary>The agent's rules that its jobs rest on: token expiry, settings, the local store, the gateway's address, schedule triggers.</summary>
    public class AldeLixRulesTests
    {
        [Fact]
        public void Token_is_given_while_unexpired_and_an_expired_one_is_deleted()
        {
            // The token file, auth.json, is read from and written to the current directory, so an
            // empty folder means no token.
            var folder = TestSupport.NewTempFolder();
            var previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                var tokens = new TokenManager();
                Assert.Null(tokens.Token);
                // With no token stored, the static getter throws instead of returning null.
                Assert.Throws<global::AldeLix.DraroLio.Util.Exceptions.UnauthorizedResponseException>(() => TokenManager.GetTokenOrThrowIfNull());

                tokens.RefreshToken(new TokenModel { AccessToken = "abc", ExpiresAt = DateTime.Now.AddMinutes(5) });
                // A new TokenManager reads back what another one saved, which shows that the token
                // goes through the file and not only through memory.
                Assert.Equal("abc", new TokenManager().Token);
                Assert.Equal("abc", TokenManager.GetTokenOrThrowIfNull());

                tokens.RefreshToken(new TokenModel { AccessToken = "old", ExpiresAt = DateTime.Now.AddSeconds(-1) });
                // A token that expired one second ago is not returned, and reading it deletes
                // auth.json, as the next assert checks.
                Assert.Null(new TokenManager().Token);
                Assert.False(File.Exists(Path.Combine(folder, "auth.json")));
            }
            finally
            {
                // The current directory belongs to the whole process, so it must be restored for
                // the tests that follow.
                Directory.SetCurrentDirectory(previous);
            }
        }

        /// <summary>
        /// Points the settings service at configs.json in the given folder and returns that file's
        /// path.
        /// </summary>
        private static string PointSettingsAt(string folder)
        {
            var file = Path.Combine(folder, "configs.json");
            var type = typeof(SettingsService);
            // Changes private static fields; if either is renamed, GetField returns null and
            // SetValue throws a NullReferenceException.
            type.GetField("AppFolderPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, folder);
            type.GetField("ConfigFilename", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, file);
            // Clearing the cached config on the singleton forces the next read of Config to load
            // from the new file.
            type.GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(SettingsService.Instance, null);
            return file;
        }

        [Fact]
        public void Settings_fall_back_to_defaults_which_are_saved_and_a_saved_file_is_read_on_each_access()
        {
            var file = PointSettingsAt(TestSupport.NewTempFolder());

            var config = SettingsService.Instance.Config;
            Assert.Equal(1, config.SnapshotInterval);
            // Defaults apply when no file exists: snapshot 1, reconnect 60, splash 5 s, port 0,
            // plain HTTP.
            Assert.Equal(60, config.ReconnectInterval);
            Assert.Equal(5, config.SplashTimeoutInSeconds);
            Assert.Equal(0, config.GatewayPort);
            Assert.False(config.UseHttpsConnection);
            // Reading the defaults also writes them, so the file exists afterwards.
            Assert.True(File.Exists(file));

            File.WriteAllText(file, "{\"GatewayIp\":\"127.0.0.1\",\"GatewayPort\":8080,\"LocationName\":\"Lobby\",\"SnapshotInterval\":7}");
            // A file changed after the first read is picked up on the next access, with no
            // restart.
            Assert.Equal(8080, SettingsService.Instance.Config.GatewayPort);
            Assert.Equal(7, SettingsService.Instance.Config.SnapshotInterval);

            File.WriteAllText(file, "not json");
            // Unparseable JSON gives defaults again, and the file is not overwritten, as the next
            // assert shows.
            Assert.Equal(60, SettingsService.Instance.Config.ReconnectInterval);
            Assert.Equal("not json", File.ReadAllText(file));
        }

        [Fact]
        public void Settings_read_while_another_thread_saves_them_are_the_saved_ones()
        {
            var file = PointSettingsAt(TestSupport.NewTempFolder());
            File.WriteAllText(file, "{\"GatewayIp\":\"127.0.0.1\",\"LocationName\":\"Lobby\"}");
            var saved = SettingsService.Instance.Config;
            // Ten rewrites on another thread, racing with reads on this thread; a read of a
            // half-written file would lose the location name.
            var saving = Task.Run(() => { for (var i = 0; i < 10; i++) SettingsService.ReWriteConfig(saved); });
            while (!saving.IsCompleted)
                Assert.Equal("Lobby", SettingsService.Instance.Config.LocationName);
            saving.Wait();
        }

        [Fact]
        public void Left_click_on_the_tray_icon_while_the_gateway_is_out_closes_the_open_windows_and_offers_to_reconnect()
        {
            AgentSandbox.Enter();
            var tray = typeof(SettingsService).Assembly.GetType("AldeLix.Services.UIworkers.TrayIconService");
            // Marks the gateway as unreachable through the static property's setter, so the click
            // takes the reconnect path.
            typeof(global::AldeLix.Services.Singletones.SetupService).GetProperty("IsServerAvailable").SetValue(null, false);
            Exception failed = null;
            var offered = false;
            var open = new Form[2];
            // A separate thread owns the forms, the timer and the click; the click blocks there
            // until the reconnect dialog is answered.
            var ui = new System.Threading.Thread(() =>
            {
                try
                {
                    // Two ordinary windows stand for the agent's open windows, which the click
                    // must close.
                    for (var i = 0; i < open.Length; i++) (open[i] = new Form()).Show();
                    // the reconnect dialog, once it shows, is answered "wait"
                    var answer = new Timer { Interval = 200 };
                    answer.Tick += (s, e) =>
                    {
                        // The open forms are copied first, because setting DialogResult closes the
                        // dialog and changes Application.OpenForms.
                        foreach (var dialog in Application.OpenForms.OfType<global::AldeLix.Forms.ReconnectionTimerForm>().ToList())
                        {
                            offered = true;
                            dialog.DialogResult = DialogResult.No;
                        }
                    };
                    answer.Start();
                    tray.GetMethod("ni_MouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(tray.GetProperty("Instance").GetValue(null), new object[] { null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                    answer.Dispose();
                }
                catch (Exception e) { failed = e; }
            });
            ui.Start();
            // The join is limited to 30 s, so a dialog that is never answered fails the test
            // rather than hanging it.
            Assert.True(ui.Join(30000));
            Assert.Null(failed);
            Assert.True(offered);
            // Both windows shown before the click must be disposed by it.
            Assert.All(open, form => Assert.True(form.IsDisposed));
        }

        [Fact]
        public void Settings_validation_names_each_bad_value()
        {
            var bad = new AppSettings { GatewayIp = " ", GatewayPort = 65536, LocationName = "" };
            // There is one error per bad value: a blank IP, a port of 65536, which is one past the
            // highest, and an empty location name.
            Assert.Equal(3, bad.Validate(new ValidationContext(bad)).Count());

            var good = new AppSettings { GatewayIp = "127.0.0.1", GatewayPort = 65535, LocationName = "Lobby" };
            // 65535, the highest port, passes.
            Assert.Empty(good.Validate(new ValidationContext(good)));
        }

        [Fact]
        public void Gateway_address_follows_scheme_host_and_port_without_trailing_slash()
        {
            Assert.Equal("http://127.0.0.1:8080", BaseGatewayUriBuilder.Build(new AppSettings { GatewayIp = "127.0.0.1", GatewayPort = 8080 }));
            Assert.Equal("https://gw.example.test:8443", BaseGatewayUriBuilder.Build(new AppSettings { GatewayIp = "gw.example.test", GatewayPort = 8443, UseHttpsConnection = true }));
            Assert.Equal("http://127.0.0.1", BaseGatewayUriBuilder.Build(new AppSettings { GatewayIp = "127.0.0.1", GatewayPort = 0 }));
        }

        [Fact]
        public void Local_store_keeps_screens_and_schedules_across_repositories_and_survives_a_damaged_file()
        {
            // FilePath is static, so every UnitOfWork created after this reads and writes the same
            // temporary file.
            BaseRepository.FilePath = Path.Combine(TestSupport.NewTempFolder(), "data.json");
            var store = new UnitOfWork();

            var screens = new List<ScreenInfo>
            {
                new ScreenInfo { ScreenID = "s1", Name = "Left", ScreenUniqueID = "UID1\\m1", StartOptions = StartOptions.ContinueLast },
                new ScreenInfo { ScreenID = "s2", Name = "Right", ScreenUniqueID = "UID2\\m2" }
            };
            // The list is passed by ref, so the repository may replace or change the caller's
            // list.
            store.ScreensRepository.InsertAllScreensAtOnce(ref screens);
            store.SchedulesRepository.Update(new Schedule { Id = 1, MonitorHandler = "s1" });
            // Updating Id 1 a second time replaces the first record instead of adding one, leaving
            // a single schedule on s2.
            store.SchedulesRepository.Update(new Schedule { Id = 1, MonitorHandler = "s2" });

            var again = new UnitOfWork();
            var stored = again.ScreensRepository.GetAllScreensFromDB();
            Assert.Equal(new[] { "Left", "Right" }, stored.Select(s => s.Name));
            Assert.Equal(StartOptions.ContinueLast, stored[0].StartOptions);
            // TimePeriod was never set, yet it comes back as 60000, so the stored screen gets that
            // default.
            Assert.Equal(60000, stored[0].TimePeriod);
            Assert.Equal("UID2\\m2", again.ScreensRepository.GetScreenUniqueIDByID("s2"));
            Assert.Single(again.SchedulesRepository.GetAll());
            Assert.Single(again.SchedulesRepository.GetByScreen("s2"));

            again.SchedulesRepository.Remove(new Schedule { Id = 1 });
            // Removal matches on Id alone; the other fields of the schedule passed in are empty.
            Assert.Empty(new UnitOfWork().SchedulesRepository.GetByScreen("s2"));

            File.WriteAllText(BaseRepository.FilePath, "{ broken");
            // A damaged data file yields an empty list instead of an exception.
            Assert.Empty(new UnitOfWork().ScreensRepository.GetAllScreensFromDB());
        }

        [Fact]
        public void Schedule_triggers_give_the_next_occurrence_not_over_and_none_after_the_recurrence_ends()
        {
            // A fixed "now" at 12:00 keeps every expected trigger time exact.
            var now = new DateTime(2026, 1, 7, 12, 0, 0);
            // Builds a schedule whose start and end are given in hours from now, and asks the
            // factory for the next start and end triggers; the cast assumes that Create returns a
            // RecurringTriggerFactory for each recurrence used here.
            Tuple<ScheduleTrigger, ScheduleTrigger> Next(ScheduleRecurrence recurrence, int startHours, int endHours, DateTime? until = null)
            {
                var schedule = new Schedule { Id = 3, Recurrence = recurrence, Start = now.AddHours(startHours), End = now.AddHours(endHours), RecurrenceEnd = until };
                return ((ScheduleFactory.RecurringTriggerFactory)ScheduleFactory.Create(schedule)).CreateNextTriggers(schedule, now);
            }

            var ahead = Next(ScheduleRecurrence.Once, 1, 2);
            Assert.Equal(TokenEvent.Start, ahead.Item1.TokenEvent);
            // A Once schedule from +1 h to +2 h starts at 13:00 and ends at 14:00.
            Assert.Equal(now.AddHours(1), ahead.Item1.TriggerTime);
            Assert.Equal(now.AddHours(2), ahead.Item2.TriggerTime);
            // A schedule that started an hour ago and runs one more hour is still due, so its
            // start trigger is not later than now.
            Assert.True(Next(ScheduleRecurrence.Once, -1, 1).Item1.TriggerTime <= now);
            // A Once schedule whose end has passed gives no triggers.
            Assert.Null(Next(ScheduleRecurrence.Once, -2, -1));

            // A daily schedule from 10:00 to 11:00 that is over today moves to 10:00 tomorrow.
            Assert.Equal(now.AddHours(-2).AddDays(1), Next(ScheduleRecurrence.Daily, -2, -1).Item1.TriggerTime);
            // A weekly schedule that started 50 h ago, at 10:00 two days back, moves forward seven
            // days from that start.
            Assert.Equal(now.AddHours(-50).AddDays(7), Next(ScheduleRecurrence.Weekly, -50, -49).Item1.TriggerTime);
            // With the recurrence ending at now, the next daily occurrence falls past that end, so
            // no trigger is given.
            Assert.Null(Next(ScheduleRecurrence.Daily, -2, -1, now));
        }

        [Fact]
        public void Playlist_item_becomes_its_program_or_the_player_with_its_media_file()
        {
            var file = PointSettingsAt(TestSupport.NewTempFolder());
            // The player path setting is what a media item is turned into.
            File.WriteAllText(file, "{\"GatewayIp\":\"127.0.0.1\",\"LocationName\":\"Lobby\",\"PotPlayerPath\":\"/usr/bin/player\"}");
            var screen = new ScreenInfo { ScreenID = "s1" };

            var video = global::AldeLix.DraroLio.Util.NativizeApp.Nativize(new PlaylistItem { Id = 4, File = new MediaFile { FileName = "a.mp4", Duration = TimeSpan.FromSeconds(30) } }, screen);
            Assert.Equal("/usr/bin/player", video.FullPath);
            // The media file name is passed as the last parameter, in quotes.
            Assert.EndsWith("a.mp4\"", video.Parameters);
            // Duration and screen come from the media file and from the screen given to Nativize.
            Assert.Equal(TimeSpan.FromSeconds(30), video.TimeDuration);
            Assert.Equal("s1", video.ScreenID);

            var web = global::AldeLix.DraroLio.Util.NativizeApp.Nativize(new PlaylistItem { Id = 5, FullPath = "/opt/SelraRen.exe", Parameters = "http://x", TimeDuration = TimeSpan.FromMinutes(1), PositionInPlaylist = 2 }, screen);
            // An item with its own program keeps its ID, parameters and position in the playlist.
            Assert.Equal(new object[] { 5, "http://x", 2 }, new object[] { web.ID, web.Parameters, web.PositionInPlaylist });

            // An item with neither a program nor a media file gives null.
            Assert.Null(global::AldeLix.DraroLio.Util.NativizeApp.Nativize(new PlaylistItem { Id = 6 }, screen));
        }

        /// <summary>A gateway's login and token check on 127.0.0.1: "secret" is the only password, "tok" the only token.</summary>
        private static HttpListener FakeGateway(int port)
        {
            // The listener answers each request one at a time on a background task.
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is stopped or closed, which ends the
                    // loop and the task.
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    var body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                    var path = context.Request.Url.AbsolutePath;
                    // Login goes to /desktopToken and succeeds only when the form body carries
                    // password=secret; every other path checks that the bearer token is "tok".
                    var (code, answer) = path == "/desktopToken"
                        ? (body.Contains("password=secret") ? (200, "{\"access_token\":\"tok\",\"expires_in\":600}") : (400, "{\"error\":\"unknown_user\"}"))
                        : context.Request.Headers["Authorization"] == "Bearer tok" ? (200, "true") : (401, "");
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.StatusCode = code;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void Login_stores_a_token_the_gateway_accepts_and_reports_refusals_and_an_absent_gateway()
        {
            // Settings point at a port that only this fake gateway listens on.
            var port = TestSupport.FreePort();
            var file = PointSettingsAt(TestSupport.NewTempFolder());
            File.WriteAllText(file, $"{{\"GatewayIp\":\"127.0.0.1\",\"GatewayPort\":{port},\"LocationName\":\"Lobby\"}}");
            var folder = TestSupport.NewTempFolder();
            var previous = Directory.GetCurrentDirectory();
            // The current directory is changed so that auth.json goes into a temporary folder.
            Directory.SetCurrentDirectory(folder);
            var gateway = FakeGateway(port);
            try
            {
                var refused = AuthenticationManager.Login("admin@example.test", "wrong").Result;
                Assert.False(refused.Success);
                Assert.Equal(global::AldeLix.Constants.AuthenticationConstants.ErrorMessages.InvalidUsernameOrPassword, refused.Error);
                // With no token stored, the token check against the gateway fails.
                Assert.False(global::AldeLix.Services.Singletones.SetupService.Instance.IsTokenValid());

                var result = AuthenticationManager.Login("admin@example.test", "secret").Result;
                Assert.True(result.Success);
                // expires_in is 600, so the expiry must be about 600 s from now; the window allows
                // 10 s either way.
                Assert.InRange(result.Token.ExpiresAt, DateTime.Now.AddSeconds(590), DateTime.Now.AddSeconds(610));
                // The token is stored explicitly so that IsTokenValid has one to send.
                new TokenManager().RefreshToken(result.Token);
                Assert.True(global::AldeLix.Services.Singletones.SetupService.Instance.IsTokenValid());

                new TokenManager().RefreshToken(new TokenModel { AccessToken = "revoked", ExpiresAt = DateTime.Now.AddMinutes(5) });
                // The token "revoked" has not expired, but the gateway answers 401, so validity
                // depends on the server's answer and not only on the expiry.
                Assert.False(global::AldeLix.Services.Singletones.SetupService.Instance.IsTokenValid());

                // After Stop nothing listens on the port, so the next login cannot connect.
                gateway.Stop();
                var absent = AuthenticationManager.Login("admin@example.test", "secret").Result;
                Assert.Equal(global::AldeLix.Constants.AuthenticationConstants.ErrorMessages.ServerIsNotAvailable, absent.Error);
            }
            finally
            {
                gateway.Close();
                Directory.SetCurrentDirectory(previous);
            }
        }
    }
}
