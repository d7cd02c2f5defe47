using System.Collections.Generic;
using System.Threading.Tasks;

namespace Maw.Infrastructure.Interfaces.RealTimeInteraction
{
    /// <summary>
    /// Server-to-client calls over the Gateway's hub, outside a hub invocation. The groups are those the hub keeps:
    /// user ids, machine physical addresses, monitor keys, "Web" and "Desktop".
    /// </summary>
    public interface IRealTimeSender
    {
        /// <summary>Calls the client method on every connection in the groups.</summary>
        Task SendToGroupsAsync(IList<string> groups, string method, params object[] args);

        /// <summary>Calls the client method on one connection (a web caller's context id).</summary>
        Task SendToConnectionAsync(string connectionId, string method, params object[] args);
    }
}
