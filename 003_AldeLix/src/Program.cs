using log4net;
using log4net.Config;
using AldeLix.Constants;
using AldeLix.Forms;
using AldeLix.Services.Auth;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones;
using AldeLix.DraroLio.Util;
using AldeLix.Walls.Managers;
using System;
using System.Linq;
using System.Windows.Forms;

namespace AldeLix
{
    static class Program
    {
        private static System.Threading.Mutex mutex;
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static object lockObject = new object();

        static Program()
        {
            XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            _logger.Info("Program:Main");

            Application.ThreadException += ExceptionHandler.HandleMainThreadException;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += ExceptionHandler.HandleNotMainThreadException;

            bool createdNew;
            // Requests initial ownership, so createdNew is false whenever another running copy
            // already holds this named mutex.
            mutex = new System.Threading.Mutex(true, Maw.Domain.Core.Constants.Desktop.DesktopConstants.ClientMutexName, out createdNew);

            XmlConfigurator.Configure();

            ClientService.OnClient();

            _logger.Info("Renmemex server restarting :)");
            try
            {
                Walls.Helpers.WindowsServiceHelper.RestartService("RenmeMex Service");
                _logger.Info("Renmemex server restarted");
            }
            catch (Exception ex)
            {
                _logger.Info("Renmemex server couldn't restarted: " + ex.Message);
            }

            // The restart argument alone is checked here, while the value sent to the server is
            // read from args[1], so a second argument must follow.
            bool withAdmin = args.Contains(GeneralConstants.RestartArgument);
            if (withAdmin)
            {
                // Not awaited: startup goes on at once and only the completion is logged, whether
                // the task succeeded or failed.
                WallsServerInteractionManager
                    .SendIsClientRestartedAsync(args[1], true)
                    .ContinueWith(task =>
                    {
                        _logger.Info("Agent restarted with admin rights");
                    });
            }

            // A copy started with the restart argument runs even when the mutex already exists,
            // letting the elevated instance replace the old one.
            if (!createdNew && !withAdmin)
            {
                MessageBox.Show(Maw.Domain.Core.Constants.Desktop.DesktopConstants.DesktopClientName + " is already working");
                return;
            }

            _logger.Info(Maw.Domain.Core.Constants.Desktop.DesktopConstants.DesktopClientName + " starting");

            var tokenManager = new TokenManager();
            if (tokenManager.Token == null)
            {
                _logger.Info("Show login form");
                var dialogResult = LoginBox.Show();
                // Null means the login box returned no result at all, so startup stops here before
                // setup runs.
                if (dialogResult == null) return;
                if (dialogResult != DialogResult.OK)
                {
                    _logger.Info("Login form closing without being logined");
                    // A fresh TokenManager re-reads the token, since the login form may have
                    // stored one even without returning OK.
                    if (new TokenManager().Token == null)
                    {
                        Application.Exit();
                        return;
                    }
                }
            }


            SetupService.Instance.Init(withAdmin);

            // No main form is passed, so the message loop runs until Application.Exit is called.
            Application.Run();
        }
    }
}
