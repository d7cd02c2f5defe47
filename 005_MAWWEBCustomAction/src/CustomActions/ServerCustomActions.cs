/*
 * Before the server is installed, removes HTTP.sys URL reservations and an SSL certificate binding
 * that may already exist. PrepareInstallServer builds HTTP URLs from ApiUrl and the host name, and
 * HTTPS URLs from a hyphenated domain, then runs netsh http delete for each one. Every call
 * overwrites the exit code and error text, and neither is ever checked, so a missing reservation
 * does not stop the action.
 */
using System;
using System.IO;
using System.Net;
using MAWWEB.CustomAction.Extensions;
using MAWWEB.Utilities.Extensions;
using Microsoft.Deployment.WindowsInstaller;

namespace MAWWEB.CustomAction.CustomActions
{
    public static class ServerCustomActions
    {
        [CustomAction]
        public static ActionResult PrepareInstallServer(Session session)
        {
            // Only IOException is caught; other exceptions, such as one from a missing
            // CustomActionData key, propagate out of the action.
            try
            {
                var serverPort = session.CustomActionData["ServerPort"];
                var clientPort = session.CustomActionData["ClientPort"];
                var serverSSLPort = session.CustomActionData["ServerSSLPort"];
                var clientSSLPort = session.CustomActionData["ClientSSLPort"];
                var apiUrl = session.CustomActionData["ApiUrl"];
                var domainName = session.CustomActionData["DomainName"];
                var domain = apiUrl.Replace('.', '-') + domainName;
                var serverHttpUrl = "http://" + apiUrl + ":" + serverPort + "/";
                var clientHttpUrl = "http://" + apiUrl + ":" + clientPort + "/";
                var serverHttpsUrl = "https://" + domain + ":" + serverSSLPort + "/";
                var clientHttpsUrl = "https://" + domain + ":" + clientSSLPort + "/";
                // The SSL binding is keyed by ApiUrl and the server SSL port, not by the
                // hyphenated domain.
                var ipPort = apiUrl + ":" + serverSSLPort;


                int exitCode = 0;
                string errorText = null;
                WindowConsoleExtension.CaptureConsoleAppOutput("netsh.exe", "http delete urlacl url=" + serverHttpUrl, 200, out exitCode, out errorText);
                WindowConsoleExtension.CaptureConsoleAppOutput("netsh.exe", "http delete urlacl url=" + clientHttpUrl, 200, out exitCode, out errorText);
                WindowConsoleExtension.CaptureConsoleAppOutput("netsh.exe", "http delete urlacl url=" + serverHttpsUrl, 200, out exitCode, out errorText);
                WindowConsoleExtension.CaptureConsoleAppOutput("netsh.exe", "http delete urlacl url=" + clientHttpsUrl, 200, out exitCode, out errorText);
                WindowConsoleExtension.CaptureConsoleAppOutput("netsh.exe", "http delete sslcert ipport=" + ipPort, 200, out exitCode, out errorText);
                
                // Host-name URLs are removed as well; they match the host-name HTTP bindings that
                // RegisterUser writes into the IIS Express configuration.
                var hostName = Dns.GetHostName();
                var serverHttpUrlHost = "http://" + hostName + ":" + serverPort + "/";
                var clientHttpUrlHost = "http://" + hostName + ":" + clientPort + "/";
                
                WindowConsoleExtension.CaptureConsoleAppOutput("netsh.exe", "http delete urlacl url=" + serverHttpUrlHost, 200, out exitCode, out errorText);
                WindowConsoleExtension.CaptureConsoleAppOutput("netsh.exe", "http delete urlacl url=" + clientHttpUrlHost, 200, out exitCode, out errorText);
              
            }
            catch (IOException ex)
            {
                return session.LogAndSetErrorMessage(ex);
            }
            return ActionResult.Success;
        }
    }
}
