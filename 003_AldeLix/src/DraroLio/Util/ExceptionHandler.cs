using System;
using System.Threading;
using log4net;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    /// Last handlers for exceptions that nothing else caught: they are logged. One on the UI thread
    /// leaves the agent running; one on another thread ends the process after it is logged.
    /// </summary>
    public static class ExceptionHandler
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ExceptionHandler));

        public static void HandleMainThreadException(object sender, ThreadExceptionEventArgs e)
        {
            log.Error("Unhandled exception on the main thread", e.Exception);
        }

        public static void HandleNotMainThreadException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Fatal("Unhandled exception on a worker thread" + (e.IsTerminating ? ", the agent stops" : ""), e.ExceptionObject as Exception);
        }
    }
}
