/*
 * Runs the installer's custom actions end to end by starting a bash script with a temporary
 * machine folder and Key=Value CustomActionData arguments. Each test then checks what the actions
 * left behind: IIS and IIS Express configuration, JSON settings, moved files, a schedule file, a
 * netsh-style state file and the trial start date. Each test instance gets its own machine folder
 * and takes snapshots of the shared folders in its field initialisers. Dispose puts the snapshots
 * back, so tests that delete or rewrite shared data do not affect one another. Run checks the exit
 * code against the expected outcome and returns the output, so tests can look for log lines in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Maw.Common.Domain.Enums.Licensing;
using Maw.Common.Licensing;
using Xunit;

namespace Maw.Tests.Installer
{
    /// <summary>
    /// Runs each custom action the way the installer does, through the example host (005 example/run.sh) on a sample
    /// machine laid out in a temporary folder. The shared application data folders are /usr/share/... under Mono;
    /// what the tests find there is put back afterwards.
    /// </summary>
    public class CustomActionTests : IDisposable
    {
        /// <summary>
        /// These folders are static, real paths outside the machine folder, so every test shares
        /// them; that is why each one is kept on construction and put back on dispose.
        /// </summary>
        static readonly string Bravavan = TestSupport.AgentSettingsFolder;
        static readonly string MellaRo = "/usr/share/MellaRo";
        static readonly string Licensing = "/usr/share/Bravavan Technologies/Licensing";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own machine folder,
        /// and every MachinePath result lies under it.
        /// </summary>
        readonly string machine = TestSupport.NewTempFolder();
        /// <summary>
        /// Field initialisers run before the test body, so the folder is kept in its state from
        /// before the test; whatever Keep returns is passed to PutBack in Dispose.
        /// </summary>
        readonly string savedBravavan = TestSupport.Keep(Bravavan);
        readonly string savedMellaRo = TestSupport.Keep(MellaRo);
        readonly string savedLicensing = TestSupport.Keep(Licensing);

        public void Dispose()
        {
            // The shared folders are restored first, then the whole machine folder is deleted
            // recursively.
            TestSupport.PutBack(Bravavan, savedBravavan);
            TestSupport.PutBack(MellaRo, savedMellaRo);
            TestSupport.PutBack(Licensing, savedLicensing);
            Directory.Delete(machine, true);
        }

        /// <summary>
        /// The parts are combined, then appended to the machine folder: MachinePath("home",
        /// "AppData") gives &lt;machine&gt;/home/AppData; every call here passes relative parts, so
        /// the result stays inside the machine folder.
        /// </summary>
        string MachinePath(params string[] parts) => Path.Combine(machine, Path.Combine(parts));

        /// <summary>
        /// The Windows install folder names are kept as plain directory names inside the machine
        /// folder.
        /// </summary>
        string Install => MachinePath("Program Files (x86)", "Monitors AnyWhere");

        /// <summary>
        /// The file is read again on each access, so a local copy of the text is a snapshot from
        /// the moment it was read.
        /// </summary>
        string IisConfig => File.ReadAllText(MachinePath("inetsrv", "config", "applicationHost.config"));

        /// <summary>Runs the actions with this CustomActionData; returns the example's output (results and log).</summary>
        string Run(bool succeeds, params string[] arguments)
        {
            string script = TestSupport.PathOf("005_MAWWEBCustomAction", "example", "run.sh");
            // Every word (script, machine folder, then each argument) is wrapped in double quotes,
            // with inner quotes backslash-escaped, so values with spaces, ';' or '&' reach the
            // script as single arguments; Password=p&ss;1 travels as "Password=p&ss;1".
            string quoted = string.Join(" ", new[] { script, machine }.Concat(arguments).Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
            var (exitCode, output) = TestSupport.Run("bash", quoted);
            // The check works in both directions: an expected failure that exits with 0 also fails
            // the test; the output is the assertion message, so the script's log shows when the
            // check fails.
            Assert.True(succeeds == (exitCode == 0), output);
            return output;
        }

        /// <summary>
        /// Keys with empty values, such as UpdateServerHost=, are still present, which matters
        /// because a missing key fails the action.
        /// </summary>
        static readonly string[] ClientData =
        {
            "ServerPort=8080", "ServerSSLPort=8443", "UpdateServerHost=", "ApiUrl=api.local", "DomainName=.example.test",
            "SubDomain=screens", "IsHttpsConnection=false", "IsHttpsServerConnection=true", "ServerApiUrl="
        };

        [Fact]
        public void EditClientConfigPointsTheWebClientAtTheServer()
        {
            // The action name comes first, then InstallFolderPath, then the shared client data.
            Run(true, new[] { "EditClientConfig", "InstallFolderPath=" + Install }.Concat(ClientData).ToArray());
            string json = File.ReadAllText(Path.Combine(Install, "WEB.Client", "assets", "config", "development.json"));
            // No desktop client is installed and the server is https only, so the SSL port is taken.
            Assert.Equal("{\"production\":false,\"host\":\"https://screens.example.test:8443/\",\"api\":\"https://screens.example.test:8443/api/\",\"serverPort\":\"8443\"}", json);
        }

        [Fact]
        public void AMissingCustomActionDataKeyFailsTheAction()
        {
            // The data is the same as above but without InstallFolderPath, so the script must exit
            // non-zero and name both the failing action and the missing key.
            string output = Run(false, new[] { "EditClientConfig" }.Concat(ClientData).ToArray());
            Assert.Contains("EditClientConfig: Failure", output);
            Assert.Contains("KeyNotFoundException: The given key 'InstallFolderPath'", output);
        }

        [Fact]
        public void EditDesktopClientConfigWritesTheAgentsSettings()
        {
            // Removes any earlier configs.json, so the checks below read only what this action
            // wrote.
            File.Delete(Path.Combine(Bravavan, "configs.json"));
            Run(true, "EditDesktopClientConfig", "DesktopPort=8090", "DesktopDomain=127.0.0.5", "LocationName=Lobby", "GatewaySSLPort=8443",
                "DomainName=.example.test", "IsHttpsConnection=true", "IsInstallOSBaseChecked=false");
            // The installed config is the agent's own (run.sh copies 003's AldeLix.exe.config), so its hub and path are kept.
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Bravavan, "configs.json")));
            // As the expected values show, the dots in DesktopDomain become hyphens and DomainName
            // is appended; the port is GatewaySSLPort because IsHttpsConnection is true.
            Assert.Equal(("127-0-0-5.example.test", "8443", "true", "Lobby", "GatewayHub", ""),
                ((string)json["GatewayIp"], (string)json["GatewayPort"], (string)json["UseHttpsConnection"], (string)json["LocationName"],
                 (string)json["HubName"], (string)json["SignalRPath"]));
        }

        [Fact]
        public void AppPoolIdentityIsSetThenReadBackAndSetAgainOnUpdate()
        {
            // The password holds '&' and ';'; the check below expects the '&' escaped as &amp; in
            // applicationHost.config, with the ';' kept inside the value.
            Run(true, "SetAppPoolIdentityCurrentUser", "UserName=MACHINE\\installer", "Password=p&ss;1");
            Assert.Contains("<processModel identityType=\"SpecificUser\" userName=\"MACHINE\\installer\" password=\"p&amp;ss;1\" />", IisConfig);

            // Clears the log in the MellaRo folder, so the equality check after the update reads
            // only what these runs wrote.
            File.Delete(Path.Combine(MellaRo, "log.txt"));
            // An upgrade reads the credentials, puts the pool back with another identity, then sets them again, each action
            // in a host process of its own.
            Run(true, "GetUserCredentialsUpdate");
            // Blank credentials overwrite the pool identity, so the final check can only pass if
            // the last action reapplies the user read by GetUserCredentialsUpdate.
            Run(true, "SetAppPoolIdentityCurrentUser", "UserName=", "Password=");
            Run(true, "SetAppPoolIdentityCurrentUserUpdate");
            // After the three runs, the log holds exactly the user name and nothing else.
            Assert.Equal("MACHINE\\installer", File.ReadAllText(Path.Combine(MellaRo, "log.txt")));
            Assert.Contains("userName=\"MACHINE\\installer\" password=\"p&amp;ss;1\"", IisConfig);
        }

        [Fact]
        public void DesktopClientDataIsParkedAndBroughtBack()
        {
            // Creates the agent folder in case it is absent, then seeds data.json and synch.json
            // with different contents, so each file can be traced after it is moved.
            Directory.CreateDirectory(Bravavan);
            foreach (string name in new[] { "data", "synch" })
                File.WriteAllText(Path.Combine(Bravavan, name + ".json"), "{\"" + name + "\":1}");
            File.WriteAllText(Path.Combine(Bravavan, "configs.json"), "{\"LocationName\":\"Lobby\"}");

            // Parking moves the files into the machine's home AppData Local folder: the source
            // disappears and the moved file keeps its content.
            Run(true, "SaveDesktopClientData");
            Assert.False(File.Exists(Path.Combine(Bravavan, "data.json")));
            Assert.Equal("{\"data\":1}", File.ReadAllText(MachinePath("home", "AppData", "Local", "data.json")));
            // A config without a start delay gets one before it is moved away.
            Assert.Equal("{\"LocationName\":\"Lobby\",\"StartPlayingDelay\":\"0\"}", File.ReadAllText(MachinePath("home", "AppData", "Local", "configs.json")));

            // A parked file that cannot be moved back (the one left in its place is locked) fails the action.
            string locked = "\"" + Path.Combine(Bravavan, "synch.json") + "\"";
            // A new synch.json is written back in the original place and then made immutable with
            // chattr +i, so moving the parked file back cannot replace it.
            File.WriteAllText(Path.Combine(Bravavan, "synch.json"), "{}");
            // The finally block below clears the flag even if the assertion throws; otherwise the
            // file could not be replaced by the next run or removed when the shared folder is put
            // back.
            TestSupport.Run("chattr", "+i " + locked);
            try { Assert.Contains("Error: Access to the path", Run(false, "RewriteDesktopClientData")); }
            finally { TestSupport.Run("chattr", "-i " + locked); }

            // With the flag cleared, a second run succeeds: the parked synch.json replaces the
            // placeholder, and the AppData folder ends up empty, which shows that every parked
            // file, configs.json included, came back.
            Run(true, "RewriteDesktopClientData");
            Assert.Equal("{\"synch\":1}", File.ReadAllText(Path.Combine(Bravavan, "synch.json")));
            Assert.Empty(Directory.GetFiles(MachinePath("home", "AppData", "Local")));
        }

        [Fact]
        public void DeleteActionsRemoveTheScheduleAndTheDataFolder()
        {
            // A first run with nothing to delete must still succeed. The second run passes two
            // action names, which shows that both run in one call and that the folder goes
            // together with its contents.
            Run(true, "DeleteMellaRoFolder");
            File.WriteAllText(MachinePath("MachineSchedules.xml"), "<schedules />");
            Directory.CreateDirectory(Path.Combine(MellaRo, "maw-client"));

            Run(true, "DeleteScheduleConfig", "DeleteMellaRoFolder");
            Assert.False(File.Exists(MachinePath("MachineSchedules.xml")));
            Assert.False(Directory.Exists(MellaRo));
        }

        [Fact]
        public void IisSiteBindingsSurviveAnUpgrade()
        {
            // The copied site gets id 3, and its https binding, with certificate hash and store,
            // must appear after the copy's name in the text.
            Run(true, "CopyIISSite");
            string copied = IisConfig;
            Assert.Contains("<site name=\"MawWeb.ClientCopy\" id=\"3\">", copied);
            Assert.Contains("<binding protocol=\"https\" bindingInformation=\"*:443:\" certificateHash=\"0A1B2C3D4E5F60718293A4B5C6D7E8F901234567\" certificateStoreName=\"My\" />",
                copied.Substring(copied.IndexOf("MawWeb.ClientCopy")));

            // The upgrade puts the sites back with no bindings.
            string path = MachinePath("inetsrv", "config", "applicationHost.config");
            XDocument upgraded = XDocument.Load(path);
            // Removes the bindings from every site whose name does not end in Copy, so
            // RestoreBindings can only take them from the copy.
            upgraded.Descendants("site").Where(site => !((string)site.Attribute("name")).EndsWith("Copy")).Descendants("binding").Remove();
            upgraded.Save(path);

            Run(true, "RestoreBindings");
            string restored = IisConfig;
            // After the restore no copy site is left; the server's http binding is searched from
            // the server site's element onward, and the https binding in the text before that
            // element.
            Assert.DoesNotContain("Copy", restored);
            string server = restored.Substring(restored.IndexOf("<site name=\"MawWeb.Server\""));
            Assert.Contains("<binding protocol=\"http\" bindingInformation=\"*:8080:\" />", server);
            Assert.Contains("<binding protocol=\"https\" bindingInformation=\"*:443:\" certificateHash=\"0A1B2C3D4E5F60718293A4B5C6D7E8F901234567\" certificateStoreName=\"My\" />",
                restored.Substring(0, restored.Length - server.Length));
        }

        [Fact]
        public void IisExpressGetsTheServerSite()
        {
            Run(true, "CreateApplicationHostConfig");
            string config = MachinePath("home", "IISExpress", "config", "applicationHost.config");
            // The config is polled up to 100 times at 100 ms (about 10 s), as it may appear only
            // after the action returns; if it never appears, the read below throws.
            for (int i = 0; i < 100 && !File.Exists(config); i++)
                Thread.Sleep(100);

            // With https, SubDomain joined to DomainName gives the binding host, and ServerSSLPort
            // 8443 gives the port.
            Run(true, "UpdateIISExpressBindings", "IsHttpsServerConnection=true", "SubDomain=screens", "ServerSSLPort=8443",
                "DomainName=.example.test", "ServerPort=8080", "AppPoolDomain=server.local");
            string text = File.ReadAllText(config);
            Assert.Contains("<site name=\"MAWWEB.SERVER\" id=\"2\" serverAutoStart=\"true\">", text);
            Assert.Contains("physicalPath=\"" + Path.Combine(Install, "WEB.Server") + "\"", text);
            Assert.Contains("<binding protocol=\"https\" bindingInformation=\"*:8443:screens.example.test\" />", text);
            Assert.DoesNotContain("HttpLoggingModule", text);
        }
    
        [Fact]
        public void PrepareInstallServerFreesTheServersUrlReservations()
        {
            // A netsh-style state file in the machine's home folder, holding one reservation or
            // certificate entry per line.
            string state = MachinePath("home", "netsh-http.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(state));
            // The first four lines match the server's settings: ApiUrl on ServerPort and
            // ServerSSLPort, ApiUrl with its dot turned into a hyphen plus DomainName on 8443, and
            // the local host name on ClientPort; only the last line must remain.
            File.WriteAllLines(state, new[]
            {
                "urlacl url=http://api.local:8080/", "urlacl url=https://api-local.example.test:8443/", "sslcert ipport=api.local:8443",
                "urlacl url=http://" + System.Net.Dns.GetHostName() + ":4200/", "urlacl url=http://other.local:8080/"
            });
            Run(true, "PrepareInstallServer", "ServerPort=8080", "ClientPort=4200", "ServerSSLPort=8443", "ClientSSLPort=4443",
                "ApiUrl=api.local", "DomainName=.example.test");
            Assert.Equal(new[] { "urlacl url=http://other.local:8080/" }, File.ReadAllLines(state));
        }

        [Fact]
        public void TrialStartIsStoredOnceAndReadBack()
        {
            // Clears the real licensing folder (put back in Dispose), so the first run must record
            // a new start date.
            if (Directory.Exists(Licensing))
                Directory.Delete(Licensing, true);
            // The lower bound is set one second before the run; start.Value throws if no date was
            // stored, which fails the test.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            Run(true, "SetTrialPeriodStartDate");
            DateTime? start = LicenseManager.GetStartDate(SoftwareTypes.Maw);
            Assert.InRange(start.Value, before, DateTime.UtcNow);

            // Installing again does not restart the trial.
            Run(true, "SetTrialPeriodStartDate");
            // The second run must leave the stored date exactly as it was.
            Assert.Equal(start, LicenseManager.GetStartDate(SoftwareTypes.Maw));
        }

        [Fact]
        public void DropDatabaseReadsItsScriptAndLogsThatSqlServerIsAbsent()
        {
            // With no SQL Server the batches cannot run: that is logged and the uninstall goes on.
            string output = Run(true, "DropDatabase", "CreateDatabase=" + TestSupport.PathOf("005_MAWWEBCustomAction"),
                "ConnectionString=Server=" + MachinePath("no-server") + ";Database=MAWWEB;Integrated Security=True;Timeout=1");
            // The Server is a path that does not exist, with a 1 s timeout, so the connection
            // fails quickly; the action still reports Success, and the output holds the SQL
            // client's connection error.
            Assert.Contains("DropDatabase: Success", output);
            Assert.Contains("Snix_Connect", output);
        }

        [Fact]
        public void RegisterUserMakesTheFirstAdministratorInTheGatewaysDatabase()
        {
            // The Gateway's database lives under the machine folder and is reached through its
            // Socket path; it is disposed when the block ends.
            using (var database = new GatewayDatabase(machine))
            {
                // SQL Server is not here: its steps fail and are logged, and as the schema is not deployed the action fails;
                // the last step, the user, still goes to the Gateway's database.
                string connectionString = "Server=" + database.Socket + ";Database=maw;User Id=postgres;Password=unused;Timeout=2";
                // RegisterUser writes the server binding into the IIS Express config, so that
                // config is created first and polled for, as in IisExpressGetsTheServerSite.
                Run(true, "CreateApplicationHostConfig");
                string config = MachinePath("home", "IISExpress", "config", "applicationHost.config");
                for (int i = 0; i < 100 && !File.Exists(config); i++)
                    Thread.Sleep(100);

                // A local function, so the second call only changes the email and connection
                // string; it expects failure because the action fails as a whole.
                string Register(string email, string connection) => Run(false, "RegisterUser", "UserFirstName=Ada", "UserLastName=Admin",
                    "UserEmail=" + email, "UserCompany=Acme", "UserPassword=Secret1!", "CreateDatabase=" + TestSupport.PathOf("005_MAWWEBCustomAction"),
                    "ConnectionString=" + connection, "AppPoolDomain=server.local", "ServerPort=8080", "ServerSSLPort=8443", "SqlInstanceName=",
                    "RemoteConnectionString=", "DomainName=.example.test", "IsHttpsServerConnection=false");
                Register("ada@example.test", connectionString);

                // Joins users, user roles and roles, so that one row shows the user with its
                // status 1 and the Administrator role.
                Assert.Equal("ada@example.test|Ada|Admin|1|Administrator", database.Query(
                    "SELECT u.\"UserName\", u.\"FirstName\", u.\"LastName\", u.\"AccountStatus\", r.\"Name\" FROM \"AspNetUsers\" u " +
                    "JOIN \"AspNetUserRoles\" ur ON ur.\"UserId\" = u.\"Id\" JOIN \"AspNetRoles\" r ON r.\"Id\" = ur.\"RoleId\""));
                Assert.Contains("<binding protocol=\"http\" bindingInformation=\"*:8080:server.local\" />", File.ReadAllText(config));
                // The written connectionString has every ';' doubled, so the expected text doubles
                // each one; "...Database=maw;User Id..." is looked for as "...Database=maw;;User
                // Id...".
                Assert.Contains("connectionString=\"" + connectionString.Replace(";", ";;") + "\"",
                    File.ReadAllText(Path.Combine(Install, "WEB.Server", "bin", "Maw.Web.Data.dll.config")));

                // A user that cannot be made (its database is missing) is reported.
                Assert.Contains("database \"none\" does not exist", Register("bo@example.test", connectionString.Replace("Database=maw", "Database=none")));
            }
        }
    }
}
