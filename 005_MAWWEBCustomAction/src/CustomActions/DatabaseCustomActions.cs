/*
 * Windows Installer custom actions that create, upgrade and drop the product's SQL Server database
 * and register the first administrator account. Each action reads its inputs from
 * session.CustomActionData and derives a second connection string by cutting one key/value pair
 * out of the one it is given. The actions switch the server to mixed authentication, run
 * GO-separated scripts, deploy a dacpac through DacServices, call stored procedures, and write the
 * final connection string into two configuration files. Most steps catch and log their own errors,
 * so later steps still run. An action's result reflects only the failures that reach its outer
 * catch or are recorded explicitly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Maw.Web.Data;
using MAWWEB.CustomAction.Constants;
using MAWWEB.CustomAction.Extensions;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Wmi;
using Server = Microsoft.SqlServer.Management.Smo.Server;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;

namespace MAWWEB.CustomAction.CustomActions
{
    public static class DatabaseCustomActions
    {
        /// <summary>
        /// Upgrade path: prepares logins, deploys the dacpac over the existing database, then
        /// normalizes launchers for every company, records a version row and rewrites both
        /// configuration files. A failure in any step after the deploy turns the result into
        /// Failure; otherwise the deploy's own result is returned.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdateDataBase(Session session)
        {
            var createDatabase = session.CustomActionData["CreateDatabase"];
            var connectionString = session.CustomActionData[DatabaseConstants.UpdateConnectionStringVariable];
            // Cuts out the second key/value pair. For "A=1;B=2;C=3", index is 3, index2 is 3
            // within "B=2;C=3", and Remove(3, 4) leaves "A=1;C=3". With only one ';' nothing is
            // removed; with none, Remove gets -1 and throws, and this action does not catch it.
            var index = connectionString.IndexOf(';');
            var index2 = connectionString.Substring(index + 1).IndexOf(';');
            var windowsAuthenticationConnectionString = connectionString.Remove(index, index2 + 1);
            
            //recreate logins 
            ChangeSqlServerAuthenticationMode(windowsAuthenticationConnectionString,session);
            // Login creation runs after the mode switch, and a failure here is only logged, so the
            // deploy is still attempted.
            try
            {
                RunSqlScript(windowsAuthenticationConnectionString, Path.Combine(createDatabase, "DatabaseFiles", "CreateLogin.sql"));

            }
            catch (Exception ex)
            {
                session.Log("Connection string when creating login: " + HidePassword(windowsAuthenticationConnectionString));
                session.Log(ex.Message);
            }
            
              
           // Built from the full connection string by swapping IntegratedSecurityPart for
           // SqlUserPart. The deploy and both configuration files receive this string.
           var sqlAuthenticationConnectionString=connectionString.Replace(DatabaseConstants.IntegratedSecurityPart, DatabaseConstants.SqlUserPart);

            var actionResult = PublishDatabase(session, sqlAuthenticationConnectionString);

            try
            {
                //update company defaultLaunchers
                var companiesIds = GetAllCompaniesIds(connectionString);

                // GetAllCompaniesIds returns a fully read list, so each normalization opens its
                // own connection after the listing connection has closed. With no companies, no
                // normalization call is made.
                foreach (var companyId in companiesIds)
                {
                    NormalizeDefaultLaunchers(connectionString, companyId);
                }

                InsertDatabaseVersionControl(connectionString);

                SetManualAuthenticationConnectionString(ConfigsConstants.WebConfigPath, sqlAuthenticationConnectionString);
                SetManualAuthenticationConnectionString(ConfigsConstants.MawWebDataConfigPath, sqlAuthenticationConnectionString);
            }
            catch (Exception ex)
            {
                // This overrides even a successful deploy result.
                actionResult = ActionResult.Failure;
                session.Log(ex.Message);
            }
            return actionResult;
        }

        /// <summary>
        /// Deploys Maw.Infrastructure.Database.dacpac from the DatabaseFiles folder under the
        /// CreateDatabase path into the database named by DatabaseConstants.DatabaseName, and
        /// writes every DacServices message to the installer log. Any exception becomes the result
        /// of LogAndSetErrorMessage instead of being thrown, so callers must check the returned
        /// value.
        /// </summary>
        private static ActionResult PublishDatabase(Session session, string databaseConnectionString)
        {
            try
            {
                var dacpac = DacPackage.Load(Path.Combine(session.CustomActionData[DatabaseConstants.CreateDatabaseVariable], "DatabaseFiles", "Maw.Infrastructure.Database.dacpac"));

                var dacServices = new DacServices(databaseConnectionString);

                // The target is backed up before changes, and the deploy does not stop when a
                // change may lose data.
                var options = new DacDeployOptions
                {
                    BackupDatabaseBeforeChanges = true,
                    BlockOnPossibleDataLoss = false
                };

                dacServices.Message += (sender, eventArgs) =>
                {
                    session.Log(eventArgs.Message.Message);
                };

                // The third argument, upgradeExisting set to true, lets the deploy update a
                // database that already exists instead of failing.
                dacServices.Deploy(dacpac, DatabaseConstants.DatabaseName, true, options);

            }
            catch (Exception ex)
            {
                return session.LogAndSetErrorMessage(ex);
            }
            return ActionResult.Success;
        }

        //Drop database and remove login
        [CustomAction]
        public static ActionResult DropDatabase(Session session)
        {
            try
            {
                var text = File.ReadAllText(Path.Combine(session.CustomActionData["CreateDatabase"], "DatabaseFiles", "DropDatabase.sql"));
                var connectionString = session.CustomActionData["ConnectionString"];
              
                try
                {
                    //get name of sql server instance and create new connection string
                     var startinfo = new ProcessStartInfo("cmd", "/c SQLCMD -L")
                     {
                         RedirectStandardOutput = true,
                         UseShellExecute = false,
                         CreateNoWindow = true
                     };
                    var proc = new Process
                    {
                        StartInfo = startinfo
                    };
                    proc.Start();
                    var result = proc.StandardOutput.ReadToEnd();
                    // Keeps everything from the first space, removes all spaces, then drops the
                    // last two characters, such as a trailing line break. If the output has no
                    // space, Substring(-1) throws and the catch below keeps the original
                    // connection string.
                    result = result.Substring(result.IndexOf(' ')).Replace(" ", string.Empty);
                    result = result.Remove(result.Length-2, 2);
                    // Replaces the first key/value pair of the original string: "Data Source =X"
                    // is followed by everything from the original's first ';'.
                    connectionString = @"Data Source =" + result + connectionString.Remove(0, connectionString.IndexOf(';'));
                }
                catch (Exception ex)
                { 
                    session.Log(ex.Message);
                }
              //remove windows login if exists
                //remove database
                var batches = Regex.Split(text, "^\\s*GO\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

                // The script is split on lines that hold only GO, in any case. Blank batches are
                // skipped and the rest run in order on one connection; the first failing batch is
                // logged and the batches after it do not run.
                try
                {
                    var con = new SqlConnection(connectionString);
                    con.Open();
                    foreach (var batch in batches)
                    {
                        if (batch.Trim() != "")
                            using (var command = new SqlCommand(batch, con))
                            {
                              command.ExecuteNonQuery();
                            }
                    }
                    con.Close();
                }
                catch (Exception ex)
                {
                    session.Log(ex.Message);
                }
                
            }
            catch (IOException ex)
            {
                return session.LogAndSetErrorMessage(ex);
            }
            return ActionResult.Success;
        }


        //create new database,login and user. insert data
        [CustomAction]
        public static ActionResult RegisterUser(Session session)
        {
            // Fresh-install path. It registers the server site in the IIS Express configuration
            // under the Documents folder when that file exists, drops and redeploys the database,
            // loads initial data, creates a company with launchers, records a version, and creates
            // the first user in the Administrator role.
            try
            {
                var firstName = session.CustomActionData["UserFirstName"];
                var lastName = session.CustomActionData["UserLastName"];
                var email = session.CustomActionData["UserEmail"];
                var companyName = session.CustomActionData["UserCompany"];
                var password = session.CustomActionData["UserPassword"];
                var connectionString = session.CustomActionData["ConnectionString"];
                var createDatabase = session.CustomActionData["CreateDatabase"];
                var appPoolDomainName = session.CustomActionData["AppPoolDomain"];
                var serverPort = session.CustomActionData["ServerPort"];
                var serverSSLPort = session.CustomActionData["ServerSSLPort"];
                var sqlInstanceName = session.CustomActionData["SqlInstanceName"];
                var remoteConnectionString = session.CustomActionData["RemoteConnectionString"];
                var domainName = session.CustomActionData["DomainName"];
                var isHttpsServerConnection = session.CustomActionData["IsHttpsServerConnection"];

                session.Log("Connection String <==>\n " + HidePassword(connectionString));
                session.Log("Remote connection String <==>\n " + HidePassword(remoteConnectionString));
                
                // A non-empty RemoteConnectionString replaces the local one for every later step.
                if (!string.IsNullOrEmpty(remoteConnectionString))
                {
                    connectionString = remoteConnectionString;
                }
                const string serviceName = "MAWWEB.SERVER";
                var iisExpressAppHostConfigFullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IISExpress", "config", "applicationHost.config");
                // Without an IIS Express applicationHost.config in the Documents folder, site
                // registration is skipped and only the database work runs.
                if (File.Exists(iisExpressAppHostConfigFullPath))
                {
                    var iisExpressConfigFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IISExpress", "config");
                    var appHostConfigContent = File.ReadAllText(Path.Combine(iisExpressConfigFolderPath, "applicationHost.config"));
                    var siteEndTag = "</site>";
                    var siteTag = @"<site ";
                    //check if site already exists, remove it first
                    if (appHostConfigContent.Contains("\"" +serviceName+ "\""))
                    {
                        //check if site is previously registered
                        var siteTagIndex = appHostConfigContent.Substring(0,appHostConfigContent.IndexOf("\"" +serviceName+ "\"")).LastIndexOf(siteTag);
                        // Removes from the last "<site " before the quoted service name through
                        // the end of the next "</site>". Rerunning the action therefore replaces
                        // the earlier registration instead of adding a second one.
                        appHostConfigContent = appHostConfigContent.Remove(siteTagIndex, appHostConfigContent.IndexOf(siteEndTag, siteTagIndex) + siteEndTag.Length - siteTagIndex);
                    }
                    // The new site is inserted right after the last closing site tag in the file.
                    var siteEndIndex = appHostConfigContent.LastIndexOf(siteEndTag, StringComparison.Ordinal);
                    // Picks the smallest positive n for which id="n" appears nowhere in the file,
                    // e.g. 3 when 1 and 2 are taken. Any element's id attribute counts, not only
                    // those on sites.
                    var id = 1;
                    while (appHostConfigContent.Contains(string.Format("id=\"{0}\"", id))) id++;
                    
                    var serviceDependencyProjectName = Path.Combine("Monitors AnyWhere", "WEB.Server");
                    
                    var hostName = Dns.GetHostName();

                    var domain = appPoolDomainName.Replace('.', '-') + domainName;
                    session.Log("Environment.Is64BitOperatingSystem ==> " + Environment.Is64BitOperatingSystem.ToString());
                    session.Log("Environment.SpecialFolder.ProgramFiles ==> " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));   
                    session.Log("Environment.SpecialFolder.ProgramFilesX86 ==> " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                    session.Log("ProgramFilesPath ==> " + ConfigsConstants.ProgramFilesPath);

                    var sitePhysicalPath = Path.Combine(ConfigsConstants.ProgramFilesPath, serviceDependencyProjectName);
                    // Any IsHttpsServerConnection value other than true or false makes bool.Parse
                    // throw, and the outer catch then fails the action. Both variants bind the
                    // HTTP port to AppPoolDomain and to the machine's host name; the HTTPS variant
                    // also binds the SSL port to the hyphenated domain.
                    var siteNewTag =
                        (bool.Parse(isHttpsServerConnection.ToLower())
                            ? Environment.NewLine + $@"			<site name=""{serviceName}"" id=""{id}"" serverAutoStart=""true"">
                <application path=""/"" applicationPool=""Clr4IntegratedAppPool"">
                    <virtualDirectory path=""/"" physicalPath=""{sitePhysicalPath}"" />
                </application>
                <bindings>
                <binding protocol=""http"" bindingInformation=""*:{serverPort}:{appPoolDomainName}"" />
   <binding protocol=""http"" bindingInformation=""*:{serverPort}:{hostName}"" />
        <binding protocol=""https"" bindingInformation=""*:{serverSSLPort}:{domain}"" />
      </bindings>
            </site>" + Environment.NewLine
                            : Environment.NewLine + $@"			<site name=""{serviceName}"" id=""{id}"" serverAutoStart=""true"">
                <application path=""/"" applicationPool=""Clr4IntegratedAppPool"">
                    <virtualDirectory path=""/"" physicalPath=""{sitePhysicalPath}"" />
                </application>
                <bindings>
                <binding protocol=""http"" bindingInformation=""*:{serverPort}:{appPoolDomainName}"" />
   <binding protocol=""http"" bindingInformation=""*:{serverPort}:{hostName}"" />
        </bindings>
            </site>" + Environment.NewLine)
                        ;
                    appHostConfigContent = appHostConfigContent.Insert(siteEndIndex + siteEndTag.Length, siteNewTag);
                    // Each HttpLoggingModule entry is removed only when the whole line, including
                    // its \r\n ending, matches exactly. Lines with other spacing or line endings
                    // stay.
                    const string oldHttpLoggingModule = "<add name=\"HttpLoggingModule\" image=\"%IIS_BIN%\\loghttp.dll\" />\r\n";
                    if (appHostConfigContent.Contains(oldHttpLoggingModule))
                        appHostConfigContent = appHostConfigContent.Replace(oldHttpLoggingModule, "");
                    const string newHttpLoggingModule = "<add name=\"HttpLoggingModule\" lockItem=\"true\" />\r\n";
                    if (appHostConfigContent.Contains(newHttpLoggingModule))
                        appHostConfigContent = appHostConfigContent.Replace(newHttpLoggingModule, "");

                    // The file is rewritten in one step; a write failure reaches the outer catch
                    // and fails the action.
                    File.WriteAllText(Path.Combine(iisExpressConfigFolderPath, "applicationHost.config"), appHostConfigContent);
                }
                
                session.Log("<===> After File.Exists()\n " + HidePassword(connectionString));
                //try to change autentication mode of connection string because sql script uses SqlUser authentication
                var index = connectionString.IndexOf(';');
                var index2 = connectionString.Substring(index + 1).IndexOf(';');
                var windowsAuthenticationConnectionString = connectionString.Remove(index, index2 + 1);

                ChangeSqlServerAuthenticationMode(windowsAuthenticationConnectionString,session);
                try
                {
                    RunSqlScript(windowsAuthenticationConnectionString, Path.Combine(createDatabase, "DatabaseFiles", "CreateLogin.sql"));
                }
                catch (Exception ex)
                {
                    session.Log("Connection string when creating login: " + HidePassword(windowsAuthenticationConnectionString));
                    session.Log(ex.Message);
                }

                try
                {
                    // Runs before the deploy; a failure is only logged and the deploy still goes
                    // ahead.
                    RunSqlScript(windowsAuthenticationConnectionString, Path.Combine(createDatabase, "DatabaseFiles", "DropDatabase.sql"));
                }
                catch (Exception ex)
                {
                    session.Log("Connection string when drop db: " + HidePassword(windowsAuthenticationConnectionString));
                    session.Log(ex.Message);
                }
                // Built from the trimmed string and used only for the deploy. The configuration
                // files and Entity Framework calls below use the untrimmed connectionString.
                var sqlAuthenticationConnectionString = windowsAuthenticationConnectionString.Replace(DatabaseConstants.IntegratedSecurityPart, DatabaseConstants.SqlUserPart);

                //Publish database
                // The publish result is kept so that a failed deploy still fails the action, even when
                // the steps after it succeed.
                var publishResult = PublishDatabase(session, sqlAuthenticationConnectionString);

                var databaseConnectionString = connectionString; //Windows openned connection string for EntityFramework calls
                session.Log("WebConfigPath ==> " + ConfigsConstants.WebConfigPath);
                // Written before the data scripts run, so both configuration files point at the
                // database even if a later step fails.
                SetManualAuthenticationConnectionString(ConfigsConstants.WebConfigPath, databaseConnectionString);
                SetManualAuthenticationConnectionString(ConfigsConstants.MawWebDataConfigPath, databaseConnectionString);

                //Insert initial data
                try
                {
                    // A failing batch stops the rest of DatabaseData.sql; the error is only logged
                    // and registration continues.
                    RunSqlScript(databaseConnectionString, Path.Combine(createDatabase, "DatabaseFiles", "DatabaseData.sql"));
                }
                catch (Exception ex)
                {
                    session.Log("Connection string when inserting data: " + HidePassword(databaseConnectionString));
                    session.Log(ex.Message);
                }
                

                //Insert default company
                var companyId = 0;
                // Only SqlException is caught here. If company creation fails, companyId stays 0
                // and the user below is created with CompanyId 0. Other failures, such as a null
                // scalar cast to int, reach the outer catch.
                try
                {
                     companyId = CreateCompany(databaseConnectionString, companyName);

                    //Insert default launchers
                    InsertDefaultLaunchers(databaseConnectionString, companyId);
                }
                catch (SqlException ex)
                {
                    session.Log("Connection string when inserting company: " + HidePassword(databaseConnectionString));
                    session.Log(ex.Message);
                }

                //Insert new database version
                try
                {
                    InsertDatabaseVersionControl(databaseConnectionString);
                }
                catch (SqlException ex)
                {
                    session.Log("Connection string when inserting version control: " + HidePassword(databaseConnectionString));
                    session.Log(ex.Message);
                }

                //Insert user
                //Insert date is inserted in database as current system date
                var customUser = new ApplicationUser
                {
                    DateRegistered = DateTime.Now,
                    Email = email,
                    FirstName = firstName,
                    LastName = lastName,
                    CompanyId = companyId,
                    UserName = email,
                    EmailConfirmed = true,
                    IsMainDashboardAllowed = true,
                    LastReloginAffectingUpdate = DateTime.Now,
                    IsActive = true,
                    AccountStatus = AccountStatus.Trial,
                    Id = Guid.NewGuid().ToString()
                };

                // UserManager validates and hashes the password through ASP.NET Identity. With
                // RequireUniqueEmail set, an email already in the database makes CreateAsync fail,
                // which throws below.
                var context = new ApplicationDbContext(databaseConnectionString);
                var store = new UserStore<ApplicationUser>(context);
                var manager = new UserManager<ApplicationUser>(store);
                manager.UserValidator = new UserValidator<ApplicationUser>(manager)
                {
                    //Since validation occurs in WEB and EMAIL is UserName, allow non alphanumeric user names
                    AllowOnlyAlphanumericUserNames = false,
                    RequireUniqueEmail = true
                };
                // A fault, or a rejected user, password or role, fails the action, as the administrator
                // would be missing.
                var created = manager.CreateAsync(customUser, password).GetAwaiter().GetResult();
                if (!created.Succeeded)
                    throw new InvalidOperationException(string.Join(" ", created.Errors));
                // The id is the Guid assigned above, so the role goes to the account just created.
                // A role named Administrator must already exist for this call to succeed.
                var added = manager.AddToRoleAsync(customUser.Id, "Administrator").GetAwaiter().GetResult();
                if (!added.Succeeded)
                    throw new InvalidOperationException(string.Join(" ", added.Errors));

                if (publishResult != ActionResult.Success)
                    return publishResult;
            }
            catch (Exception ex)
            {
                return session.LogAndSetErrorMessage(ex);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Switches the server to mixed authentication and restarts its SQL Server service so that
        /// the new mode takes effect. Every error is logged and swallowed, so callers carry on even
        /// when the switch did not happen.
        /// </summary>
        private static void ChangeSqlServerAuthenticationMode(string windowsAuthenticationConnectionString, Session session)
        {
          //Change Server Mixed Mode Authentication 
            try
            {

                var con = new SqlConnection(windowsAuthenticationConnectionString);
                //Get ServerName property for current connection
                var cmd = new SqlCommand(DatabaseConstants.SelectServerNameQuery, con);
                con.Open();
                var instanceName = string.Empty;
                var reader = cmd.ExecuteReader();
                // If the query returns several rows, the first column of the last row wins; with
                // no rows, the instance name stays empty.
                while (reader.Read())
                {
                    instanceName = reader[0].ToString();
                }
                reader.Close();
                con.Close();
                // SMO connects by instance name alone, using its own default connection settings
                // instead of the connection string above.
                var server = new Server(instanceName);
                server.ConnectionContext.Connect();
                if (server.LoginMode != ServerLoginMode.Mixed)
                {
                    //Replace server autentication mode property 
                    server.Settings.LoginMode = ServerLoginMode.Mixed;
                    server.Settings.Alter();
                    server.Refresh();
                    //Restart Server
                    var mc = new ManagedComputer();
                    string serviceName;
                    // For "HOST\INSTANCE", the part after the backslash fills NamedSqlServiceName;
                    // a name without a backslash maps to DefaultSqlServiceName.
                    if (instanceName.Contains("\\"))
                    {
                        var name = instanceName.Split('\\')[1];
                        serviceName = string.Format(DatabaseConstants.NamedSqlServiceName, name);
                    }
                    else
                    {
                       serviceName = DatabaseConstants.DefaultSqlServiceName; //for localhost
                    }
                    var service = mc.Services[serviceName];
                    // Stop and start are each followed by a Refresh poll with no delay or limit,
                    // so this blocks until the service reports the awaited state.
                    if (service.ServiceState == ServiceState.Running)
                    {
                       service.Stop();
                       service.Alter();
                       while (service.ServiceState != ServiceState.Stopped)
                       {
                       service.Refresh();
                       }
                    }
                    service.Start();
                    service.Alter();
                    while (service.ServiceState != ServiceState.Running)
                    {
                       service.Refresh();
                    }
                }
            }

            catch (Exception ex)
            {
              session.Log("Connection string when changing authentication mode: " + HidePassword(windowsAuthenticationConnectionString));
              session.Log(ex.Message);
            }
        }

        /// <summary>
        /// Masks the value after Password= or Pwd=, in any case and with any spacing, up to the
        /// next ';'. E.g. "Server=.;pwd = abc;" becomes "Server=.;pwd=*****;". Null gives null.
        /// </summary>
        private static string HidePassword(string connectionString) =>
            connectionString == null ? null : Regex.Replace(connectionString, @"(Password|Pwd)\s*=\s*[^;]*", "$1=*****", RegexOptions.IgnoreCase);

        /// <summary>
        /// Sets the connectionString attribute of the first add element under the first
        /// connectionStrings element, after doubling the separators. If either element is missing
        /// nothing changes, but the file is still parsed and saved again, so malformed XML throws.
        /// </summary>
        private static void SetManualAuthenticationConnectionString(string pathToWebConfig, string connectionString)
        {
            var text = File.ReadAllText(pathToWebConfig);
            var connectionStringXmlValue = EscapeConnectionStringSeparators(connectionString);
            var doc = XDocument.Parse(text);
            var connectionStrings = doc.Descendants("connectionStrings").FirstOrDefault();
            var connectionStringEle = connectionStrings?.Descendants("add").FirstOrDefault();
            connectionStringEle?.SetAttributeValue("connectionString", connectionStringXmlValue);
            doc.Save(pathToWebConfig);
        }
        
        
        /// <summary>
        /// Each ConnectionStringSeparator occurrence becomes two copies of it; DatabaseConstants
        /// sets the separator's value.
        /// </summary>
        private static string EscapeConnectionStringSeparators(string connectionString) => connectionString.Replace(DatabaseConstants.ConnectionStringSeparator, DatabaseConstants.ConnectionStringSeparator + DatabaseConstants.ConnectionStringSeparator);

        /// <summary>
        /// Calls usp_Create_Company and returns the first column of its first result row cast to
        /// int; a null or non-integer result throws.
        /// </summary>
        private static int CreateCompany(string connectionString, string companyName)
        {
            var id = 0;

            //Establish a connection string to the database
            var con = new SqlConnection(connectionString);
            con.Open();


            //insert company
            using (var command = new SqlCommand("usp_Create_Company", con))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add("@CompanyName", SqlDbType.NVarChar, int.MaxValue).Value = companyName;
                id = (int)command.ExecuteScalar();
            }
            con.Close();

            return id;
        }

        private static void RemoveDefaultLaunchers(string connectionString)
        {
            //Establish a connection string to the database
            var con = new SqlConnection(connectionString);
            con.Open();
            
            using (var command = new SqlCommand("_internal_use_sp_RemoveDefaultLaunchers", con))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.ExecuteNonQuery();
            }

            con.Close();
        }

        /// <summary>
        /// CompanyId is sent as a VarChar parameter, so the integer is passed as its decimal text.
        /// </summary>
        private static void InsertDefaultLaunchers(string connectionString, int companyId)
        {
            //Establish a connection string to the database
            var con = new SqlConnection(connectionString);
            con.Open();

            using (var command = new SqlCommand("_internal_use_sp_InsertDefaultLaunchers", con))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add("@CompanyId", SqlDbType.VarChar).Value = companyId;
                command.ExecuteNonQuery();
            }

            con.Close();
        }

        //This procedure inserts new database version 
        private static void InsertDatabaseVersionControl(string connectionString)
        {
            //Establish a connection string to the database 
            var con = new SqlConnection(connectionString);
            con.Open();

            // Runs usp_Insert_Database_Version_Control without parameters. Both the install path
            // and the upgrade path call it after their other database steps.
            using (var command = new SqlCommand("usp_Insert_Database_Version_Control", con))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.ExecuteNonQuery();
            }

            con.Close();
        }

        /// <summary>
        /// Reads the first column of every row from usp_Select_Companies_Ids as int into a list,
        /// closing the reader and the connection before returning. No rows give an empty list.
        /// </summary>
        private static IEnumerable<int> GetAllCompaniesIds(string connectionString)
        {
            var ids = new List<int>();

            //Establish a connection string to the database
            var con = new SqlConnection(connectionString);
            con.Open();

            using (var command = new SqlCommand("usp_Select_Companies_Ids", con))
            {
                command.CommandType = CommandType.StoredProcedure;

                var reader = command.ExecuteReader();


                while (reader.Read())
                {
                    int id = (int)reader[0];
                    ids.Add(id);
                }
                reader.Close();



            }

            con.Close();

            return ids;
        }

        //This stored procedure splits default lunchers for each group for specified company id
        private static void NormalizeDefaultLaunchers(string connectionString, int companyId)
        {
            //Establish a connection string to the database
            var con = new SqlConnection(connectionString);
            con.Open();

            // As in InsertDefaultLaunchers, the company id is passed as VarChar text.
            using (var command = new SqlCommand("_internal_use_sp_DefaultLaunchersNormalization", con))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add("@companyId", SqlDbType.VarChar).Value = companyId;
                command.ExecuteNonQuery();
            }

            con.Close();
        }


        /// <summary>
        /// Splits the script on lines that hold only GO, in any case, and runs each non-blank batch
        /// in order on one connection. The first failing batch throws to the caller and the batches
        /// after it do not run; every caller wraps this call and logs the error.
        /// </summary>
        private static void RunSqlScript(string connectionString, string scriptPath)
        {
            var text = File.ReadAllText(scriptPath);
            //statements separated with GO command, spliting for new command
            var batches = Regex.Split(text, "^\\s*GO\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).ToList();

            var con = new SqlConnection(connectionString);
            con.Open();
            foreach (var batch in batches)
            {
                if (batch.Trim() != "")
                    using (var command = new SqlCommand(batch, con))
                    {
                        command.ExecuteNonQuery();
                    }
            }
            con.Close();

        }

    }
}
