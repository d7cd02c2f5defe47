/*
 * Declares a typed message to the user and a relaunch of AldeLix on the listed machines.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Common.Domain.Enums;

namespace Maw.Services.Interfaces
{
    public interface IApplicationService
    {
        Task NotifyUserWithMessageAsync(string message, ApplicationNotificationTypes type);
        void RelaunchAldeLix(List<string> physicalAddresses);
    }
}
