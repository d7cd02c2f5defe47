/*
 * Declares starting application name recognition on a machine and sending a user the recognized
 * name or whether the OS base is running.
 */
using System.Threading.Tasks;

namespace Maw.Services.Interfaces.Walls
{
    public interface IWallDriversService
    {
        Task StartWallsApplicationNameRecognitionAsync(string physicalAddress);
        Task NotifyUserWithApplicationNameAsync(string applicationName, string userId);
        Task NotifyUserOSBaseStateAsync(string userId, bool isRunning);
    }
}
