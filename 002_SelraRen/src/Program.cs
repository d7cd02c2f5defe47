/*
 * This entry point configures log4net from the application config. It reads the comma-separated
 * entry list from the first argument and an optional content file name from a second argument of
 * the form /file:name. It then runs the hidden Control form as the application's main form, and
 * with no arguments it logs and shows a warning instead.
 */
using log4net;
using log4net.Config;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
namespace SelraRen
{
    internal static class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            if (!args.Any())
            {
                var errorMessage = "Web site URL parameter is missing.";
                _logger.Error(errorMessage);
                MessageBox.Show("Web site URL parameter is missing.", "ZENLELIN Chrome Launcher Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string entries = args[0];
            string file = string.Empty;

            // For example, /file:screen1.txt yields screen1.txt. Any other second argument is
            // ignored and file stays empty, so BrowserForm starts no content file polling.
            if (args.Skip(1).Any() && args[1].StartsWith("/file:"))
            {
                file = args[1].Substring("/file:".Length);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Control(entries, file));
        }

    }
}
