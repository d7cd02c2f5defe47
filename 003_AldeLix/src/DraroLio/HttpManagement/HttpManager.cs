/*
 * Talks to the gateway and the network for the desktop client: it downloads a client installer,
 * reports download progress and messages to the web client, posts the current monitors, and checks
 * whether the internet can be reached. The download path shares two static fields. The progress
 * handler writes _currentPercentage, and a one-second Timer posts that value while it is above
 * zero. The completion handler posts the last value, announces success or the error, calls
 * ClientService.UpdateClient on success and stops the timer. Gateway addresses come from the
 * SettingsService configuration, and every gateway request carries a bearer token from
 * TokenManager.
 */
using log4net;
using Maw.Common.Domain.Enums;
using Maw.Domain.Core.Constants.Desktop;
using AldeLix.Constants;
using AldeLix.Services.Auth;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones.SettingsService;
using AldeLix.Walls.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace AldeLix.DraroLio.HttpManagement
{
    public static class HttpManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Expression-bodied, so the address is looked up again on every use rather than cached.
        /// </summary>
        private static string _localPhysicalAddress => PhysicalAddressHelper.GetLocalPhysicalAddress();

        /// <summary>
        /// Holds the last progress value in percent, as reported by
        /// DownloadProgressChangedEventArgs. The progress handler, the timer and the completion
        /// handler all share it.
        /// </summary>
        private static int _currentPercentage = 0;
        /// <summary>
        /// Holds the timer of the latest download so StopTimer can reach it. Each download replaces
        /// it with a new Timer.
        /// </summary>
        private static Timer _timer;

        public static async Task DownloadClientInstallerAsync(string source, ClientInstallerSources installerSource)
        {
            Uri sourceUri = null;

            // Store uses the given source string as the address. Gateway ignores source and builds
            // the download URL from the configured gateway IP and port. Any other value leaves
            // sourceUri null.
            if(installerSource == ClientInstallerSources.Store)
            {
                sourceUri = new Uri(source);
            }
            else if(installerSource == ClientInstallerSources.Gateway)
            {
                sourceUri = new Uri($"http://{SettingsService.Instance.Config.GatewayIp}:{SettingsService.Instance.Config.GatewayPort}/api/Client/ClientService/Download-client");
            }

            try
            {
                _logger.Info($"Start {sourceUri} request, to get RenmeMex installation file stream.");

                await Task.Run(() =>
                {
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.Headers["User-Agent"] = GeneralConstants.UserAgentValue;
                        webClient.Headers[GeneralConstants.AuthorizationHeaderName] = GeneralConstants.BearerPrefix + TokenManager.GetTokenOrThrowIfNull();
                        // The handlers come from factory methods that each return a new delegate.
                        // They act on the shared static fields, not on this WebClient.
                        webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadFileCompleted());
                        webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadFileProgressChangedHandler());
                        SendNotificationToWebClient("Client starts download installer.", ApplicationNotificationTypes.WARNING).Wait();

                        // The interval is in milliseconds, so Timer_Tick runs about once per
                        // second until StopTimer is called.
                        _timer = new Timer();
                        _timer.Elapsed += new ElapsedEventHandler(Timer_Tick);
                        _timer.Interval = 1000;
                        _timer.Start();

                        // DownloadFileAsync only starts the transfer, so the awaited task ends
                        // once the transfer has begun. Completion is reported later through
                        // DownloadFileCompleted.
                        webClient.DownloadFileAsync(sourceUri, DesktopConstants.UpdateClientInstallerPath);
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached when setup fails inside Task.Run, because the await rethrows its
                // exception. The timer is stopped in case it was already running, and the error is
                // logged and sent to the web client as a DANGER notice.
                StopTimer();
                _logger.Error(ex.Message, ex);
                SendNotificationToWebClient(ex.Message, ApplicationNotificationTypes.DANGER).Wait();
            }
        }

        public static AsyncCompletedEventHandler DownloadFileCompleted()
        {
            AsyncCompletedEventHandler handler =
                new AsyncCompletedEventHandler(
                    (object sender, AsyncCompletedEventArgs e) =>
                    {
                        try
                        {
                            if (e.Error == null)
                            {
                                // The final percentage is sent before the success message, so the
                                // web client shows the last progress value first. UpdateClient
                                // runs only after both notices succeed, because a failed Wait
                                // throws into the catch.
                                SendNotificationWebClientWithUpdatePercentage(_currentPercentage).Wait();
                                SendNotificationToWebClient("Client successfully downloaded installer.", ApplicationNotificationTypes.SUCCESS).Wait();
                                ClientService.UpdateClient();
                            }
                            else
                            {
                                SendNotificationToWebClient(e.Error.Message, ApplicationNotificationTypes.DANGER).Wait();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex.Message, ex);
                        }
                        // Sits outside the try, so the timer is stopped on success, on a download
                        // error, and when a notification fails.
                        StopTimer();

                    });

            return handler;
        }

        public static DownloadProgressChangedEventHandler DownloadFileProgressChangedHandler()
        {
            DownloadProgressChangedEventHandler handler =
                new DownloadProgressChangedEventHandler(
                    (object sender, DownloadProgressChangedEventArgs e) =>
                    {
                        // Only records the value. The gateway gets progress on timer ticks rather
                        // than on every progress event.
                        _currentPercentage = e.ProgressPercentage;
                    });

            return handler;
        }

        public static async Task SendNotificationToWebClient(string message, ApplicationNotificationTypes type)
        {
            // The message and the numeric value of type go into the query string. The POST body is
            // an empty form.
            Uri myUri = new Uri($"http://{SettingsService.Instance.Config.GatewayIp}:{SettingsService.Instance.Config.GatewayPort}/api/Application/notify-user-with-message?message={message}&type={(int)type}");
            using HttpClient httpClient = new HttpClient();
            using HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, myUri);
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            using var stringContent = new FormUrlEncodedContent(dictionary);

            try
            {
                using (var stringContent1 = new FormUrlEncodedContent(dictionary))
                {
                    requestMessage.Content = stringContent1;
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetTokenOrThrowIfNull());
                    using var response = await httpClient.PostAsync(myUri, stringContent).ConfigureAwait(false);
                    // A non-success status throws. The catch logs the exception and rethrows it,
                    // so callers that Wait on this task see the failure wrapped in an
                    // AggregateException.
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
                throw ex;
            }
        }

        public static async Task SendNotificationWebClientWithUpdatePercentage(int percentage)
        {
            // Identifies this machine to the gateway by its local physical address, sent together
            // with the percentage.
            Uri myUri = new Uri($"http://{SettingsService.Instance.Config.GatewayIp}:{SettingsService.Instance.Config.GatewayPort}/api/Client/ClientService/notify-web-client-with-update-percentage?macAddress={_localPhysicalAddress}&percentage={percentage}");
            using HttpClient httpClient = new HttpClient();
            using HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, myUri);
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            using var stringContent = new FormUrlEncodedContent(dictionary);

            try
            {
                using (var stringContent1 = new FormUrlEncodedContent(dictionary))
                {
                    requestMessage.Content = stringContent1;
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetTokenOrThrowIfNull());
                    using var response = await httpClient.PostAsync(myUri, stringContent).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                }
            }
            catch(Exception ex)
            {
                _logger.Error(ex.Message, ex);
                throw ex;
            }
        }

        private static async void Timer_Tick(Object sender, EventArgs e)
        {
            // Skips ticks until the first progress event has reported more than 0 percent.
            if(_currentPercentage > 0)
            {
                try
                {
                    await SendNotificationWebClientWithUpdatePercentage(_currentPercentage);
                }
                catch (Exception)
                {
                    // Already logged; an exception leaving this async void handler would end the agent.
                }
            }
        }

        private static void StopTimer()
        {
            // The null check covers a call made before any download has created a timer.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Enabled = false;
            }
        }

        public static bool CheckForInternetConnection()
        {
            try
            {
                // Success means only that a stream to the fixed address could be opened. Any
                // exception, of whatever kind, gives false.
                using (var client = new WebClient())
                {
                    using (var stream = client.OpenRead("http://www.google.com"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        public static async Task AddActualMonitorsRequest(IEnumerable<Maw.Common.Domain.Models.MonitorModels.AddActualMonitorsInput> input)
        {
            var myUri = new Uri($"http://{SettingsService.Instance.Config.GatewayIp}:{SettingsService.Instance.Config.GatewayPort}/api/Monitor/add-actual-monitors");
            using (HttpClient httpClient = new HttpClient())
            {
                // The monitors are sent as a UTF-8 JSON body serialized with Json.NET. The bearer
                // token goes on the client's default headers.
                StringContent stringContent = new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json");
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetTokenOrThrowIfNull());
                var message = await httpClient.PostAsync(myUri, stringContent);
                var responseJsonContent = message.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
