/*
 * Exercises the machine commands that the agent carries out for the gateway, mostly against a
 * sandbox gateway that queues every request as text for the test to read in order. Programs the
 * agent starts, such as msiexec, shutdown, GetDeviceList.exe and the driver's host process, are
 * replaced by scripts on PATH that write their arguments to a record file or print fixed output.
 * One test runs its own HttpListener instead, to control the installer's download speed and to
 * fail the progress notices. The schedule test goes from a hub payload, through the XML file, to
 * the POST that the gateway receives.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AldeLix.DraroLio.HttpManagement;
using AldeLix.DraroLio.SystemManagement;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Walls.Managers;
using Maw.Common.Domain.Enums;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.ViewModels.ScheduleViewModels;
using Newtonsoft.Json;
using Microsoft.Win32;
using Xunit;

namespace Maw.Tests.AldeLix
{
    /// <summary>The machine operations the gateway sends: rename, update, shut-down and restart, the power schedule, the OSBASE licence keys.</summary>
    public class MachineTests
    {
        /// <summary>
        /// Takes the next gateway request, waiting up to 20 s, and fails the test if none arrives.
        /// </summary>
        private static string Next(BlockingCollection<string> requests)
        {
            Assert.True(requests.TryTake(out var request, 20000));
            return request;
        }

        [Fact]
        public void Rename_saves_the_location_and_tells_the_gateway()
        {
            var requests = new BlockingCollection<string>();
            var gateway = AgentSandbox.EnterWithGateway(requests);
            // The sandbox's settings file is configs.json in the current directory, where the
            // rename must be saved.
            var file = Path.Combine(Directory.GetCurrentDirectory(), "configs.json");
            try
            {
                SystemManager.RenameLocationAsync("Hall B").Wait();
                Assert.Contains("\"LocationName\":\"Hall B\"", File.ReadAllText(file));
                Assert.Equal("Hall B", SettingsService.Instance.Config.LocationName);
                Assert.StartsWith("POST /api/Machine/UpdateMachineTitle", Next(requests));
            }
            finally
            {
                gateway.Close();
            }
        }

        [Fact]
        public void Update_is_refused_for_an_older_version_and_a_newer_one_is_downloaded_from_the_gateway_and_installed()
        {
            var requests = new BlockingCollection<string>();
            var gateway = AgentSandbox.EnterWithGateway(requests);
            // The returned path is the record file that the msiexec script writes its arguments
            // into once it runs.
            var record = AgentSandbox.RecordingProgram("msiexec");
            // Removing any installer left by an earlier test ensures that the file checked below
            // was downloaded by this run.
            File.Delete(DesktopConstants.UpdateClientInstallerPath);
            try
            {
                // 0.9 is lower than the agent's version, so the update stops at a notice and
                // nothing is downloaded.
                SystemManager.UpdateClientAsync("0.9", ClientInstallerSources.Gateway, null).Wait();
                Assert.Contains("notify-user-with-message?message=Agent%20version%20should%20be%20less", Next(requests));

                SystemManager.UpdateClientAsync("99.0", ClientInstallerSources.Gateway, null).Wait();
                // The newer version causes four requests, in no fixed order, so all of them are
                // collected before searching.
                var seen = Enumerable.Range(0, 4).Select(_ => Next(requests)).ToList();
                Assert.Contains(seen, r => r.StartsWith("GET /api/Client/ClientService/Download-client"));
                Assert.Contains(seen, r => r.Contains("message=Client%20successfully%20downloaded%20installer."));
                Assert.True(AgentSandbox.WaitFor(() => File.Exists(record)));
                // The installer is run quietly from the fixed installer path, with the arguments
                // "/i", the path and "/qn".
                Assert.Equal($"/i {DesktopConstants.UpdateClientInstallerPath} /qn", File.ReadAllText(record).Trim());
                Assert.Equal("true", File.ReadAllText(DesktopConstants.UpdateClientInstallerPath));
            }
            finally
            {
                gateway.Close();
            }
        }

        [Fact]
        public void A_gateway_that_fails_the_progress_notices_neither_ends_the_agent_nor_keeps_them_or_their_connections_after_the_download()
        {
            var port = TestSupport.FreePort();
            AgentSandbox.Enter($"{{\"GatewayIp\":\"127.0.0.1\",\"GatewayPort\":{port}}}");
            new global::AldeLix.Services.Auth.TokenManager().RefreshToken(new global::AldeLix.Services.Auth.TokenModel { AccessToken = "tok", ExpiresAt = DateTime.Now.AddMinutes(10) });
            File.Delete(DesktopConstants.UpdateClientInstallerPath);
            var notices = 0;
            var gateway = new HttpListener();
            gateway.Prefixes.Add($"http://127.0.0.1:{port}/");
            // The test serves the gateway itself, so it can pause the download and fail the
            // progress notices.
            gateway.Start();
            // The installer comes in two halves 3 s apart; each progress notice is answered 500.
            void Answer(HttpListenerContext context)
            {
                if (context.Request.Url.AbsolutePath.EndsWith("Download-client"))
                {
                    // ContentLength64 is set to the total of 2000 bytes before the first half is
                    // sent, so the client knows how much is coming while it waits.
                    context.Response.KeepAlive = false;
                    context.Response.ContentLength64 = 2000;
                    context.Response.OutputStream.Write(new byte[1000], 0, 1000);
                    context.Response.OutputStream.Flush();
                    Thread.Sleep(3000);
                    context.Response.OutputStream.Write(new byte[1000], 0, 1000);
                }
                else if (context.Request.Url.AbsolutePath.EndsWith("update-percentage"))
                {
                    // Notices are handled on parallel tasks, so the count is increased atomically.
                    Interlocked.Increment(ref notices);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
            // Each request is handled on its own task, so a notice is answered while the download
            // is still paused.
            Task.Run(() => { while (gateway.IsListening) { HttpListenerContext context; try { context = gateway.GetContext(); } catch (Exception) { return; } Task.Run(() => Answer(context)); } });
            try
            {
                // The call may return before the file is complete, so the wait below polls for all
                // 2000 bytes.
                HttpManager.DownloadClientInstallerAsync(null, ClientInstallerSources.Gateway).Wait();
                Assert.True(AgentSandbox.WaitFor(() => File.Exists(DesktopConstants.UpdateClientInstallerPath) && new FileInfo(DesktopConstants.UpdateClientInstallerPath).Length == 2000));
                Thread.Sleep(1500);
                // Notices are counted 1.5 s after the download ends, then again 2.5 s later, and
                // the two counts must match, so no notice is sent after the download.
                var seen = notices;
                Assert.True(seen > 0);
                Thread.Sleep(2500);
                Assert.Equal(seen, notices);
                // Each notice's connection is closed once it is answered.
                Assert.DoesNotContain(File.ReadAllLines("/proc/net/tcp"), line => line.Contains($":{port:X4} 01 "));
            }
            finally
            {
                gateway.Close();
            }
        }

        [Fact]
        public void Shut_down_and_restart_run_the_system_shutdown_program()
        {
            AgentSandbox.Enter();
            var record = AgentSandbox.RecordingProgram("shutdown");
            ClientService.ShutDown();
            Assert.True(AgentSandbox.WaitFor(() => File.Exists(record)));
            ClientService.Restart();
            // Shut-down writes the first line, and the wait for two lines shows that restart ran
            // as well.
            Assert.True(AgentSandbox.WaitFor(() => File.ReadAllLines(record).Length == 2));
            // The shut-down flags come first, then the restart flags, each for "now".
            Assert.Equal(new[] { "-h now", "-r now" }, File.ReadAllLines(record));
        }

        [Fact]
        public void Power_schedule_is_kept_in_MachineSchedules_xml_and_reported_to_the_viewer()
        {
            var requests = new BlockingCollection<string>();
            var gateway = AgentSandbox.EnterWithGateway(requests);
            // Deleting the file ensures that the XML checked below was written by this call.
            File.Delete(ClientService.MachineSchedulesPath);
            // The hub's payload, and the JSON document that the GetScheduleData handler unwraps and posts.
            ClientService.SetMachineSchedule(JsonConvert.DeserializeObject<MachineSchedule>("{\"Days\":[{\"Day\":1,\"TurnOn\":\"08:00\",\"TurnOff\":\"20:30\"}]}"));
            Assert.Contains("<TurnOff>20:30</TurnOff>", File.ReadAllText(ClientService.MachineSchedulesPath));
            // GetSchedule returns the document as a JSON string literal, and unwrapping it gives
            // the JSON body to post.
            var body = JsonConvert.DeserializeObject<string>(ClientService.GetSchedule());
            try
            {
                ServerInteractionProvider.SendScheduleDataAsync(new StringContent(body, Encoding.UTF8, "application/json"), "ctx1").Wait();
                var sent = Next(requests);
                Assert.StartsWith("POST /api/Client/ClientService/GetScheduleData/ctx1 ", sent);
                // The body starts at the first '{' after the request line.
                var day = JsonConvert.DeserializeObject<ScheduleData>(sent.Substring(sent.IndexOf('{'))).Days.Single();
                Assert.Equal((DayOfWeek.Monday, "08:00", "20:30"), (day.Day, day.TurnOn, day.TurnOff));
            }
            finally
            {
                File.Delete(ClientService.MachineSchedulesPath);
                gateway.Close();
            }
        }

        [Fact]
        public void OSBASE_licence_keys_are_collected_only_while_the_driver_runs()
        {
            var requests = new BlockingCollection<string>();
            var gateway = AgentSandbox.EnterWithGateway(requests);
            // The registry is made private to the test before the uninstall entry that marks
            // OSBASE as installed is added.
            AgentSandbox.PrivateMachineRegistry();
            using (var entry = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\osbase"))
            {
                entry.SetValue("DisplayName", "OSBASE");
                entry.SetValue("DisplayVersion", "3.5.0");
            }
            System.Diagnostics.Process driver = null;
            try
            {
                WallsSignalRInteractionManager.GenerateOSBaseLicenseValues("AA-BB", "u1");
                Assert.StartsWith("GET /api/walls/wall-drivers/notify-user-osbase-state/u1?isRunning=False", Next(requests));
                // With the driver not running, nothing follows the state notice within 2 s: no
                // keys are collected.
                Assert.False(requests.TryTake(out _, 2000));

                // The driver's host process runs: the driver's tool lists the device keys, sent for a licence file.
                var tool = Path.Combine(Path.GetDirectoryName(AgentSandbox.RecordingProgram("GetDeviceList.exe")), "GetDeviceList.exe");
                File.AppendAllText(tool, "printf 'K-1\\nK-2\\n'\n");
                // A copy of sleep named WUDFHost gives a process with the host's name, placed next
                // to the tool.
                File.Copy("/bin/sleep", Path.Combine(Path.GetDirectoryName(tool), "WUDFHost"));
                driver = System.Diagnostics.Process.Start(Path.Combine(Path.GetDirectoryName(tool), "WUDFHost"), "60");
                WallsSignalRInteractionManager.GenerateOSBaseLicenseValues("AA-BB", "u1");
                Assert.StartsWith("GET /api/walls/wall-drivers/notify-user-osbase-state/u1?isRunning=True", Next(requests));
                var sent = Next(requests);
                Assert.StartsWith("POST /api/licenses/generate-osbase-license-keys-file ", sent);
                Assert.Contains("\"Keys\":[\"K-1\",\"K-2\"]", sent);
            }
            finally
            {
                // The driver sleeps for 60 s, so it is killed here to keep it from outliving the
                // test.
                driver?.Kill();
                gateway.Close();
            }
        }
    }
}
