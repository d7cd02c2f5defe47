using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Entities;
using Maw.Web.Data;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Maw.Tests.Gateway
{
    /// <summary>The desktop agent's link: the hub, the machines and monitors it stores, the realtime calls, the snapshot cache.</summary>
    public class GatewayHubTests : IClassFixture<GatewayFixture>
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly GatewayFixture _gateway;

        public GatewayHubTests(GatewayFixture gateway)
        {
            _gateway = gateway;
        }

        /// <summary>Connects to GatewayHub as the agent does: the token in the access_token query value.</summary>
        private async Task<(HubConnection Connection, IHubProxy Proxy)> ConnectAsync(string token)
        {
            var connection = new HubConnection($"http://127.0.0.1:{_gateway.Port}/", new Dictionary<string, string> { ["access_token"] = token });
            var proxy = connection.CreateHubProxy("GatewayHub");
            await connection.Start();
            return (connection, proxy);
        }

        private static Machine NewMachine(string address) => new Machine
        {
            PhysicalAddress = address, Version = "1.0.0.0", Title = "Lobby",
            Monitors = new List<Monitor>
            {
                new Monitor { MachinePhysicalAddress = address, MonitorHandler = "65537", MonitorTitle = "Left", IsPrimary = true },
                new Monitor { MachinePhysicalAddress = address, MonitorHandler = "65539", MonitorTitle = "Right" },
            },
        };

        [Fact]
        public async Task DesktopRegistersItsMachineAndAnswersTheWebTrigger()
        {
            string desktopToken = (string)(await _gateway.TokenAsync("desktopToken", "admin@acme.test", GatewayFixture.Password)).Body["access_token"];
            string webToken = await _gateway.AccessTokenAsync("admin@acme.test");
            var (web, webHub) = await ConnectAsync(webToken);
            var (desktop, desktopHub) = await ConnectAsync(desktopToken);
            using (web)
            using (desktop)
            {
                var screenCacheChanged = new TaskCompletionSource<bool>();
                webHub.On("ScreenCacheChanged", () => screenCacheChanged.TrySetResult(true));
                var fetchLocalData = new TaskCompletionSource<string>();
                desktopHub.On<string>("FetchLocalData", id => fetchLocalData.TrySetResult(id));
                await webHub.Invoke("RegisterToWebUserGroup");

                await desktopHub.Invoke("RegisterToDesktopMachineGroup", NewMachine("a1b2c3d4e5f6"));
                Assert.True(await Task.WhenAny(screenCacheChanged.Task, Task.Delay(Wait)) == screenCacheChanged.Task, "ScreenCacheChanged not received");

                using (var db = new ApplicationDbContext(_gateway.ConnectionString))
                {
                    Assert.Equal(_gateway.AdminId, db.Database.Connection.QuerySingle<string>("SELECT \"UserId\" FROM \"Machines\" WHERE \"PhysicalAddress\" = 'a1b2c3d4e5f6'"));
                    Assert.Equal(new[] { "65537", "65539" }, db.Database.Connection.Query<string>(
                        "SELECT \"MonitorHandler\" FROM \"Monitors\" WHERE \"MachinePhysicalAddress\" = 'a1b2c3d4e5f6' ORDER BY 1"));
                }

                await webHub.Invoke("TriggerFetchingLocalData", "a1b2c3d4e5f6");
                Assert.True(await Task.WhenAny(fetchLocalData.Task, Task.Delay(Wait)) == fetchLocalData.Task, "FetchLocalData not received");
                Assert.Equal(web.ConnectionId, fetchLocalData.Task.Result);
            }
        }
    }
}
