/*
 * Tests a screen's content playback inside the agent sandbox. Each test enters AgentSandbox and
 * runs ScreenManager.Init to build the screen list, then drives a screen's ContentManager
 * directly, through schedules, or through PlayerActionsCommandPackage as the gateway's commands
 * would. Playback runs on background threads, so results are checked by polling with
 * AgentSandbox.WaitFor and by reading the started process's command line. TwoPages and Program
 * build playlists that launch real programs, either the SelraRen build output or plain system
 * binaries, so starts and stops are observed on real processes. The last test sets ScreenManager's
 * private process list by reflection to check how scanned processes are matched to saved
 * applications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AldeLix.CommandPackageEntities;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Domain.Core.RealtimeInteraction.Enumerations;
using Xunit;

namespace Maw.Tests.AldeLix
{
    /// <summary>Playback on a screen as the agent's start and its player commands run it.</summary>
    public class PlaybackTests
    {
        /// <summary>
        /// Path of the SelraRen executable under the test build tree; both TwoPages items launch
        /// it, and the start test expects its name in the child's command line.
        /// </summary>
        private static readonly string SelraRen = TestSupport.PathOf("002_SelraRen", "bin", "Debug", "net48", "SelraRen.exe");

        /// <summary>
        /// A repeated two-item playlist of one-minute items. The first item's quoted URL list is
        /// one argument, which the start test finds unquoted in the command line, followed by
        /// "/file:" and the screen id.
        /// </summary>
        private static Playlist TwoPages() => new Playlist
        {
            Id = 7,
            IsRepeated = true,
            PlaylistItems = new List<PlaylistItem>
            {
                new PlaylistItem { Id = 71, FullPath = SelraRen, Parameters = "\"https://example.org,https://example.net\"", TimeDuration = TimeSpan.FromMinutes(1), PositionInPlaylist = 1 },
                new PlaylistItem { Id = 72, FullPath = SelraRen, Parameters = "\"https://example.com\"", TimeDuration = TimeSpan.FromMinutes(1), PositionInPlaylist = 2 },
            }
        };

        /// <summary>
        /// A one-item playlist whose item id equals the playlist id, so a test can find the
        /// launched program in AppToProcIDMapping or CurrentApp.ID by that same number. It sets no
        /// PositionInPlaylist and no repeat.
        /// </summary>
        private static Playlist Program(int id, string path, string parameters = null) => new Playlist
        {
            Id = id,
            PlaylistItems = new List<PlaylistItem> { new PlaylistItem { Id = id, FullPath = path, Parameters = parameters, TimeDuration = TimeSpan.FromMinutes(1) } }
        };

        [Fact]
        public void Programs_that_exit_at_once_or_cannot_be_ended_and_a_refused_manual_start_leave_the_screen_usable()
        {
            // Each test enters the sandbox first and then runs Init, so the screen list and its
            // content managers are built afresh for that test.
            AgentSandbox.Enter();
            ScreenManager.Init();
            var screen = ScreenManager.ScreenInfoList[0];
            var content = screen.ContentManager;

            // No process is left of the program, nor one of its name: the item still plays, and stop ends it without waiting.
            content.StartContent(Program(91, "/bin/true"));
            // Waiting on the mapping rather than on a PID makes sure the launch step has finished
            // before the running flag is checked.
            Assert.True(AgentSandbox.WaitFor(() => ScreenManager.AppToProcIDMapping.ContainsKey(91)));
            // The one-second pause lets /bin/true exit, so IsContentRunning is checked after its
            // process is gone.
            Thread.Sleep(1000);
            Assert.True(content.IsContentRunning);
            var watch = Stopwatch.StartNew();
            content.StopContent();
            // The 2.5 s bound means the stop must not wait on a process that has already exited.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2500);

            // Here ending the first item's program fails (no kernel32): the playlist stops and clears what it played.
            var two = Program(92, "/bin/sleep", "1");
            // Both items last one second and run a one-second sleep, so the switch to item 2 comes
            // at once and has to end item 1's program.
            two.PlaylistItems.Add(new PlaylistItem { Id = 93, FullPath = "/bin/sleep", Parameters = "1", TimeDuration = TimeSpan.FromSeconds(1), PositionInPlaylist = 2 });
            two.PlaylistItems[0].TimeDuration = TimeSpan.FromSeconds(1);
            content.StartContent(two);
            Assert.True(AgentSandbox.WaitFor(() => !content.IsContentRunning));
            // A 10 s wait, longer than the default, for the playlist and the current app both to
            // be cleared.
            Assert.True(AgentSandbox.WaitFor(() => content.Playlist == null && content.CurrentApp == null, 10000));

            // A PowerPoint launcher that left no process is started again by its watchdog.
            var launcher = AgentSandbox.RecordingProgram("MAWPowerPointlauncher");
            // The item's path joins the folder of the path returned by RecordingProgram with the
            // launcher's name, so the program started is the one the sandbox set up.
            var ppt = Program(96, Path.Combine(Path.GetDirectoryName(launcher), "MAWPowerPointlauncher"));
            ppt.PlaylistItems[0].IsAppWatchdogEnabled = true;
            content.StartContent(ppt);
            // File.Exists comes first because the file at the returned path appears only after the
            // first start; two or more lines in it count as two starts.
            Assert.True(AgentSandbox.WaitFor(() => File.Exists(launcher) && File.ReadAllLines(launcher).Length >= 2));
            // Stopping here ends the watchdog's restarts before the manual-mode part begins.
            content.StopContent();

            // In manual mode a program that is not running is refused, and the screen takes the next start.
            screen.AutomaticMode = false;
            // The same refused start is sent twice. The second call must also be taken without
            // error, which shows the first refusal left no playing state, and ContentMode stays
            // None.
            content.StartContent(Program(94, "/nonexistent/idle-app"));
            content.StartContent(Program(94, "/nonexistent/idle-app"));
            Assert.Equal(ScreenContentMode.None, content.ContentMode);
        }

        [Fact]
        public void An_interrupted_schedule_resumes_after_the_interrupting_one_unless_its_own_end_came_first_and_each_stops()
        {
            AgentSandbox.Enter();
            ScreenManager.Init();
            var screen = ScreenManager.ScreenInfoList[0];
            var content = screen.ContentManager;
            // All schedule times are second offsets from this single clock reading. Schedule 1
            // runs from -1 to 13, 2 from 3 to 6 (daily), 3 from 4 to 9, and 4 starts an hour
            // ahead.
            var now = DateTime.Now;
            // Every schedule plays its own one-item /bin/true playlist with the schedule's id, so
            // CurrentApp.ID shows whose program is on.
            Schedule At(int id, int from, int to, ScheduleRecurrence recurrence = ScheduleRecurrence.Once) =>
                new Schedule { Id = id, MonitorHandler = screen.ScreenID, Start = now.AddSeconds(from), End = now.AddSeconds(to), Recurrence = recurrence, Playlist = Program(id, "/bin/true") };

            // Schedule 1 started a second ago, so it plays at once.
            content.CreateSchedule(At(1, -1, 13));
            content.CreateSchedule(At(2, 3, 6, ScheduleRecurrence.Daily));
            content.CreateSchedule(At(3, 4, 9));
            // Schedule 4 is created only after 1 is current, to test a schedule made while another
            // plays.
            Assert.True(AgentSandbox.WaitFor(() => content.CurrentSchedule?.Id == 1));
            // A schedule made while the first plays keeps the first one's end.
            content.CreateSchedule(At(4, 3600, 3660));
            // 2 interrupts 1, 3 interrupts 2; 2's end comes while 3 plays, then 3 ends and 1 plays on until its end.
            Assert.True(AgentSandbox.WaitFor(() => content.CurrentSchedule?.Id == 3));
            // Trace: 3 takes over at 4 s, and 2's end at 6 s passes while 3 plays. When 3 ends at
            // 9 s, schedule 1 resumes with its own program (ID 1) and runs until 13 s.
            Assert.True(AgentSandbox.WaitFor(() => content.CurrentSchedule?.Id == 1 && content.CurrentApp?.ID == 1 && content.IsContentRunning));
            // After 13 s nothing is current, because schedule 4 lies an hour ahead.
            Assert.True(AgentSandbox.WaitFor(() => !content.IsContentRunning && content.CurrentSchedule == null));
        }

        [Fact]
        public void Start_option_plays_the_assigned_playlist_through_SelraRen_and_next_stop_and_clean_act_on_it()
        {
            AgentSandbox.Enter();
            ScreenManager.Init();
            var screens = ScreenManager.ScreenInfoList;
            // ContinueLast with an assigned playlist, once saved through UnitOfWork, makes the
            // next Init start that playlist without any command.
            screens[0].StartOptions = StartOptions.ContinueLast;
            screens[0].AssignedPlaylist = TwoPages();
            new UnitOfWork().ScreensRepository.InsertAllScreensAtOnce(ref screens);

            // The second Init builds the screens again from what was just saved, so playback
            // starts from the stored start option.
            ScreenManager.Init();
            var screen = ScreenManager.ScreenInfoList[0];
            Assert.True(AgentSandbox.WaitFor(() => screen.ContentManager.CurrentApp?.PID != null));
            var pid = screen.ContentManager.CurrentApp.PID.Value;
            var commandLine = AgentSandbox.CommandLine(pid);
            // The quoted URL list of the first item arrives as one unquoted argument, and "/file:"
            // plus the screen id is appended after it.
            Assert.Contains("SelraRen.exe https://example.org,https://example.net /file:" + screen.ScreenID, commandLine);

            // 30 to 60 seconds left means a one-minute item that started moments ago.
            Assert.InRange(screen.ContentManager.TimeLeft.TotalSeconds, 30, 60);
            screen.ContentManager.MoveNext();
            // Right after MoveNext the test expects TimeLeft to be zero rather than a fresh
            // minute.
            Assert.Equal(TimeSpan.Zero, screen.ContentManager.TimeLeft);

            // The Stop command must end the SelraRen process and also leave the screen's scheduler
            // stopped.
            new PlayerActionsCommandPackage { ScreenId = screen.ScreenID, PlayerHandlingType = PlayerHandlingType.Stop }.Action();
            Assert.True(AgentSandbox.WaitFor(() => !AgentSandbox.Running(pid)));
            Assert.False(screen.IsSchedulerRunning());

            // A Start command with a playlist must work after a stop; the PID is read again
            // because a new process is launched.
            new PlayerActionsCommandPackage { ScreenId = screen.ScreenID, PlayerHandlingType = PlayerHandlingType.Start, Playlist = TwoPages() }.Action();
            Assert.True(AgentSandbox.WaitFor(() => screen.ContentManager.CurrentApp?.PID != null));
            pid = screen.ContentManager.CurrentApp.PID.Value;
            Assert.True(AgentSandbox.Running(pid));
            // StopAllAppsOnScreen ends the screen's apps by screen id, without going through the
            // content manager.
            ScreenManager.StopAllAppsOnScreen(screen.ScreenID);
            Assert.True(AgentSandbox.WaitFor(() => !AgentSandbox.Running(pid)));
        }

        [Fact]
        public void A_video_item_plays_through_the_configured_player_and_refresh_starts_it_anew()
        {
            // A shell script that sleeps 30 s is set as PotPlayerPath through the JSON settings
            // passed to Enter, so the video item launches it and it stays up long enough to be
            // seen.
            var player = Path.Combine(TestSupport.NewTempFolder(), "player");
            File.WriteAllText(player, "#!/bin/sh\nsleep 30\n");
            TestSupport.Run("chmod", "+x " + player);
            AgentSandbox.Enter($"{{\"PotPlayerPath\":\"{player}\"}}");
            ScreenManager.Init();
            var screen = ScreenManager.ScreenInfoList[0];
            // The item has a File and no FullPath, so playback must choose the configured player.
            var video = new Playlist { Id = 8, PlaylistItems = new List<PlaylistItem> { new PlaylistItem { Id = 81, File = new MediaFile { FileName = "clip.mp4" }, TimeDuration = TimeSpan.FromMinutes(1) } } };
            // Started waits for a PID that differs from old. With null any PID counts, and after
            // Refresh only a new process does.
            int Started(int? old)
            {
                Assert.True(AgentSandbox.WaitFor(() => screen.ContentManager.CurrentApp?.PID is int pid && pid != old));
                return screen.ContentManager.CurrentApp.PID.Value;
            }

            new PlayerActionsCommandPackage { ScreenId = screen.ScreenID, PlayerHandlingType = PlayerHandlingType.Start, Playlist = video }.Action();
            var first = Started(null);
            // The command line is the player, then the file's path under the playlist data folder,
            // then a trailing space.
            Assert.EndsWith($"{player} {Path.Combine(DirectoryHelper.GetPlaylistDataFilesPath(), "clip.mp4")} ", AgentSandbox.CommandLine(first));

            // Refresh with the same playlist must start a new player process and end the first
            // one.
            new PlayerActionsCommandPackage { ScreenId = screen.ScreenID, PlayerHandlingType = PlayerHandlingType.Refresh, Playlist = video }.Action();
            var second = Started(first);
            Assert.True(AgentSandbox.WaitFor(() => !AgentSandbox.Running(first)));
            ScreenManager.StopAllAppsOnScreen(screen.ScreenID);
            Assert.True(AgentSandbox.WaitFor(() => !AgentSandbox.Running(second)));
        }

        [Fact]
        public void A_stop_or_a_schedule_for_a_screen_not_here_is_reported_to_the_gateway()
        {
            AgentSandbox.Enter();
            ScreenManager.Init();
            var requests = new System.Collections.Concurrent.BlockingCollection<string>();
            // EnterWithGateway queues each request the agent sends as a string that begins with
            // the method and path.
            var gateway = AgentSandbox.EnterWithGateway(requests);
            try
            {
                // "gone" names no screen here, so both this Stop and the following schedule
                // command must each produce one error report.
                new PlayerActionsCommandPackage { ScreenId = "gone", PlayerHandlingType = PlayerHandlingType.Stop }.Action();
                new ScheduleActionsCommandPackage { ScreenId = "gone", ScheduleActionType = ScheduleActionType.ScheduleCreated, Schedule = new Schedule() }.Action();
                // Exactly two reports are expected; the loop does not check their order.
                for (var i = 0; i < 2; i++)
                {
                    Assert.True(requests.TryTake(out var report, 20000));
                    Assert.StartsWith("POST /api/Machine/ReportMachineError", report);
                    Assert.Contains("screen gone was not found", report);
                }
            }
            finally
            {
                // The gateway is closed in finally so it is released even when an assertion fails.
                gateway.Close();
            }
        }

        [Fact]
        public void A_second_instance_of_a_bound_saved_application_leaves_the_bound_row_its_window()
        {
            // The scan's result on screen s1: the bound instance and a second one with the same path and title (gone by
            // the time its row would be made, as Mono's WMI, which gives a new row its path, is missing here).
            var bound = System.Diagnostics.Process.GetCurrentProcess().Id;
            // Waiting for exit means the second PID has no live process by the time the app list
            // is built.
            var second = System.Diagnostics.Process.Start("true");
            second.WaitForExit();
            // processesData is a private static list of ScreenManager, set by reflection. Both
            // rows share path /bin/app, title t and screen s1, and differ only in PID and in
            // window handle, 1 and 2.
            typeof(ScreenManager).GetField("processesData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new List<ProcessInfo>
            {
                new ProcessInfo(bound, "mono", "t", "/bin/app", "Left", "s1", 0, (IntPtr)1),
                new ProcessInfo(second.Id, "mono", "t", "/bin/app", "Left", "s1", 0, (IntPtr)2),
            });
            // apps holds the bound application, which carries the test's own PID, and one empty
            // entry.
            var apps = new List<ApplicationInfo> { new ApplicationInfo { ID = 1, FullPath = "/bin/app", Title = "t", PID = bound }, new ApplicationInfo() };
            ScreenManager.AddScreenAppRunning(ref apps, "s1");
            // The bound row must keep handle 1 of its own PID, not handle 2 of the second
            // instance.
            Assert.Equal((IntPtr?)1, apps[0].Hwnd);
        }
    }
}
