/*
 * Exposes the machine, monitor and file repositories through one object, so callers need only a
 * single dependency.
 */
using Maw.Infrastructure.Interfaces.Repositories;

namespace Maw.Infrastructure.Interfaces
{
    /// <summary>The server's repositories.</summary>
    public interface IUnitOfWork
    {
        IMachineRepository MachinesRepository { get; }

        IMonitorRepository MonitorsRepository { get; }

        IFileRepository FilesRepository { get; }
    }
}
