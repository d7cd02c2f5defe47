/*
 * Windows Installer custom actions that set up a web server and its desktop and browser clients
 * during install, upgrade and removal. The deferred actions read their inputs from
 * session.CustomActionData and write JSON client configs, IIS site bindings and the per-user IIS
 * Express applicationHost.config. Some actions work in pairs and their order matters.
 * GetUserCredentialsUpdate saves the app pool identity to a DPAPI-protected file, and
 * SetAppPoolIdentityCurrentUserUpdate reads, deletes and reapplies it. CopyIISSite parks site
 * bindings in "Copy" sites, and RestoreBindings moves them back. SaveDesktopClientData and
 * RewriteDesktopClientData move the same three JSON files in opposite directions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using MAWWEB.CustomAction.Constants;
using MAWWEB.CustomAction.Extensions;
using MAWWEB.CustomAction.Helpers;
using Newtonsoft.Json;

namespace MAWWEB.CustomAction.CustomActions
{
    public static class ConfigCustomActions
    {
        // Used to save user credentials, in order to start the app_pool service. Each custom action
        // runs in a host process of its own, so they are also parked, protected, in this file:
        public static string UserName { get; private set; }
        public static string UserPassword { get; private set; }
        /// <summary>
        /// Sits under the local application data folder of the account running the action.
        /// DataProtectionScope.LocalMachine lets any process on the same machine unprotect it, so
        /// the reading action does not have to run as the writing account.
        /// </summary>
        private static readonly string UserCredentialsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "apppool-credentials.dat");
        /// <summary>
        /// Rewrites the browser client's development.json under InstallFolderPath with the server
        /// host, the API URL and the port. The deferred action gets its values through
        /// CustomActionData, so every key read below must be passed in by the installer.
        /// </summary>
        [CustomAction]
        public static ActionResult EditClientConfig(Session session)
        {
            session.Log($"Edit api config for Angular Client");

            string programFilesPath = Environment.Is64BitOperatingSystem ? Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%") : Environment.GetEnvironmentVariable("ProgramW6432");

            session.Log(@"Environment.SpecialFolder.ProgramFilesX86 ==> " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            session.Log(@"Environment.Is64BitOperatingSystem ? Environment.ExpandEnvironmentVariables ==> " + programFilesPath);
            session.Log(@"Environment.ExpandEnvironmentVariables( % ProgramFiles(x86) % ) ==> " + Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"));
            session.Log(@"Environment.GetEnvironmentVariable(ProgramW6432) ==> " + Environment.GetEnvironmentVariable("ProgramW6432"));

            session.Log("installFolderPath ==> " + session.CustomActionData["InstallFolderPath"]);

            // Change api endpoint:
            var apiConfigPath = Path.Combine(session.CustomActionData["InstallFolderPath"], "WEB.Client", "assets", "config", "development.json");

            string serverPort = session.CustomActionData["ServerPort"];
            string serverSslPort = session.CustomActionData["ServerSSLPort"];
            string updateServerHost = session.CustomActionData["UpdateServerHost"];
            var clientApiHost = session.CustomActionData["ApiUrl"];
            string domainName = session.CustomActionData["DomainName"];
            string subDomainName = session.CustomActionData["SubDomain"];
            string isHttpsConnection = session.CustomActionData[ConfigsConstants.IsHttpsConnection];
            string isHttpsServerConnection = session.CustomActionData[ConfigsConstants.IsHttpsServerConnection];

            if (session.CustomActionData["ServerApiUrl"] != "")
            {
                var serverApiUrl = session.CustomActionData["ServerApiUrl"];
            }

            var clientApiHostNew = "https://" + subDomainName + domainName + ":" + serverSslPort + "/";

            // A non-empty UpdateServerHost replaces the whole built URL, scheme and port included;
            // only a trailing "/" is appended.
            if (updateServerHost != "")
            {
                clientApiHostNew = updateServerHost + "/";
            }

            // Only IOException is turned into a logged error result. A malformed JSON file, or a
            // flag that bool.Parse rejects, throws out of the action instead.
            try
            {
                string jsonFileContent;
                using (StreamReader sr = new StreamReader(apiConfigPath))
                {
                    jsonFileContent = sr.ReadToEnd();
                    sr.Close();
                }

                // The dynamic result is a Json.NET object, so assigning host, api and serverPort
                // overwrites those properties or adds them when absent. All other properties keep
                // their values.
                dynamic jsonObj = JsonConvert.DeserializeObject(jsonFileContent);
                jsonObj.host = clientApiHostNew;
                jsonObj.api = clientApiHostNew + "api/";
                // The port is chosen in this order. An HTTPS-only server install (no desktop
                // client executable, HTTPS server flag true) takes the SSL port. Otherwise
                // IsHttpsConnection "true" takes the SSL port and "false" the plain port. Both
                // flags must parse as true or false.
                jsonObj.serverPort = IsOnlyHttpsServerInstallation(isHttpsServerConnection) ? serverSslPort : bool.Parse(isHttpsConnection.ToLower()) ? serverSslPort : serverPort;
                // Formatting.None writes the file back on a single line, so the original
                // indentation is lost.
                var output = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.None);

                // StreamWriter on a path truncates the existing file before writing the new
                // content.
                using (StreamWriter sw = new StreamWriter(apiConfigPath))
                {
                    sw.Write(output);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (IOException e)
            {
                return session.LogAndSetErrorMessage(e);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Builds the desktop client's JSON config: defaults come from the key/value nodes of the
        /// client XML config, then installer parameters override them. The result is written to
        /// ClientConfigPath.
        /// </summary>
        [CustomAction]
        public static ActionResult EditDesktopClientConfig(Session session)
        {
            session.Log(LogConstants.EditDesktopClientLogMessage);

            var sessionEnvironmentLog = "";

            sessionEnvironmentLog += $"Is64BitOperatingSystem ==> {Environment.Is64BitOperatingSystem}\n";
            sessionEnvironmentLog += @"Environment.SpecialFolder.ProgramFiles ==> " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\n";
            sessionEnvironmentLog += @"Environment.SpecialFolder.ProgramFilesX86 ==> " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\n";
            sessionEnvironmentLog += @"Environment.ExpandEnvironmentVariables( % ProgramFiles(x86) % ) ==> " + Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%") + "\n";
            sessionEnvironmentLog += @"Environment.GetEnvironmentVariable(ProgramW6432) ==> " + Environment.GetEnvironmentVariable("ProgramW6432") + "\n";

            session.Log(sessionEnvironmentLog);
            session.Log("ConfigsConstants.ProgramFilesPath ==> " + ConfigsConstants.ProgramFilesPath);

            //package parameters:
            string gatewayPortConfigParameter = session.CustomActionData[ConfigsConstants.GatewayPortInstallerParameter];
            string gatewayIpConfigParameter = session.CustomActionData[ConfigsConstants.GatewayIpInstallerParameter];
            string locationNameParameter = session.CustomActionData[ConfigsConstants.LocationNameParameter];
            string gatewaySslPortConfigParameter = session.CustomActionData[ConfigsConstants.GatewaySSLPortConfigParameter];
            string domainNameConfigParameter = session.CustomActionData[ConfigsConstants.DomainNameParameter];
            string isHttpsConnection = session.CustomActionData[ConfigsConstants.IsHttpsConnection];
            string isInstallOSBaseCheckedParameter = session.CustomActionData[ConfigsConstants.IsInstallOSBaseCheckedParameter];
            // Reads the delay from the current client config before it can be overwritten, so a
            // value the user already has survives a reinstall.
            string startPlayingDelayParameter = StartPlayingDelay();

            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(ConfigsConstants.ClientXmlConfigPath);
                // ToDictionary throws on a duplicate key, and a node missing either attribute
                // throws a null reference. Both land in the general catch below and fail the
                // action.
                var configJson = xmlDoc.SelectNodes(ConfigsConstants.DesktopConfigXmlPath)
                    .Cast<XmlNode>()
                    .ToDictionary(
                        x => x.Attributes[ConfigsConstants.XmlKeyParameter].Value,
                        x => x.Attributes[ConfigsConstants.XmlValueParameter].Value);

                // When no earlier delay exists, the default depends on whether the driver package
                // is already registered as installed or the user ticked its install option. Either
                // condition picks the OS-base delay; otherwise the other default is used.
                if (string.IsNullOrWhiteSpace(startPlayingDelayParameter))
                {
                    // CHECK IF OS-BASE PACKAGE IS BEING INSTALLED
                    configJson[ConfigsConstants.StartPlayingDelayParameter] = MAWWEB.WPFWizard.Helpers.InstallationSoftwareHelper.IsApplicationInstalled(MAWWEB.WPFWizard.Constants.PackageConstants.OSBaseDriverRegistryName) || bool.Parse(isInstallOSBaseCheckedParameter.ToLower()) ? ConfigsConstants.DefaultOSBASEStartPlayingDelay : ConfigsConstants.DefaultSpacedeskStartPlayingDelay;
                }
                else
                {
                    configJson[ConfigsConstants.StartPlayingDelayParameter] = startPlayingDelayParameter;
                }

                configJson[ConfigsConstants.LocationNameParameter] = string.IsNullOrWhiteSpace(locationNameParameter)
                    ? ConfigsConstants.DefaultLocationName
                    : locationNameParameter;
                // With a blank gateway port the default is used whatever the HTTPS flag says.
                // Otherwise the HTTPS flag picks the SSL port parameter over the plain one.
                if (string.IsNullOrWhiteSpace(gatewayPortConfigParameter))
                {
                    configJson[ConfigsConstants.GatewayPortConfigParameter] = ConfigsConstants.DefaultGatewayPort;
                }
                else
                {
                    configJson[ConfigsConstants.GatewayPortConfigParameter] = bool.Parse(isHttpsConnection.ToLower()) ? gatewaySslPortConfigParameter : gatewayPortConfigParameter;
                }

                if (bool.Parse(isHttpsConnection.ToLower()))
                {
                    configJson[ConfigsConstants.GatewayIpConfigParameter] = gatewayIpConfigParameter.Replace('.', '-') +
                                                                            domainNameConfigParameter;
                    configJson[ConfigsConstants.UseHttpsConnection] = "true";
                }
                else
                {
                    configJson[ConfigsConstants.GatewayIpConfigParameter] = gatewayIpConfigParameter;
                    configJson[ConfigsConstants.UseHttpsConnection] = "false";
                }

                var output =
                    JsonConvert.SerializeObject(configJson, Newtonsoft.Json.Formatting.None);

                // The file is written when the location is non-blank or no file exists yet.
                // Because the location was replaced by the default when blank, the first test
                // fails only if that default is itself blank.
                if (!string.IsNullOrWhiteSpace(configJson[ConfigsConstants.LocationNameParameter]) || !File.Exists(ConfigsConstants.ClientConfigPath))
                    File.WriteAllText(ConfigsConstants.ClientConfigPath,
                        output);
            }
            catch (Exception e)
            {
                // The helper's return value is discarded and Failure is returned explicitly, so
                // any exception here stops the install.
                session.LogAndSetErrorMessage(e);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Sets the server app pool identity from UserName and Password in CustomActionData. Only
        /// IOException is turned into an error result; other exceptions from the helper propagate.
        /// </summary>
        [CustomAction]
        public static ActionResult SetAppPoolIdentityCurrentUser(Session session)
        {
            string userName = session.CustomActionData["UserName"];
            string password = session.CustomActionData["Password"];

            try
            {
                CustomActionsHelper.ChangeAppPoolIdentity(userName, password);
            }
            catch (IOException e)
            {
                return session.LogAndSetErrorMessage(e);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Reads the current identity of the server app pool through the IIS 6 compatibility WMI
        /// namespace (root/MicrosoftIISv2) by running PowerShell under cmd. The result is stored
        /// for SetAppPoolIdentityCurrentUserUpdate, which may run in another host process.
        /// </summary>
        [CustomAction]
        public static ActionResult GetUserCredentialsUpdate(Session session)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                // The script prints the user name, then "_delimeter", then the password, each on
                // its own line, because Write-Output emits every argument separately.
                process.StartInfo.Arguments = "/C powershell -command \"$userCreds =  Get-CimInstance -Namespace root/MicrosoftIISv2 -ClassName IIsApplicationPoolSetting -Property Name, WAMUserName, WAMUserPass | Where Name -eq W3SVC/APPPOOLS/MawWeb.Server | Select WAMUserName, WAMUserPass; $userCreds.WAMUserName; Write _delimeter $userCreds.WAMUserPass\"";
                process.Start();
                process.WaitForExit();
                // Removing the newlines joins the three lines. "user1", "_delimeter", "pw1"
                // becomes "user1_delimeterpw1", which the split below turns back into "user1" and
                // "pw1".
                var credentialsOutput = process.StandardOutput.ReadToEnd().Replace(Environment.NewLine, string.Empty);
                string[] delimiters = { "_delimeter" };
                // If the delimiter is missing, both properties get the whole output. The values
                // are read later, from the file, by SetAppPoolIdentityCurrentUserUpdate.
                UserName = credentialsOutput.Split(delimiters, StringSplitOptions.None).FirstOrDefault();
                UserPassword = credentialsOutput.Split(delimiters, StringSplitOptions.None).LastOrDefault();
                // Name and password are joined with "\n" and protected before writing.
                // SetAppPoolIdentityCurrentUserUpdate splits on the same character and deletes the
                // file after reading it.
                File.WriteAllBytes(UserCredentialsPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(UserName + "\n" + UserPassword), null, DataProtectionScope.LocalMachine));
            }
            catch (IOException e)
            {
                return session.LogAndSetErrorMessage(e);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Fills in a missing start-playing delay in the client config, then moves configs.json,
        /// data.json and synch.json from the vendor folder under common application data into the
        /// running account's local application data. RewriteDesktopClientData moves them back.
        /// </summary>
        [CustomAction]
        public static ActionResult SaveDesktopClientData(Session session)
        {
            session.Log("Save desktop client configs");

            try
            {
                var localAppPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // Runs before the moves so the delay is added to ClientConfigPath while that file
                // is still where it was installed.
                UpdateClientConfigValues();

                CustomActionsHelper.MoveFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies",
                    "maw-client", @"configs.json"), Path.Combine(localAppPath, @"configs.json"));
                CustomActionsHelper.MoveFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies",
                    "maw-client", @"data.json"), Path.Combine(localAppPath, @"data.json"));
                CustomActionsHelper.MoveFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies",
                    "maw-client", @"synch.json"), Path.Combine(localAppPath, @"synch.json"));
            }
            catch (IOException e)
            {
                // Only I/O failures fail the action. Any other exception is logged and the action
                // still reports Success.
                return session.LogAndSetErrorMessage(e);
            }
            catch (Exception e)
            {
                session.Log(e.Message);

                return ActionResult.Success;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Mirror of SaveDesktopClientData: moves the three JSON files from local application data
        /// back into the vendor folder under common application data. LocalApplicationData depends
        /// on the account, so both actions must run as the same user for the files to be found.
        /// </summary>
        [CustomAction]
        public static ActionResult RewriteDesktopClientData(Session session)
        {
            session.Log("Save desktop client configs");

            try
            {
                string destPathCommonFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies",
                    "maw-client");

                CustomActionsHelper.MoveFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"configs.json"), Path.Combine(destPathCommonFolder, @"configs.json"));
                CustomActionsHelper.MoveFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"data.json"), Path.Combine(destPathCommonFolder, @"data.json"));
                CustomActionsHelper.MoveFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"synch.json"), Path.Combine(destPathCommonFolder, @"synch.json"));
            }
            catch (IOException e)
            {
                return session.LogAndSetErrorMessage(e);
            }
            catch (Exception e)
            {
                // Any other failure (access denied, say) also leaves the data unrestored, so it fails
                // the action too.
                return session.LogAndSetErrorMessage(e);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Restores the app pool identity captured by GetUserCredentialsUpdate. The protected file
        /// is preferred; without it the static properties are used, and those hold values only if
        /// the capturing action ran in this same process.
        /// </summary>
        [CustomAction]
        public static ActionResult SetAppPoolIdentityCurrentUserUpdate(Session session)
        {
            try
            {
                if (File.Exists(UserCredentialsPath))
                {
                    var saved = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(UserCredentialsPath), null, DataProtectionScope.LocalMachine)).Split('\n');
                    // The file is deleted as soon as it is decoded, so the saved credentials are
                    // used at most once.
                    File.Delete(UserCredentialsPath);
                    UserName = saved[0];
                    UserPassword = saved[1];
                }
                File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MellaRo", "log.txt"), UserName);

                // An empty or missing name leaves the app pool identity unchanged rather than
                // setting a blank account.
                if (!string.IsNullOrEmpty(UserName))
                {
                    CustomActionsHelper.ChangeAppPoolIdentity(UserName, UserPassword);
                }
            }
            catch (IOException e)
            {
                return session.LogAndSetErrorMessage(e);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Starts IIS Express and returns at once without waiting for it or stopping it. IIS
        /// Express creates its per-user applicationHost.config when none exists, and
        /// UpdateIISExpressBindings only edits that file if it is present.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateApplicationHostConfig(Session session)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    FileName = ServerConstants.IisExpressFullPath
                };

                var iisExp = new Process { StartInfo = startInfo };

                iisExp.Start();

                return ActionResult.Success;
            }
            catch (Exception e)
            {
                return session.LogAndSetErrorMessage(e);
            }
        }

        /// <summary>
        /// Deletes the machine schedules config if present. Any failure, such as the file being
        /// locked, is logged and fails the action.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteScheduleConfig(Session session)
        {
            try
            {
                if (File.Exists(ClientConstants.MachineSchedulesConfigPath))
                {
                    File.Delete(ClientConstants.MachineSchedulesConfigPath);
                }
            }
            catch (Exception e)
            {
                session.LogAndSetErrorMessage(e);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Recursively deletes the client folder from ClientConstants. Every failure, including a
        /// folder that does not exist, is only logged, so this action reports Success whenever it
        /// finishes.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteMellaRoFolder(Session session)
        {
            try
            {
                Directory.Delete(ClientConstants.MellaRoFolderPath, true);
            }
            catch (Exception e)
            {
                session.Log(string.Format(ClientConstants.MellaRoDeletionError, e.Message));
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// For each of the two named sites that exists, creates a sibling site named with a "Copy"
        /// suffix that holds the same bindings, so RestoreBindings can later put them back on the
        /// original.
        /// </summary>
        [CustomAction]
        public static ActionResult CopyIISSite(Session session)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                List<string> siteNames = new List<string>();
                siteNames.Add(ConfigsConstants.AldeLixName);
                siteNames.Add(ConfigsConstants.RenmemexServerName);

                foreach (string siteName in siteNames)
                {
                    Site oldSite = serverManager.Sites.FirstOrDefault((Site s) => { return s.Name == siteName; });
                    if (oldSite != null)
                    {
                        // The bindings are collected from the original site before the new site is
                        // added. HTTPS bindings keep their certificate hash and store, so SSL
                        // bindings are copied too.
                        List<Microsoft.Web.Administration.Binding> bindings = GetSiteBindings(oldSite);

                        Site site = serverManager.Sites.Add(siteName + "Copy", "http", 801);
                        // Sites.Add gives the new site one binding on port 801. Removing it leaves
                        // only the copied bindings.
                        site.Bindings.RemoveAt(0);
                        foreach (Microsoft.Web.Administration.Binding binding in bindings)
                        {
                            // Each binding is added on its own, so one rejected binding does not
                            // stop the rest.
                            try
                            {
                                if (binding.Protocol == ConfigsConstants.HttpProtocol)
                                {
                                    site.Bindings.Add(binding.BindingInformation, binding.Protocol);
                                }
                                else
                                {
                                    site.Bindings.Add(binding.BindingInformation, binding.CertificateHash, binding.CertificateStoreName);
                                }
                            }
                            catch { }
                        }

                        try
                        {
                            // Changes are committed once per site, so a copy made for the first
                            // site stays saved even if the second fails. Commit errors are
                            // swallowed and the action still returns Success.
                            serverManager.CommitChanges();
                        }
                        catch { }
                    }
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Reverses CopyIISSite. For each name it reads the bindings of the "Copy" site, removes
        /// that site and adds the bindings back to the original. Removal and additions are saved by
        /// the same commit.
        /// </summary>
        [CustomAction]
        public static ActionResult RestoreBindings(Session session)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                List<Microsoft.Web.Administration.Binding> bindings = new List<Microsoft.Web.Administration.Binding>();
                var iisNames = new List<string> { ConfigsConstants.AldeLixName, ConfigsConstants.RenmemexServerName  };

                foreach (var iisName in iisNames)
                {
                    var copySite =
                        serverManager.Sites.FirstOrDefault((s) => { return s.Name == iisName + "Copy"; });
                    if (copySite != null)
                    {
                        bindings = GetSiteBindings(copySite);
                        serverManager.Sites.Remove(copySite);

                        var oldSite = serverManager.Sites.FirstOrDefault((s) => { return s.Name == iisName; });
                        if (oldSite != null)
                        {
                            foreach (Microsoft.Web.Administration.Binding binding in bindings)
                            {
                                try
                                {
                                    if (binding.Protocol == ConfigsConstants.HttpProtocol)
                                    {
                                        oldSite.Bindings.Add(binding.BindingInformation, binding.Protocol);
                                    }
                                    else
                                    {
                                        oldSite.Bindings.Add(binding.BindingInformation, binding.CertificateHash, binding.CertificateStoreName);
                                    }
                                }
                                catch { }
                            }

                            try
                            {
                                // A failed commit is tried once more. If the second attempt also
                                // throws, the exception leaves the action.
                                serverManager.CommitChanges();
                            }
                            catch
                            {
                                serverManager.CommitChanges();
                            }
                        }
                    }
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Adds a site named by serviceName, with HTTP and HTTPS bindings, to the running user's
        /// IIS Express applicationHost.config by editing the file as text. It does nothing on
        /// Windows Server, when HTTPS server connection is off, or when the config file does not
        /// exist.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdateIISExpressBindings(Session session)
        {
            if (CustomActionsHelper.IsWindowsServer() || !bool.Parse(session.CustomActionData["IsHttpsServerConnection"].ToLower()))
                return ActionResult.Success;

            string subDomainName = session.CustomActionData["SubDomain"];
            string websitePortNumberSsl = session.CustomActionData["ServerSSLPort"];
            string domainName = session.CustomActionData["DomainName"];
            string websitePortNumberHttp = session.CustomActionData["ServerPort"];
            string appPoolDomain = session.CustomActionData["AppPoolDomain"];

            string serviceName = "MAWWEB.SERVER";

            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                            "IISExpress", "config", "applicationHost.config")))
            {
                var applicationHostConfigFolderPath =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IISExpress", "config");

                var applicationHostConfig =
                    File.ReadAllText(Path.Combine(applicationHostConfigFolderPath, "applicationHost.config"));

                // If the exact HTTPS binding text is already present, the file is left alone.
                // Matching is on exact text, so a binding with different spacing or attribute
                // order is not recognised.
                if (applicationHostConfig.Contains(@"<binding protocol=""https"" bindingInformation=""*:" + websitePortNumberSsl + @":" + subDomainName + domainName + @""" />"))
                    return ActionResult.Success;

                string closingSiteTag = @"</site>";
                string openingSiteTag = @"<site ";

                //Remove site if it exists
                if (applicationHostConfig.Contains(@"""" + serviceName + @""""))
                {
                    // Finds the first quoted occurrence of the service name, walks back to the
                    // last "<site " before it, and removes everything up to the next "</site>". An
                    // existing block for the same site is replaced rather than duplicated.
                    int index = applicationHostConfig
                        .Substring(0, applicationHostConfig.IndexOf(@"""" + serviceName + @""""))
                        .LastIndexOf(openingSiteTag);
                    applicationHostConfig = applicationHostConfig.Remove(index,
                        applicationHostConfig.IndexOf(closingSiteTag, index) + closingSiteTag.Length - index);
                }

                // The new site goes after the last "</site>" in the file, keeping it inside the
                // sites section alongside the others.
                var insertIndex = applicationHostConfig.LastIndexOf(closingSiteTag, StringComparison.Ordinal);

                int counter = 1;

                // Picks the smallest id not found anywhere in the file. With id="1" and id="2"
                // present the counter ends at 3. Any element carrying such an id attribute counts,
                // not only sites.
                while (applicationHostConfig.Contains($"id=\"{counter}\""))
                {
                    counter++;
                }

                var sitePhysicalPath = Path.Combine("Monitors AnyWhere", "WEB.Server");
                var hostName = System.Net.Dns.GetHostName();
                session.Log("Environment.Is64BitOperatingSystem ==> " + Environment.Is64BitOperatingSystem.ToString());
                session.Log(@"Environment.SpecialFolder.ProgramFiles ==> " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                session.Log(@"Environment.SpecialFolder.ProgramFilesX86 ==> " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                session.Log(@"ProgramFilesPath ==> " + ConfigsConstants.ProgramFilesPath);

                sitePhysicalPath = Path.Combine(ConfigsConstants.ProgramFilesPath, sitePhysicalPath);

                // Three bindings are written. Plain HTTP is bound to the app pool domain and to
                // the machine host name, and HTTPS to the joined subdomain and domain. For
                // example, port 44300 with "app." and "example.com" gives
                // "*:44300:app.example.com", the text the check above looks for.
                string siteDescription = Environment.NewLine +
                                         $"\t\t\t<site name=\"{serviceName}\" id=\"{counter}\" serverAutoStart=\"true\">\r\n" +
                                         "                <application path=\"/\" applicationPool=\"Clr4IntegratedAppPool\">\r\n" +
                                         $"                    <virtualDirectory path=\"/\" physicalPath=\"{sitePhysicalPath}\" />\r\n" +
                                         "                </application>\r\n" +
                                         "                <bindings>\r\n" +
                                         $"                <binding protocol=\"http\" bindingInformation=\"*:{websitePortNumberHttp}:{appPoolDomain}\" />\r\n" +
                                         $"   <binding protocol=\"http\" bindingInformation=\"*:{websitePortNumberHttp}:{hostName}\" />\r\n" +
                                         $"    <binding protocol=\"https\" bindingInformation=\"*:{websitePortNumberSsl}:{subDomainName}{domainName}\" />\r\n" +
                                         "      </bindings>\r\n" +
                                         "            </site>" + Environment.NewLine;

                applicationHostConfig = applicationHostConfig.Insert(insertIndex + closingSiteTag.Length, siteDescription);

                // Both HttpLoggingModule entries are removed only when they match exactly,
                // including the trailing "\r\n". A file using other line endings keeps them.
                var httpLoggingModuleNode = "<add name=\"HttpLoggingModule\" image=\"%IIS_BIN%\\loghttp.dll\" />\r\n";
                if (applicationHostConfig.Contains(httpLoggingModuleNode))
                    applicationHostConfig = applicationHostConfig.Replace(httpLoggingModuleNode, "");

                var httpLoggingModuleNodeTraceLessParameters = "<add name=\"HttpLoggingModule\" lockItem=\"true\" />\r\n";
                if (applicationHostConfig.Contains(httpLoggingModuleNodeTraceLessParameters))
                    applicationHostConfig = applicationHostConfig.Replace(httpLoggingModuleNodeTraceLessParameters, "");

                File.WriteAllText(Path.Combine(applicationHostConfigFolderPath, "applicationHost.config"), applicationHostConfig);

            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Copies the non-null bindings of a site into a new list. A null collection yields an
        /// empty list.
        /// </summary>
        private static List<Microsoft.Web.Administration.Binding> GetSiteBindings(Site site)
        {
            Microsoft.Web.Administration.BindingCollection bindingCollection = site.Bindings;

            List<Microsoft.Web.Administration.Binding> bindings = new List<Microsoft.Web.Administration.Binding>();
            if (bindingCollection != null)
            {
                foreach (Microsoft.Web.Administration.Binding binding in bindingCollection)
                {
                    if (binding != null)
                    {
                        bindings.Add(binding);
                    }
                }
            }

            return bindings;
        }

        /// <summary>
        /// Returns the saved delay as a string, or null when the client config is missing or its
        /// raw text lacks the delay key. The text check uses
        /// ConfigsConstants.StartPlayingDelayParameter, while the value read uses the
        /// StartPlayingDelay property.
        /// </summary>
        private static string StartPlayingDelay()
        {
            if (File.Exists(ConfigsConstants.ClientConfigPath))
            {
                using (var sr = new StreamReader(ConfigsConstants.ClientConfigPath))
                {
                    var fileContent = sr.ReadToEnd();
                    if (fileContent.Contains(ConfigsConstants.StartPlayingDelayParameter))
                    {
                        dynamic configs = JsonConvert.DeserializeObject(fileContent);

                        return configs.StartPlayingDelay.Value.ToString();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a default delay to an existing client config that has none. An existing value is
        /// kept. Unlike EditDesktopClientConfig, the default depends only on whether the driver
        /// package is registered as installed.
        /// </summary>
        private static void UpdateClientConfigValues()
        {
            if (File.Exists(ConfigsConstants.ClientConfigPath) && string.IsNullOrEmpty(StartPlayingDelay()))
            {
                var json = File.ReadAllText(ConfigsConstants.ClientConfigPath);
                dynamic jsonObj = JsonConvert.DeserializeObject(json);

                jsonObj.StartPlayingDelay = MAWWEB.WPFWizard.Helpers.InstallationSoftwareHelper.IsApplicationInstalled(MAWWEB.WPFWizard.Constants.PackageConstants.OSBaseDriverRegistryName)
                    ? ConfigsConstants.DefaultOSBASEStartPlayingDelay
                    : ConfigsConstants.DefaultSpacedeskStartPlayingDelay;

                var output =
                    JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.None);
                File.WriteAllText(ConfigsConstants.ClientConfigPath, output);
            }
        }

        /// <summary>
        /// True only when the desktop client executable is absent under the application path and
        /// the HTTPS server flag is true. The flag is parsed only after the file check fails, so a
        /// malformed flag throws only in that case.
        /// </summary>
        private static bool IsOnlyHttpsServerInstallation(string isHttpsServerConnection)
        {
            if (!File.Exists(Path.Combine(GetApplicationPath(), "Desktop.Client", "AldeLix.exe")) && bool.Parse(isHttpsServerConnection.ToLower()))
                return true;

            return false;
        }

        /// <summary>
        /// A 32-bit OS uses its ProgramFiles folder; a 64-bit OS uses
        /// ConfigsConstants.ProgramFilesPath. The result is the application folder inside that
        /// location.
        /// </summary>
        private static string GetApplicationPath()
        {
            if (!Environment.Is64BitOperatingSystem)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Monitors AnyWhere");
            }

            return Path.Combine(ConfigsConstants.ProgramFilesPath, "Monitors AnyWhere");
        }
    }
}
