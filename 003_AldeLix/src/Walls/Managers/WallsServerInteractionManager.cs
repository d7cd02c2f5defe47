/*
 * Sends the desktop client's wall state to the gateway server over HTTP and downloads the
 * Spacedesk apk. Status reports go out as authenticated GET requests through
 * SendGetRequestWithQueryAsync, each carrying its single value in the query string. Presets and
 * notifications are serialized to JSON and posted through SendPackageToServerAsync, which other
 * classes also call directly. Every request targets ServerUrl and carries a bearer token from
 * TokenManager. Apart from the logger, the only state is the lock that keeps downloads of the apk
 * file from overlapping.
 */
using AldeLix.Constants;
using Maw.Common.Domain.Models.WallsModels;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using log4net;
using AldeLix.DraroLio.Util.Exceptions;
using AldeLix.Services.Auth;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.RealtimeInteraction.Notifications;
using AldeLix.Helpers;
using AldeLix.Services.Singletones;
using AldeLix.Walls.Helpers;

namespace AldeLix.Walls.Managers
{
    public static class WallsServerInteractionManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Built anew by BaseGatewayUriBuilder.Build() on every access, so each request uses the
        /// base address that is current when the call is made.
        /// </summary>
        public static string ServerUrl => BaseGatewayUriBuilder.Build();

        public static async Task SendWallsApplicationNameAsync(string userId, string applicationName)
        {
            // The user id becomes the last path segment and the application name goes in the
            // query. The request reads
            // .../notify-user-with-application-name/{userId}?applicationName=... once WebClient
            // appends the query.
            var remoteUrl = $"{ServerUrl}/api/walls/wall-drivers/notify-user-with-application-name/{userId}";

            var query = new NameValueCollection
            {
                { "applicationName", applicationName }
            };
            await SendGetRequestWithQueryAsync(remoteUrl, query);
        }

        public static async Task SendIsCurrentApplicationRunningAsAdminAsync(string userId, bool isAdmin)
        {
            var remoteUrl = $"{ServerUrl}/api/walls/wall-management/notify-user-with-client-rights/{userId}";

            // bool.ToString() yields "True" or "False", so the server receives
            // isRunningAsAdmin=True or isRunningAsAdmin=False.
            var query = new NameValueCollection
            {
                { "isRunningAsAdmin", isAdmin.ToString() }
            };
            await SendGetRequestWithQueryAsync(remoteUrl, query);
        }

        public static async Task SendIsCurrentApplicationReadyForUsageAsync(string userId, bool isContentRunning)
        {
            var remoteUrl = $"{ServerUrl}/api/walls/wall-management/notify-user-with-client-availability/{userId}";

            var query = new NameValueCollection
            {
                { "isContentRunning", isContentRunning.ToString() }
            };
            await SendGetRequestWithQueryAsync(remoteUrl, query);
        }

        public static async Task SendIsClientRestartedAsync(string userId, bool isRestarted)
        {
            // For userId 42 and isRestarted true, the request becomes GET
            // {ServerUrl}/api/walls/wall-management/notify-user-with-restarting-status/42?isRestarted=True.
            var remoteUrl = $"{ServerUrl}/api/walls/wall-management/notify-user-with-restarting-status/{userId}";

            var query = new NameValueCollection
            {
                { "isRestarted", isRestarted.ToString() }
            };
            await SendGetRequestWithQueryAsync(remoteUrl, query);
        }

        public static async Task SendCurrentPresetAsync(string userId, Preset preset)
        {
            // The preset is posted as a JSON body rather than a query value. The package name
            // passed along appears only in log and exception messages if the post fails.
            var serializedPreset = JsonConvert.SerializeObject(preset);

            var remoteUri = $"{ServerUrl}/api/walls/presets/notify-user-with-preset/{userId}";

            await SendPackageToServerAsync(serializedPreset, remoteUri,
                GeneralConstants.PresetPackageName);
        }

        public static async Task SendNotificationAsync(string userId, string message)
        {
            // Only UserId and Message are set. Here the user id travels inside the JSON body, not
            // in the URL as it does on the wall routes.
            var notification = new Notification
            {
                UserId = userId,
                Message = message
            };

            var serializedNotification = JsonConvert.SerializeObject(notification);

            var remoteUri = $"{ServerUrl}/api/Machine/notify-user-with-info";
            await SendPackageToServerAsync(serializedNotification, remoteUri,
                GeneralConstants.PresetPackageName);
        }

        /// <summary>
        /// Performs an authenticated GET and returns the response body as a string, which the
        /// public senders discard. Failures are logged and rethrown to the caller: WebExceptions
        /// through ServerInteractionProvider, anything else through the class logger.
        /// </summary>
        private static async Task<string> SendGetRequestWithQueryAsync(string remoteUrl,
            NameValueCollection query)
        {
            // Fetched before the try block, so whatever the token lookup throws reaches the caller
            // without the logging below.
            var authToken = TokenManager.GetTokenOrThrowIfNull();
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.QueryString = query;
                    client.Headers[HttpRequestHeader.UserAgent] = GeneralConstants.UserAgentValue;
                    client.Headers[HttpRequestHeader.Authorization] = GeneralConstants.BearerPrefix + authToken;
                    // DownloadStringTaskAsync issues a GET with the query appended. A non-success
                    // status surfaces as a WebException, which is caught below.
                    return await client.DownloadStringTaskAsync(remoteUrl);
                }
            }
            catch (WebException webEx)
            {
                ServerInteractionProvider.LogWebException(webEx);
                throw;
            }
            catch (Exception e)
            {
                _logger.Error("Something gone wrong while" + 
                    $" synch with server. Exception details: {e}");
                throw;
            }
        }

        /// <summary>
        /// Posts a JSON string with a bearer token and turns two failure statuses into typed
        /// exceptions: 401 becomes UnauthorizedResponseException and 500 becomes
        /// InternalServerErrorException, each with packageName in its message. Any other
        /// non-success status is only logged. A WebException is logged and not rethrown, so in
        /// those cases the call completes normally.
        /// </summary>
        public static async Task SendPackageToServerAsync(string package,
            string remoteUri, string packageName)
        {
            var authToken = TokenManager.GetTokenOrThrowIfNull();

            var jsonContent = new StringContent(package,
                Encoding.UTF8, "application/json");

            var requestMessage = new HttpRequestMessage
            {
                RequestUri = new Uri(remoteUri),
                Method = HttpMethod.Post,
                Content = jsonContent,
            };

            requestMessage.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", authToken);

            try
            {
                HttpResponseMessage response;
                // RequestUri is absolute, so HttpClient sends to it directly and the BaseAddress
                // set here does not change the target. The client is disposed as soon as the
                // response arrives; the response is then used only for its status and its ToString
                // output.
                using (var httpClient = new HttpClient
                {
                    BaseAddress = new Uri(ServerUrl)
                })
                {
                    response = await httpClient.SendAsync(requestMessage);
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Logs the response's ToString output, which includes the status code and
                    // headers, before the specific statuses below are checked.
                    _logger.Error($"Request ended with error response: {response}");

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        var message = string.Format(
                            ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingPackage,
                            packageName);
                        _logger.Error(message);
                        // Thrown inside the try, so it passes through the catch blocks below on
                        // its way to the caller.
                        throw new UnauthorizedResponseException(message);
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        var message =
                            string.Format(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingPackage,
                                packageName);
                        _logger.Error(message);
                        throw new InternalServerErrorException(message);
                    }
                }
            }
            catch (WebException webEx)
            {
                ServerInteractionProvider.LogWebException(webEx);
            }
            catch (Exception e)
            {
                _logger.Error($"Something gone wrong while sending " +
                    $"{packageName} package. Exception details: {e}");
                throw;
            }
        }

        public static async Task SendNotificationOSBaseStateAsync(string userId, bool isRunning)
        {
            var remoteUrl =
                $"{ServerUrl}/api/walls/wall-drivers/notify-user-osbase-state/{userId}";

            var query = new NameValueCollection
            {
                { "isRunning", isRunning.ToString() }
            };
            await SendGetRequestWithQueryAsync(remoteUrl, query);
        }

        /// <summary>
        /// Posts the ADB notification as JSON. The token is fetched inside the using block, so if
        /// the lookup throws, the HttpClient created for the call is still disposed.
        /// </summary>
        public static async Task SendAdbNotificationAsync(AdbNotification notification)
        {
            var remoteUri = $"{ServerUrl}/api/ADB/notify-user-adb";

            using (var httpClient = new HttpClient())
            {
                var requestContent = new StringContent(
                    JsonConvert.SerializeObject(notification),
                    Encoding.UTF8, "application/json");

                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", 
                        TokenManager.GetTokenOrThrowIfNull());
                var response = await httpClient.PostAsync(remoteUri, requestContent);

                var result = response.Content.ReadAsStringAsync().Result;
            }
        }

        // lock has been added to prevent concurrent write/delete/read with the same file name
        private static readonly object _downloadSpacedeskFileLocker = new object();

        /// <summary>
        /// Returns true when the apk was written to AdbConstants.SpacedeskApkFile and false when
        /// anything failed, including the token lookup, which sits inside the try. Failures are
        /// logged, never thrown. isLatest is sent as isLatestVersion=True or isLatestVersion=False.
        /// </summary>
        public static async Task<bool> DownloadSpacedeskFileAsync(bool isLatest)
        {
            var downloadApkFileFullUrl =
                new Uri($"{ServerUrl}/api/ADB/download-spacedesk-file?isLatestVersion={isLatest}");
            
            try
            {
                _logger.Info($"Start {downloadApkFileFullUrl} request," +
                    $" to get Spacedesk apk file stream.");

                using (var client = new WebClient())
                {
                    client.Headers["User-Agent"] = GeneralConstants.UserAgentValue;                    
                    client.Headers["Authorization"] = "Bearer " + TokenManager.GetTokenOrThrowIfNull();

                    // The download runs on a pool thread, so the caller's thread is not held.
                    await Task.Run(() =>
                    {
                        lock (_downloadSpacedeskFileLocker)
                        {
                            // Any previous apk is removed before the download begins. After a
                            // successful call, the file at this path therefore always comes from
                            // this request.
                            if (File.Exists(AdbConstants.SpacedeskApkFile))
                            {
                                File.Delete(AdbConstants.SpacedeskApkFile);
                            }

                            client.DownloadFile(downloadApkFileFullUrl,
                                AdbConstants.SpacedeskApkFile);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                return false;
            }
            return true;
        }
    }
}
