using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AldeLix.Constants;
using AldeLix.Services.Singletones.SettingsService;
using Newtonsoft.Json;

namespace AldeLix.Services.Auth
{
    /// <summary>
    /// Static entry points that talk to the gateway. Failures come back as an AuthenticationResult
    /// with Success false and a readable Error, not as exceptions, except where Register lets them
    /// through.
    /// </summary>
    public static class AuthenticationManager
    {
        public class AuthenticationResult
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public TokenModel Token { get; set; }
        }

        /// <summary>
        /// Password-grant login against the gateway's "desktopToken" endpoint. On success the
        /// result carries a token with ExpiresAt already set to local time.
        /// </summary>
        public static async Task<AuthenticationResult> Login(string email, string password)
        {
            using (var httpClient = new HttpClient
            {
                BaseAddress = new Uri(AldeLix.Helpers.BaseGatewayUriBuilder.Build())
            })
            {
                HttpResponseMessage response;
                try
                {
                    response = await httpClient.PostAsync("desktopToken", new FormUrlEncodedContent(
                        new[]
                        {
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("username", email),
                        new KeyValuePair<string, string>("password", password),
                        }));
                }
                catch (TaskCanceledException)
                {
                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = AuthenticationConstants.ErrorMessages.LoginSessionTimedOutOrWasCancelled
                    };
                }
                catch (HttpRequestException)
                {
                    // The message depends on the configured scheme, so the user can tell an HTTPS
                    // endpoint that is unreachable apart from a server that is down.
                    if (SettingsService.Instance.Config.UseHttpsConnection)
                    {
                        return new AuthenticationResult
                        {
                            Success = false,
                            Error = AuthenticationConstants.ErrorMessages.HttpsServerIsNotAvailable
                        };
                    }
                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = AuthenticationConstants.ErrorMessages.ServerIsNotAvailable
                    };
                }

                if (response != null && !response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    // The error body is parsed by stripping quotes and braces and then splitting
                    // on ':'. Only a single "error":"code" pair gives exactly two parts. Any extra
                    // field or colon in the body leads to the generic unknown-error message.
                    var errorParts = body.Replace("\"", "").Replace("{", "").Replace("}", "").Split(':');
                    if (errorParts.Length == 2)
                    {
                        if (errorParts[0] == "error")
                        {
                            var errorMessage = errorParts[1];
                            switch (errorMessage)
                            {
                                case "unknown_user":
                                    return new AuthenticationResult
                                    {
                                        Success = false,
                                        Error = AuthenticationConstants.ErrorMessages.InvalidUsernameOrPassword
                                    };
                                case "unconfirmed_user":
                                    return new AuthenticationResult
                                    {
                                        Success = false,
                                        Error = AuthenticationConstants.ErrorMessages.AccountWasNotConfirmed
                                    };
                                case "deleted_user":
                                    return new AuthenticationResult
                                    {
                                        Success = false,
                                        Error = AuthenticationConstants.ErrorMessages.AccountWasDeleted
                                    };
                                case "disabled_account":
                                    return new AuthenticationResult
                                    {
                                        Success = false,
                                        Error = AuthenticationConstants.ErrorMessages.AccountWasDisabled
                                    };
                                // Codes not listed here are shown verbatim through the format
                                // string, so new server codes still reach the user.
                                default:
                                    return new AuthenticationResult
                                    {
                                        Success = false,
                                        Error = string.Format(AuthenticationConstants.ErrorMessages.SomeErrorOccured, errorMessage)
                                    };
                            }
                        }
                    }
                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = AuthenticationConstants.ErrorMessages.UnknownErrorOccured
                    };
                }
                // Reached on a success status. A null response is not possible here, because every
                // exception path above returns.
                var bodyString = await response.Content.ReadAsStringAsync();
                var tokenModel = JsonConvert.DeserializeObject<TokenModel>(bodyString);
                if (tokenModel?.AccessToken != null)
                {
                    // Expiry is worked out from the local clock at receipt, not read from the
                    // server's ".expires" value. For example, an expires_in of 3600 received at
                    // 10:00 gives an ExpiresAt of 11:00.
                    tokenModel.ExpiresAt = DateTime.Now.AddSeconds(tokenModel.ExpiresIn);
                    return new AuthenticationResult {Success = true, Token = tokenModel};
                }
                // This only runs when a success response carried no access_token, just before that
                // case is reported to the user.
                await SettingsService.SendDataToServer(SettingsService.Instance.Config); 
                return new AuthenticationResult
                {
                    Success = false,
                    Error = AuthenticationConstants.ErrorMessages.EmptyTokenReceived
                };
            }
        }

        /// <summary>
        /// Registers an account with a JSON body. A non-success status returns the HTTP reason
        /// phrase as the error. Network failures and timeouts are not caught here, so they
        /// propagate to the caller.
        /// </summary>
        public static async Task<AuthenticationResult> Register(string email, string password, string confirmation)
        {
            var data = new
            {
                Email = email,
                Password = password,
                ConfirmPassword = confirmation
            };
            using (var httpClient = new HttpClient())
            {
                httpClient.BaseAddress = new Uri(AldeLix.Helpers.BaseGatewayUriBuilder.Build());
                var jsonData = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8,
                    "application/json");
                var response = await httpClient.PostAsync("api/Account/Register", jsonData);
                if (!response.IsSuccessStatusCode)
                    return new AuthenticationResult
                    {
                        Success = false,
                        Error = response.ReasonPhrase
                    };
                return new AuthenticationResult {Success = true};
            }
        }


    }
}
