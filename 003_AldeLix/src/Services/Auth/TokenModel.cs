using System;
using Newtonsoft.Json;

namespace AldeLix.Services.Auth
{
    /// <summary>
    /// JSON names follow the OAuth password-grant response. ExpiresAt is overwritten locally after
    /// login.
    /// </summary>
    public class TokenModel
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(".expires")]
        public DateTime ExpiresAt { get; set; }

        [JsonProperty("expires_in")]
        public double ExpiresIn { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }
}
