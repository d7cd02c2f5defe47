/*
 * Starts a CpanelZoneEdit process on a free port, with a fixed user, a fixed token and a zone file
 * in a fresh temp folder. It then copies the built ConfigureCpanelDNSZone tool into that folder,
 * writes an appSettings config pointing at the process, runs the tool and returns the zone JSON
 * the process wrote. The tool must exit with code zero both when the token is accepted and when it
 * is refused. xUnit builds a new instance for each test, so every test gets its own process, port
 * and folder, and Dispose kills the process and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Maw.Tests.ConfigureCpanelDNSZone
{
    /// <summary>Runs the DNS-zone tool against the cPanel stand-in, as the installer leaves it configured.</summary>
    public class ConfigureCpanelDNSZoneTests : IDisposable
    {
        const string HostName = "screens.test";
        readonly string folder = TestSupport.NewTempFolder();
        readonly string zoneFile;
        readonly int port = TestSupport.FreePort();
        readonly Process cpanel;

        public ConfigureCpanelDNSZoneTests()
        {
            zoneFile = Path.Combine(folder, "zone.json");
            string stub = TestSupport.PathOf("stubs", "CpanelZoneEdit", "bin", "Debug", "net10.0", "CpanelZoneEdit.dll");
            cpanel = TestSupport.Start("dotnet", $"\"{stub}\" --port {port} --user owner --token secret --zone \"{zoneFile}\"");
            // Reading the first line blocks until the process has printed its start line, so the
            // tool never runs before the port is listening.
            cpanel.StandardOutput.ReadLine(); // "listening on ..."
        }

        string RunTool(string token)
        {
            string tool = Path.Combine(folder, "tool");
            TestSupport.CopyFolder(TestSupport.PathOf("004_ConfigureCpanelDNSZone", "bin", "Debug", "net10.0"), tool);
            // The config carries the token under test, while the process only accepts the token
            // given on its command line; any other value sent here is refused.
            File.WriteAllText(Path.Combine(tool, "ConfigureCpanelDNSZone.dll.config"),
                "<configuration><appSettings>" +
                "<add key=\"UserName\" value=\"owner\" /><add key=\"Token\" value=\"" + token + "\" />" +
                "<add key=\"HostName\" value=\"" + HostName + "\" />" +
                "<add key=\"CpanelUrl\" value=\"http://127.0.0.1:" + port + "\" />" +
                "</appSettings></configuration>");
            var (exitCode, output) = TestSupport.Run("dotnet", "\"" + Path.Combine(tool, "ConfigureCpanelDNSZone.dll") + "\"");
            Assert.True(exitCode == 0, output);
            // A zone file that was never written counts as an empty record list, the JSON array
            // [].
            return File.Exists(zoneFile) ? File.ReadAllText(zoneFile) : "[]";
        }


        [Fact]
        public void MissingRecordIsAddedAndNotAddedTwice()
        {
            string afterFirst = RunTool("secret");
            // One A record, named after the machine's IPv4 address with dashes.
            var record = Regex.Match(afterFirst, "^\\[\\{\"domain\":\"screens.test\",\"name\":\"(\\d+)-(\\d+)-(\\d+)-(\\d+).screens.test.\",\"type\":\"A\",\"address\":\"([0-9.]+)\"\\}\\]$");
            Assert.True(record.Success, afterFirst);
            // The dashed name must match the address. Example: the name 10-0-0-5.screens.test.
            // must carry the address 10.0.0.5.
            Assert.Equal(string.Join(".", record.Groups[1], record.Groups[2], record.Groups[3], record.Groups[4]), record.Groups[5].Value);

            string afterSecond = RunTool("secret");
            // The second run must leave the file byte for byte unchanged, so an existing record is
            // kept and not added again.
            Assert.Equal(afterFirst, afterSecond);
        }

        [Fact]
        public void WrongTokenAddsNothing()
        {
            Assert.Equal("[]", RunTool("wrong"));
        }

        public void Dispose()
        {
            try { cpanel.Kill(); } catch (InvalidOperationException) { }
            cpanel.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
