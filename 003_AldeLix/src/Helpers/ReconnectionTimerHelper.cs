using System;
using System.Timers;
using AldeLix.Services.Singletones;
using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.Helpers
{
    /// <summary>
    /// Counts down to the next attempt to reach the gateway while it is unreachable
    /// (ReconnectInterval seconds of the settings), then runs the agent's start again.
    /// </summary>
    public static class ReconnectionTimerHelper
    {
        private static readonly object padlock = new object();
        private static Timer timer;
        private static DateTime nextAttempt;

        /// <summary>Time left until the next attempt; zero when no countdown runs.</summary>
        public static TimeSpan TimeLeft
        {
            get
            {
                lock (padlock)
                {
                    if (timer == null) return TimeSpan.Zero;
                    var left = nextAttempt - DateTime.Now;
                    return left > TimeSpan.Zero ? left : TimeSpan.Zero;
                }
            }
        }

        public static bool IsRunning
        {
            get { lock (padlock) return timer != null; }
        }

        /// <summary>Starts the countdown; a running one goes on.</summary>
        public static void StartTimer()
        {
            lock (padlock)
            {
                if (timer != null) return;
                var seconds = Math.Max(1, SettingsService.Instance.Config.ReconnectInterval);
                nextAttempt = DateTime.Now.AddSeconds(seconds);
                timer = new Timer(seconds * 1000) { AutoReset = false };
                timer.Elapsed += (s, e) => StopTimerAndReloadClient();
                timer.Start();
            }
        }

        public static void StopTimer()
        {
            lock (padlock)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        /// <summary>Ends the countdown and tries to reach the gateway now.</summary>
        public static void StopTimerAndReloadClient()
        {
            StopTimer();
            SetupService.Instance.Reconnect();
        }
    }
}
