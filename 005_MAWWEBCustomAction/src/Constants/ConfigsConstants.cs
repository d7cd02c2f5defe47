/*
 * Holds the names, defaults and file locations used to read and edit installed configuration. The
 * XML settings are found by an XPath over appSettings entries with key/value attributes. The
 * installer and config parameter names are kept apart. Paths point to the client JSON config under
 * the common application data folder, the desktop client XML config, and the web server's
 * web.config and data assembly config.
 */
using System;
using System.IO;

namespace MAWWEB.CustomAction.Constants
{
    public class ConfigsConstants
    {
        public static readonly string DefaultGatewayPort = "0";

        public static readonly string DefaultLocationName = "Untitled";

        /// <summary>
        /// Selects every add element under appSettings; each entry carries its name in the "key"
        /// attribute and its text in the "value" attribute.
        /// </summary>
        public static readonly string DesktopConfigXmlPath = "//appSettings/add";

        public static readonly string XmlKeyParameter = "key";
        public static readonly string XmlValueParameter = "value";

        public static readonly string LocationNameParameter = "LocationName";
        public static readonly string GatewayPortConfigParameter = "GatewayPort";
        public static readonly string GatewayIpConfigParameter = "GatewayIp";
        /// <summary>
        /// Installer-side names; they differ from the config keys GatewayPort and GatewayIp above.
        /// </summary>
        public static readonly string GatewayPortInstallerParameter = "DesktopPort";
        public static readonly string GatewayIpInstallerParameter = "DesktopDomain";

        public static readonly string AldeLixName = "MawWeb.Client";
        public static readonly string RenmemexServerName = "MawWeb.Server";

        public static readonly string StartPlayingDelayParameter = "StartPlayingDelay";
        public static readonly string IsInstallOSBaseCheckedParameter = "IsInstallOSBaseChecked";
        /// <summary>
        /// Delay defaults are strings ("0" and "30") because config values are written as text.
        /// </summary>
        public static readonly string DefaultSpacedeskStartPlayingDelay = "0";
        public static readonly string DefaultOSBASEStartPlayingDelay = "30";

        public static readonly string HttpProtocol = "http";
        public static readonly string GatewaySSLPortConfigParameter = "GatewaySSLPort";
        public static readonly string DomainNameParameter = "DomainName";
        public static readonly string IsHttpsConnection = "IsHttpsConnection";
        public static readonly string IsHttpsServerConnection = "IsHttpsServerConnection";
        public static readonly string UseHttpsConnection = "UseHttpsConnection";

        /// <summary>
        /// Same expression as CPanelConstants.ProgramFilesPath, so both classes resolve the same
        /// folder.
        /// </summary>
        public static readonly string ProgramFilesPath = Environment.Is64BitOperatingSystem ? Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%") : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        /// <summary>
        /// A JSON file under CommonApplicationData, unlike the XML configs below under Program
        /// Files.
        /// </summary>
        public static readonly string ClientConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "maw-client", "configs.json");
        public static readonly string ClientXmlConfigPath = Path.Combine(ProgramFilesPath, "Monitors AnyWhere", "Desktop.Client", "AldeLix.exe.config");
        public static readonly string WebConfigPath = Path.Combine(ProgramFilesPath, "Monitors AnyWhere", "WEB.Server", "web.config");
        /// <summary>
        /// Sits in the server's bin folder, next to the assembly it configures.
        /// </summary>
        public static readonly string MawWebDataConfigPath = Path.Combine(ProgramFilesPath, "Monitors AnyWhere", "WEB.Server", "bin", "Maw.Web.Data.dll.config");
    }
}
