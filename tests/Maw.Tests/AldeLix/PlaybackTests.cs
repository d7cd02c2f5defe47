using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AldeLix.CommandPackageEntities;
using AldeLix.DraroLio.Data_management;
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
        private static readonly string SelraRen = TestSupport.PathOf("002_SelraRen", "bin", "Debug", "net48", "SelraRen.exe");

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

        [Fact]
        public void Start_option_plays_the_assigned_playlist_through_SelraRen_and_next_stop_and_clean_act_on_it()
        {
            AgentSandbox.Enter();
            ScreenManager.Init();
            var screens = ScreenManager.ScreenInfoList;
            screens[0].StartOptions = StartOptions.ContinueLast;
            screens[0].AssignedPlaylist = TwoPages();
            new UnitOfWork().ScreensRepository.InsertAllScreensAtOnce(ref screens);

            ScreenManager.Init();
            var screen = ScreenManager.ScreenInfoList[0];
            Assert.True(AgentSandbox.WaitFor(() => screen.ContentManager.CurrentApp?.PID != null));
            var pid = screen.ContentManager.CurrentApp.PID.Value;
            var commandLine = AgentSandbox.CommandLine(pid);
            Assert.Contains("SelraRen.exe https://example.org,https://example.net /file:" + screen.ScreenID, commandLine);

            Assert.InRange(screen.ContentManager.TimeLeft.TotalSeconds, 30, 60);
            screen.ContentManager.MoveNext();
            Assert.Equal(TimeSpan.Zero, screen.ContentManager.TimeLeft);

            new PlayerActionsCommandPackage { ScreenId = screen.ScreenID, PlayerHandlingType = PlayerHandlingType.Stop }.Action();
            Assert.True(AgentSandbox.WaitFor(() => !AgentSandbox.Running(pid)));
            Assert.False(screen.IsSchedulerRunning());

            new PlayerActionsCommandPackage { ScreenId = screen.ScreenID, PlayerHandlingType = PlayerHandlingType.Start, Playlist = TwoPages() }.Action();
            Assert.True(AgentSandbox.WaitFor(() => screen.ContentManager.CurrentApp?.PID != null));
            pid = screen.ContentManager.CurrentApp.PID.Value;
            Assert.True(AgentSandbox.Running(pid));
            ScreenManager.StopAllAppsOnScreen(screen.ScreenID);
            Assert.True(AgentSandbox.WaitFor(() => !AgentSandbox.Running(pid)));
        }

        [Fact]
        public void A_video_item_plays_through_the_configured_player_and_refresh_starts_it_anew()
        {
            var player = Path.Combine(TestSupport.NewTempFolder(), "player");
            File.WriteAllText(player, "#!/bin/sh\nsleep 30\n");
            TestSupport.Run("chmod", "+x " + player);
            AgentSandbox.Enter($"{{\"PotPlayerPath\":\"{player}\"}}");
            ScreenManager.Init();
            var screen = ScreenManager.ScreenInfoList[0];
            var video = new Playlist { Id = 8, PlaylistItems = new List<PlaylistItem> { new PlaylistItem { Id = 81, File = new MediaFile { FileName = "clip.mp4" }, TimeDuration = TimeSpan.FromMinutes(1) } } };
            int Started(int? old)
            {
                Assert.True(AgentSandbox.WaitFor(() => screen.ContentManager.CurrentApp?.PID is int pid && pid != old));
                return screen.ContentManager.CurrentApp.PID.Value;
            }

            new PlayerActionsCommandPackage { ScreenId = screen.ScreenID, PlayerHandlingType = PlayerHandlingType.Start, Playlist = video }.Action();
            var first = Started(null);
            Assert.EndsWith($"{player} {Path.Combine(DirectoryHelper.GetPlaylistDataFilesPath(), "clip.mp4")} ", AgentSandbox.CommandLine(first));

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
            var gateway = AgentSandbox.EnterWithGateway(requests);
            try
            {
                new PlayerActionsCommandPackage { ScreenId = "gone", PlayerHandlingType = PlayerHandlingType.Stop }.Action();
                new ScheduleActionsCommandPackage { ScreenId = "gone", ScheduleActionType = ScheduleActionType.ScheduleCreated, Schedule = new Schedule() }.Action();
                for (var i = 0; i < 2; i++)
                {
                    Assert.True(requests.TryTake(out var report, 20000));
                    Assert.StartsWith("POST /api/Machine/ReportMachineError", report);
                    Assert.Contains("screen gone was not found", report);
                }
            }
            finally
            {
                gateway.Close();
            }
        }
    }
}
