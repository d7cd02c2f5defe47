/*
 * Wraps every call this desktop client makes to its gateway server: fetching files and licenses,
 * pulling sync and playlist data, and posting machine data, schedule data, screen frames, monitor
 * lists, titles, cache policy and error reports. Each call first gets a bearer token, builds an
 * absolute URL from ServerUrl, and sends it with WebClient for downloads or a fresh HttpClient for
 * posts. Posts turn a 401 or 500 response into UnauthorizedResponseException or
 * InternalServerErrorException. WebExceptions all go through LogWebException, which maps them to
 * typed exceptions, and the general catch blocks log and rethrow. No state is shared between calls
 * apart from the static logger and the settings and token sources that are read on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using AldeLix.Constants;
using AldeLix.Helpers;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using AldeLix.DraroLio.Util.Exceptions;
using AldeLix.Services.Auth;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Services.UIworkers;
using AldeLix.Walls.Helpers;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Domain.Core.RealtimeInteraction.LocalDataModels;
using Maw.Domain.Core.RealtimeInteraction.Notifications;
using Maw.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Maw.Domain.Core.ViewModels.MachineViewModels;
using Newtonsoft.Json;
using ScreenInfo = AldeLix.DraroLio.Info_classes.ScreenInfo;
using IOPath = System.IO.Path;

namespace AldeLix.Services.Singletones
{
    /// <summary>
    /// Stateless static gateway client; every method builds its own token, request and client, so
    /// calls can be made in any order and nothing is cached between them.
    /// </summary>
    public class ServerInteractionProvider
    {
        /// <summary>
        /// One log4net logger for the class, named after the declaring type resolved by reflection
        /// at type initialisation.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The getter calls BaseGatewayUriBuilder.Build() on every access, so a gateway change made
        /// in settings is picked up by the next request without restarting.
        /// </summary>
        public static string ServerUrl { get => BaseGatewayUriBuilder.Build(); }

        /// <summary>
        /// Downloads the file of a playlist item from server and saves it to disk
        /// </summary>
        /// <param name="item"></param>
        public static void FetchFileFromServer(PlaylistItem item)
        {
            //connecting with server
            var requestUrl = $"{ServerUrl}/api/File/GetFile/{item.FileId}";

            // Resolves the playlist data folder and creates it if needed, so DownloadFile below
            // can write into it.
            var playlistDirPath = DirectoryHelper.GetPlaylistDataFilesPath();
            DirectoryHelper.EnsurePath(playlistDirPath);
            // The server-supplied file name is joined to the folder; a rooted or "..\" name would
            // make Combine produce a path outside it, which the next check catches.
            var fullFilePath = IOPath.Combine(playlistDirPath, item.File.FileName);

            // Rejects any name whose full path does not start with the playlist folder, before any
            // network traffic, so a crafted FileName cannot write elsewhere on disk.
            if (!IsInsideFolder(playlistDirPath, fullFilePath))
            {
                _logger.Error("File name \"" + item.File.FileName + "\" resolves outside of the playlist folder.");
                throw new ArgumentException("File name resolves outside of the playlist folder.");
            }

            // An existing file is only logged; the download still goes ahead to the same path.
            if (File.Exists(fullFilePath))
            {
                _logger.Error("File with name \"" + fullFilePath + "\" already exists!");
            }

            try
            {
                using (var client = new WebClient())
                {
                    // Sends the shared constant User-Agent here, whereas the sync and playlist
                    // reads below hard-code a browser string.
                    client.Headers["User-Agent"] = GeneralConstants.UserAgentValue;
                    // Takes the token from the static TokenManager accessor instead of a
                    // TokenManager instance as the other methods do.
                    client.Headers["Authorization"] = "Bearer " + TokenManager.GetTokenOrThrowIfNull();
                    // Synchronous download straight to disk; the calling thread blocks until the
                    // transfer finishes or fails.
                    client.DownloadFile(new Uri(requestUrl), fullFilePath);
                }
            }
            catch (WebException webEx)
            {
                // Any other failed download is rethrown too, so no caller takes a missing file
                // for a downloaded one.
                LogWebException(webEx);
                throw;
            }
            catch (Exception ex)
            {
                // Non-web failures such as disk or URI errors are logged with full details and
                // rethrown to the caller.
                _logger.Error("Something gone wrong while fetching file from remote server. Exception details: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Pulls this machine's sync package from the gateway, identified by the local physical
        /// address. Returns null when no gateway IP is configured, when the server answers with
        /// nothing or "[]", or when a WebException is logged without being converted to a typed
        /// exception.
        /// </summary>
        public static MachineSynchPackage SynchMachineWithServer()
        {
            // With no gateway IP configured the method returns null before showing a notification
            // or touching the token, so callers must treat null as "nothing to sync".
            if (string.IsNullOrEmpty(SettingsService.SettingsService.Instance.Config.GatewayIp))
                return null;
            var ip = SettingsService.SettingsService.Instance.Config.GatewayIp;
            var port = SettingsService.SettingsService.Instance.Config.GatewayPort;
            // Shows the target as "ip:port" in a tray balloon; the value 3 is passed through as
            // the display length argument.
            TrayIconService.Instance.ShowNotification(
                "Connecting with server",
                $"{ip}:{port}",
                3,
                ToolTipIcon.Info);

            // A null token throws UnauthorizedResponseException before any request is made, so
            // callers see a missing login as an authorisation failure rather than a null result.
            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");

                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }
            // The local physical address goes into the path so the server can pick this machine's
            // data.
            var requestUrl = $"{ServerUrl}/api/Machine/GetSynchDataAsync/{PhysicalAddressHelper.GetLocalPhysicalAddress()}";
            string result = null;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers["User-Agent"] = "Mozilla/5.0 (Windows; U; MSIE 9.0; Windows NT 9.0; en-US)";
                    client.Headers["Authorization"] = "Bearer " + token;
                    // UTF-8 decoding is set explicitly so non-ASCII text in the JSON survives
                    // DownloadString.
                    client.Encoding = System.Text.Encoding.UTF8;
                    result = client.DownloadString(new Uri(requestUrl));
                }
            }
            catch (WebException webEx)
            {
                // Throws a typed exception for 401, 500, connect, DNS and timeout failures; for
                // any other web error it returns, result stays null, and the method ends on the
                // empty-result path below.
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while synch with server. Exception details: " + ex);
                throw ex;
            }

            // An empty JSON array is treated the same as no response; anything else is
            // deserialised as one MachineSynchPackage, and malformed JSON lets the JsonConvert
            // exception escape uncaught.
            if (result != null && result != "[]")
            {
                var package = JsonConvert.DeserializeObject<MachineSynchPackage>(result);
                return package;
            }

            _logger.Error("SynchMachineWithServer - empty result from url: " + requestUrl);
            return null;
        }

        /// <summary>
        /// Fetches one playlist by numeric id from /api/Playlist/{id} and deserialises it as a
        /// Playlist entity. Token handling, error mapping and the null-on-empty rule match
        /// SynchMachineWithServer.
        /// </summary>
        public static Maw.Domain.Core.Entities.Playlist GetPlaylistById(int id)
        {

            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");

                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }
            var requestUrl = $"{ServerUrl}/api/Playlist/" + id.ToString();

            string result = null;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers["User-Agent"] = "Mozilla/5.0 (Windows; U; MSIE 9.0; Windows NT 9.0; en-US)";
                    client.Headers["Authorization"] = "Bearer " + token;
                    // No Encoding is set on this client, so the string is decoded with the
                    // WebClient default rather than the UTF-8 used in SynchMachineWithServer.
                    result = client.DownloadString(new Uri(requestUrl));
                }
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while synch with server. Exception details: " + ex);
                throw ex;
            }

            if (result != null && result != "[]")
            {
                var package = JsonConvert.DeserializeObject<Maw.Domain.Core.Entities.Playlist>(result);
                return package;
            }

            _logger.Error("SynchMachineWithServer - empty result from url: " + requestUrl);
            return null;
        }

        /// <summary>
        /// Posts caller-built content to the machine-data endpoint with contextid appended to the
        /// path. A successful status returns silently, and so does any non-success status other
        /// than 401 or 500.
        /// </summary>
        public static async Task SendMachineDataAsync(StringContent content, string contextid)
        {
            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{ServerUrl}/api/Client/ClientService/GetMachineData/" + contextid),
                Method = HttpMethod.Post,
                Content = content
            };
            // The bearer token goes on the request, not on the client, because each call builds a
            // new HttpClient.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            try
            {
                // RequestUri is already absolute, so BaseAddress does not affect where the request
                // goes; disposing the client at the end of the using block releases its handler.
                using (var client = new HttpClient { BaseAddress = new Uri(ServerUrl) })
                {
                    var response = await client.SendAsync(request);
                    // The request is disposed as soon as the response is back; because content
                    // belongs to the request, the caller's StringContent is disposed here too and
                    // cannot be sent again.
                    request.Dispose();

                    // Non-success responses are logged through the response ToString; only the two
                    // status codes below raise exceptions, and other codes such as 404 fall
                    // through and the method completes normally.
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Error("Request ended with error response: " + response);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _logger.Error("Unauthorized response when SendLocalDataAsync request");

                            // Thrown inside the try, so the general catch below logs it once more
                            // and rethrows it to the caller.
                            throw new UnauthorizedResponseException("Unauthorized access while sending local data package");
                        }

                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingLocalDataPackage);
                        }

                    }
                }
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending local data package. Exception details: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// This works like SendMachineDataAsync but posts to the schedule endpoint. Only 401 and 500
        /// raise typed errors.
        /// </summary>
        public static async Task SendScheduleDataAsync(StringContent content, string contextId)
        {
            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");

                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            // Same request shape as SendMachineDataAsync, but posted to the schedule-data path
            // with contextId.
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{ServerUrl}/api/Client/ClientService/GetScheduleData/" + contextId),
                Method = HttpMethod.Post,
                Content = content
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            try
            {
                using (var client = new HttpClient { BaseAddress = new Uri(ServerUrl) })
                {
                    var response = await client.SendAsync(request);
                    request.Dispose();

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Error("Request ended with error response: " + response);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _logger.Error("Unauthorized response when SendLocalDataAsync request");

                            // Unlike SendMachineDataAsync, a 401 here carries the constant
                            // local-data message instead of an inline string.
                            throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingLocalDataPackage);
                        }

                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingLocalDataPackage);
                        }

                    }
                }
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending local data package. Exception details: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Serialises the whole Machine object to JSON and posts it to the monitor registration
        /// endpoint, with the same token check and status handling as the other posts.
        /// </summary>
        public static async Task RegisterNewMonitorsAsync(Machine machine)
        {
            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");

                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{ServerUrl}/api/Monitor/RegisterMonitors"),
                Method = HttpMethod.Post,
                Content = new StringContent(JsonConvert.SerializeObject(machine), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            try
            {
                using (var client = new HttpClient { BaseAddress = new Uri(ServerUrl) })
                {
                    var response = await client.SendAsync(request);
                    request.Dispose();

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Error("Request ended with error response: " + response);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _logger.Error("Unauthorized response when SendNotificationPackageAsync request");

                            throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingNotificationPackage);
                        }

                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingNotificationPackage);
                        }

                    }
                }
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending notification package. Exception details: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sends screen frames to the server image cache
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        public static async Task SendNotificationPackageAsync(ScreenFramesContainer package)
        {
            // Fails fast with UnauthorizedResponseException when no token is available, before the
            // frames are serialised.
            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");

                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }
            // The frames container is serialised once; its byte length, taken from the content
            // headers, is what the size limit below checks.
            var content = new StringContent(JsonConvert.SerializeObject(package), Encoding.UTF8, "application/json");
            // Runs outside the try, so an oversized package throws OverflowException straight to
            // the caller without reaching the catch logging below.
            ValidateContentLength(content.Headers.ContentLength);

            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{ServerUrl}/ImageCache/Post"),
                Method = HttpMethod.Post,
                Content = content
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            try
            {
                using (var client = new HttpClient { BaseAddress = new Uri(ServerUrl) })
                {
                    var response = await client.SendAsync(request);
                    request.Dispose();

                    // The content was already disposed along with the request on the line above;
                    // disposing it again has no further effect.
                    content.Dispose();

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Error("Request ended with error response: " + response);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _logger.Error("Unauthorized response when SendNotificationPackageAsync request");

                            throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingNotificationPackage);
                        }

                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingNotificationPackage);
                        }

                    }
                }
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending notification package. Exception details: " + ex);
                throw ex;
            }
        }


        /// <summary>
        /// Tells the image cache to change its policy to the given interval. Only a missing token
        /// or a transport-level exception is reported; the response status is never checked.
        /// </summary>
        public static async Task SendCachePolicyAsync(int interval)
        {
            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");

                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            // The interval is sent as a query-string parameter and the request has no body.
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{ServerUrl}/ImageCache/ChangeCachePolicy?interval={interval}"),
                Method = HttpMethod.Post
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            try
            {
                using (var client = new HttpClient { BaseAddress = new Uri(ServerUrl) })
                {

                    // The response is discarded, so a 401 or 500 from the server passes silently
                    // here, unlike in the other posts.
                    await client.SendAsync(request);
                    request.Dispose();
                }
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending cache policy. Exception details: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns true only when path, fully resolved, lies under baseFolder. Example: base
        /// "C:\data\pl" becomes "C:\data\pl\", so "C:\data\pl\a.mp4" matches, while
        /// "C:\data\pl\..\x" resolves to "C:\data\x" and "C:\data\pl2\x" lacks the separator, and
        /// both fail.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // An empty or null base means the current directory; trailing separators are trimmed
            // and exactly one is added back, so the prefix test cannot match a sibling folder that
            // only shares the same leading name.
            var basePath = IOPath.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(IOPath.DirectorySeparatorChar, IOPath.AltDirectorySeparatorChar) + IOPath.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments and relative parts against the current directory,
            // so both sides are compared in absolute form.
            var fullPath = IOPath.GetFullPath(path);
            // The comparison ignores case to match the case-insensitive Windows file system.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Limit on a serialised frames package: 2 * 1024 * 1024 = 2,097,152 bytes. A null length
        /// compares false and passes.
        /// </summary>
        private static void ValidateContentLength(long? contentLength)
        {
            // Max length is 2 MB.
            if(contentLength > (2*1024*1024))
            {
                // Before failing, the full screen capture resolution is lowered through
                // ScreenManager, so later packages are built from smaller frames.
                ScreenManager.DecreaseResolutionOfTheFullScreen();
                _logger.Error($"Request content has length {contentLength} which is larger than the maximum.");
                // OverflowException carries the constant message; the caller decides whether to
                // retry with the reduced resolution.
                throw new OverflowException(ExceptionMessagesDesktopConstants.RequestContentLengthIsOverflowed);
            }
        }
       

        /// <summary>
        /// Serialises a LocalData package and posts it to PostLocalData with ctxId appended to the
        /// path; 401 and 500 become typed exceptions and other failures only log.
        /// </summary>
        public static async Task SendLocalDataAsync(LocalData package, string ctxId)
        {
            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");

                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            // Serialisation happens while the request is built, outside the try, so a JsonConvert
            // failure skips the catch logging below.
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{ServerUrl}/api/Machine/PostLocalData/" + ctxId),
                Method = HttpMethod.Post,
                Content = new StringContent(JsonConvert.SerializeObject(package), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            try
            {
                using (var client = new HttpClient { BaseAddress = new Uri(ServerUrl) })
                {
                    var response = await client.SendAsync(request);
                    request.Dispose();

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Error("Request ended with error response: " + response);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _logger.Error("Unauthorized response when SendLocalDataAsync request");

                            throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingLocalDataPackage);
                        }

                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingLocalDataPackage);
                        }

                    }
                }
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending local data package. Exception details: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sends this machine's title and snapshot interval to UpdateMachineTitle, keyed by the
        /// local physical address.
        /// </summary>
        public static async Task ReportMachineTitleAsync(string title, int snapshotInterval)
        {
            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");

                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            // The view model bundles the physical address with the title and interval, so the
            // server can match the report to the machine registered through the sync calls.
            var model = new MachineTitleReportViewModel(PhysicalAddressHelper.GetLocalPhysicalAddress(), title, snapshotInterval);

            var request = new HttpRequestMessage
            {
                RequestUri = new Uri($"{ServerUrl}/api/Machine/UpdateMachineTitle"),
                Method = HttpMethod.Post,
                Content = new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            try
            {
                using (var client = new HttpClient { BaseAddress = new Uri(ServerUrl) })
                {
                    // Unlike the earlier posts, the request is not disposed after sending here.
                    var response = await client.SendAsync(request);

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Error("Request ended with error response: " + response);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _logger.Error("Unauthorized response when ReportMachineTitleAsync request");

                            throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingMachineTitleNotification);
                        }

                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingMachineTitleNotification);
                        }

                    }
                }
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending machine title notification. Exception details: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds an ErrorReport from the message, optional screen, exception and error type and
        /// posts it to ReportMachineError. Throws when no token exists, so a caller using it inside
        /// its own error handler must expect this to fail as well.
        /// </summary>
        public static async Task ReportErrorAsync(
            string messageToShow, 
            ScreenInfo screen = null, 
            Exception exception = null, 
            ErrorType errorType = ErrorType.Custom)
        {
            // A null screen leaves MonitorHandler and MonitorTitle null; the machine title is read
            // from the LocationName setting at the time of the call.
            var model = new ErrorReport
            {
                PhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                MachineTitle = SettingsService.SettingsService.Instance.Config.LocationName,
                MonitorHandler = screen?.ScreenID,
                MonitorTitle = screen?.Name,
                ErrorType = errorType,
                Message = messageToShow,
                Exception = exception
            };

            // The token is checked after the report is built, so a missing token still fails
            // before anything is sent.
            TokenManager tokenManager = new TokenManager();
            var token = tokenManager.Token;
            if (token == null)
            {
                _logger.Error("Unauthorized exception because of missing token");

                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            try
            {
                // Here the request and its serialisation are inside the try, so a serialisation
                // failure is logged by the general catch and rethrown.
                var request = new HttpRequestMessage
                {
                    RequestUri = new Uri($"{ServerUrl}/api/Machine/ReportMachineError"),
                    Method = HttpMethod.Post,
                    Content = new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using (var client = new HttpClient { BaseAddress = new Uri(ServerUrl) })
                {
                    var response = await client.SendAsync(request);

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.Error("Request ended with error response: " + response);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            _logger.Error("Unauthorized response when ReportErrorAsync request");

                            throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileSendingMachineTitleNotification);
                        }

                        if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            throw new InternalServerErrorException(ExceptionMessagesDesktopConstants.InternalServerErrorWhileSendingMachineTitleNotification);
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while sending machine title notification. Exception details: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Logs the WebException, then turns known cases into typed exceptions: a 401 or 500
        /// protocol error, or a connect, DNS or timeout failure. Any other status returns normally,
        /// and each caller then goes on as though the call had produced nothing.
        /// </summary>
        public static void LogWebException(WebException webEx)
        {
            // The exception object is passed to log4net as its own argument, so the stack trace is
            // logged alongside the fixed text.
            _logger.Error("Some web exception occured while fetching file from server. Exception details: ", webEx);

            // ProtocolError means the server answered with an HTTP error status, so Response holds
            // an HttpWebResponse whose status can be read.
            if (webEx.Status == WebExceptionStatus.ProtocolError)
            {
                var httpResponse = (HttpWebResponse)webEx.Response;

                // A 401 becomes UnauthorizedResponseException with the original WebException kept
                // as its inner exception.
                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _logger.Error("Unauthorized when FetchFileFromServer request");

                    throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.UnauthorizedAccessWhileFetchingFileFromServer, webEx);
                }

                // A 500 becomes InternalServerErrorException, with the server's status description
                // inserted into the constant format string; other protocol statuses such as 404
                // fall through without throwing.
                if (httpResponse.StatusCode == HttpStatusCode.InternalServerError)
                {
                    throw new InternalServerErrorException(
                        string.Format(ExceptionMessagesDesktopConstants.InternalServerErrorOccured, 
                        httpResponse.StatusDescription),
                        webEx);
                }
            }

            // These transport failures mean the server could not be reached; they share one
            // ConnectionFailureException, with the WebException message put into the format
            // string.
            if (webEx.Status == WebExceptionStatus.ConnectFailure || webEx.Status == WebExceptionStatus.NameResolutionFailure || webEx.Status == WebExceptionStatus.Timeout)
            {
                throw new ConnectionFailureException(
                    string.Format(Maw.Domain.Core.Constants.Desktop.ExceptionMessagesDesktopConstants.ProblemsWithConnectingToServer,
                    webEx.Message), webEx);
            }
        }

        /// <summary>
        /// Creates directory and download OSBase license
        /// </summary>
        /// <returns>Download path</returns>
        public static string DownloadOSBaseLicenseFile(string fileName)
        {
            //Create directory
            Directory.CreateDirectory(DesktopConstants.OSBaseFolderName);

            // The file name goes into the query string, and the server picks the license file by
            // that name.
            var requestUrl = $"{ServerUrl}/api/licenses/download-osbase-file?fileName={fileName}";
            // The local path is the OSBase folder, which is relative to the current working
            // directory, joined to the file name with "/"; GetFullPath in IsInsideFolder
            // normalises the separators.
            var fullFilePath = DesktopConstants.OSBaseFolderName + "/" + fileName;

            // Same containment guard as FetchFileFromServer, against a name with ".." or a root
            // escaping the license folder; it runs before any token lookup or download.
            if (!IsInsideFolder(DesktopConstants.OSBaseFolderName, fullFilePath))
            {
                _logger.Error("File name \"" + fileName + "\" resolves outside of the license folder.");
                throw new ArgumentException("File name resolves outside of the license folder.");
            }

            var tokenManager = new TokenManager();
            // The token is read without a null check, so a missing token produces a "Bearer "
            // header with no value instead of an UnauthorizedResponseException.
            var authToken = tokenManager.Token;

            try
            {
                // Header name and bearer prefix come from GeneralConstants, and no User-Agent is
                // set on this client.
                var webClient = new WebClient
                {
                    Headers = { { GeneralConstants.AuthorizationHeaderName, GeneralConstants.BearerPrefix + authToken } }
                };

                // Synchronous download into the license folder; a 401, 500 or connection failure
                // is turned into a typed exception by LogWebException.
                webClient.DownloadFile(new Uri(requestUrl), fullFilePath);
            }
            catch (WebException webEx)
            {
                LogWebException(webEx);
            }
            catch (Exception ex)
            {
                _logger.Error("Something gone wrong while fetching file from remote server. Exception details: " + ex);
                throw ex;
            }

            // Returns the relative path built above, not the absolute path checked by
            // IsInsideFolder.
            return fullFilePath;

        }
    }
}
