/*
 * Runs the agent's ADB commands for user "u1" against a device folder and a recording gateway, and
 * checks the notice that each command posts back. Each command is awaited before its answer is
 * taken from the request queue, so answers are read in the order the commands ran. A folder named
 * after a device address stands for a connectable device, and state written by one command is read
 * back by the next: connect, then list, write and read the configuration, start, check status, and
 * update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using AldeLix.Walls.Managers;
using Xunit;

namespace Maw.Tests.AldeLix
{
    /// <summary>The agent's ADB commands run the adb stand-in (stubs/Adb on PATH) and answer to the gateway's api/ADB/notify-user-adb.</summary>
    public class AdbTests
    {
        [Fact]
        public void Adb_commands_drive_the_device_and_each_answer_reaches_the_gateway()
        {
            // Every HTTP request that reaches the gateway lands here as a string that starts with
            // its method and path, which is how the Answer helper matches routes.
            var requests = new BlockingCollection<string>();
            var gateway = AgentSandbox.EnterWithGateway(requests);
            var devices = TestSupport.NewTempFolder();
            Directory.CreateDirectory(Path.Combine(devices, "10.0.0.7:5555"));
            Environment.SetEnvironmentVariable("ADB_STANDIN_HOME", devices);
            // Putting the stubs/Adb folder first on PATH makes the adb that the agent starts
            // resolve there rather than to any system copy.
            Environment.SetEnvironmentVariable("PATH", TestSupport.PathOf("stubs", "Adb") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Waits up to 20 s for the next gateway request, fails if none comes or if its method
            // and path differ from the route, and returns the whole request for further checks.
            string Answer(string route = "POST /api/ADB/notify-user-adb ")
            {
                Assert.True(requests.TryTake(out var request, 20000));
                Assert.StartsWith(route, request);
                return request;
            }
            try
            {
                AdbSignalRInteractionManager.AdbConnectDevice("u1", "10.0.0.8").Wait();
                Assert.Contains("\"Error\":\"Invalid command\"", Answer());

                AdbSignalRInteractionManager.AdbConnectDevice("u1", "10.0.0.7").Wait();
                Assert.Contains("\"Message\":\"The device was successfully connected\"", Answer());

                AdbSignalRInteractionManager.AdbGetConnectedDevices("u1", "AA-BB").Wait();
                var list = Answer();
                // The listed device carries the port that the connect added to the bare IP.
                Assert.Contains("\"Device\":\"10.0.0.7:5555\",\"State\":\"device\"", list);
                // The physical address is not read from the device: it is the argument given to
                // the list command, echoed back.
                Assert.Contains("\"PhysicalAddress\":\"AA-BB\"", list);

                var key = Guid.NewGuid();
                // The random key makes the later read prove that it returns what this call wrote,
                // not a leftover value.
                AdbSignalRInteractionManager.AdbUpdateDefaultSpacedeskConfiguration("u1", "10.0.0.7", "10.0.0.1", "{\"Quality\":3}", key).Wait();
                Assert.Contains("\"ip\":\"10.0.0.7\"", Answer());
                AdbSignalRInteractionManager.AdbGetSpacedeskConfiguration("u1", "10.0.0.7").Wait();
                var config = Answer();
                Assert.Contains(key.ToString(), config);
                Assert.Contains("Quality", config);

                AdbSignalRInteractionManager.AdbStartSpacedesk("u1", "10.0.0.7").Wait();
                // The start's own notice is only drained here; the status read that follows is
                // what proves the app runs.
                Answer();
                AdbSignalRInteractionManager.AdbGetSpacedeskStatus("u1", "10.0.0.7").Wait();
                Assert.Contains("\"IsRunning\":true", Answer());

                AdbSignalRInteractionManager.AdbUpdateSpacedesk("u1", new List<string> { "10.0.0.7" }, true).Wait();
                // The update first fetches the package from the gateway, then posts one notice for
                // each device address.
                Answer("GET /api/ADB/download-spacedesk-file?isLatestVersion=False ");
                Assert.Contains("\"Message\":\"10.0.0.7\"", Answer());
                // The downloaded package must end up inside the device's apps folder.
                Assert.True(File.Exists(Path.Combine(devices, "10.0.0.7:5555", "apps", "spacedesk.apk")));
            }
            finally
            {
                gateway.Close();
            }
        }
    }
}
