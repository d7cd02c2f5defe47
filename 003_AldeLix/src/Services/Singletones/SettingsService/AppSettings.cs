using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AldeLix.Services.Singletones.SettingsService
{
    using Maw.Domain.Core.Constants.Desktop;

    using Newtonsoft.Json;

    /// <summary>
    /// The application settings.
    /// </summary>
    public class AppSettings : IValidatableObject
    {
        /// <summary>
        /// Gets or sets the gateway backup.
        /// </summary>
        [JsonProperty(PropertyName = "GatewayBackup")]
        public string GatewayBackup { get; set; }

        /// <summary>Gets or sets a value indicating whether has proxy.</summary>
        [JsonProperty(PropertyName = "HasProxy")]
        public bool HasProxy { get; set; }

        /// <summary>
        /// Gets or sets the general gateway ip.
        /// </summary>
        [JsonProperty(PropertyName = "GeneralGatewayIp")]
        public string GeneralGatewayIp { get; set; }

        /// <summary>
        /// Gets or sets the gateway ip.
        /// </summary>
        [JsonProperty(PropertyName = "GatewayIp")]
        public string GatewayIp { get; set; }

        /// <summary>
        /// Gets or sets the gateway port.
        /// </summary>
        [JsonProperty(PropertyName = "GatewayPort")]
        public int GatewayPort { get; set; }

        /// <summary>
        /// Gets or sets the signal r path.
        /// </summary>
        [JsonProperty(PropertyName = "SignalRPath")]
        public string SignalRPath { get; set; }

        /// <summary>Gets or sets the hub name.</summary>
        [JsonProperty(PropertyName = "HubName")]
        public string HubName { get; set; }

        /// <summary>
        /// Gets or sets the host name.
        /// </summary>
        [JsonProperty(PropertyName = "HostName")]
        public string HostName { get; set; }

        /// <summary>Gets or sets the client settings provider service uri.</summary>
        [JsonProperty(PropertyName = "ClientSettingsProvider.ServiceUri")]
        public string ClientSettingsProviderServiceUri { get; set; }

        /// <summary>
        /// Gets or sets the apps needing sync.
        /// </summary>
        [JsonProperty(PropertyName = "AppsNeedingSync")]
        public string AppsNeedingSync { get; set; }

        /// <summary>Gets or sets the apps needing 1 sec delay.</summary>
        [JsonProperty(PropertyName = "AppsNeeding1SecDelay")]
        public string AppsNeeding1SecDelay { get; set; }

        /// <summary>Gets or sets the snapshot interval seconds.</summary>
        [JsonProperty(PropertyName = "SnapshotInterval")]
        public int SnapshotInterval { get; set; }

        /// <summary>Gets or sets the start playing delay.</summary>
        [JsonProperty(PropertyName = "StartPlayingDelay")]
        public int StartPlayingDelay { get; set; }

        /// <summary>
        /// Gets or sets the reconnect interval.
        /// </summary>
        [JsonProperty(PropertyName = "ReconnectInterval")]
        public int ReconnectInterval { get; set; }

        /// <summary>
        /// Gets or sets LocationName.
        /// </summary>
        [JsonProperty(PropertyName = "LocationName")]
        public string LocationName { get; set; }

        /// <summary>
        /// Gets or sets the splash timeout seconds.
        /// </summary>
        [JsonProperty(PropertyName = "SplashTimeoutInSeconds")]
        public int SplashTimeoutInSeconds { get; set; }

        /// <summary>
        /// Gets or sets PotPlayerPath.
        /// </summary>
        [JsonProperty(PropertyName = "PotPlayerPath")]
        public string PotPlayerPath { get; set; }

        /// <summary>Gets or sets a value indicating whether use https connection.</summary>
        [JsonProperty(PropertyName = "UseHttpsConnection")]
        public bool UseHttpsConnection { get; set; }

        /// <summary>Clone settings.</summary>
        /// <returns>Settings object.</returns>
        public AppSettings Clone()
        {
            // MemberwiseClone copies only the top level; every member here is a string, int or
            // bool, so the copy can be edited without touching this instance.
            return this.MemberwiseClone() as AppSettings;
        }

        /// <summary>Validates config data.</summary>
        /// <param name="validationContext">Validation context.</param>
        /// <returns>List of validatinon results.</returns>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Every failed rule adds its own result, so one call can report a missing address, a
            // bad port and a missing location together; an empty list means the settings are
            // valid.
            var result = new List<ValidationResult>();

            // Ip Address
            if (string.IsNullOrWhiteSpace(this.GatewayIp))
            {
                result.Add(new ValidationResult("Ip address cannot be empty."));
            }

            // Port Num
            var minPortNum = 0;
            // Both ends of the range are inclusive, so 0 and 65535 pass while -1 and 65536 are
            // rejected.
            var maxPortNum = 65535;
            if (this.GatewayPort < minPortNum || this.GatewayPort > maxPortNum)
            {
                // The message is built from the same two bounds the check uses, so changing a
                // bound also changes the text the user sees.
                result.Add(
                    new ValidationResult(
                        $"Port number should be in range {minPortNum}-{maxPortNum}."));
            }

            // Location
            if (string.IsNullOrWhiteSpace(this.LocationName))
            {
                // Null, empty and whitespace-only names all fail here, the same way the gateway
                // address is checked above.
                result.Add(new ValidationResult(ExceptionMessagesDesktopConstants.LocationNameIsWhiteSpace));
            }

            return result;
        }
    }
}
