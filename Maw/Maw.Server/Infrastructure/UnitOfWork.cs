using Maw.Infrastructure.Interfaces;
using Maw.Infrastructure.Interfaces.Repositories;

namespace Maw.Infrastructure
{
    /// <summary>The server's repositories, as the container hands them in; one not registered stays null.</summary>
    public class UnitOfWork : IUnitOfWork
    {
        public UnitOfWork(IFileRepository filesRepository, IMachineRepository machinesRepository = null, IMonitorRepository monitorsRepository = null)
        {
            FilesRepository = filesRepository;
            MachinesRepository = machinesRepository;
            MonitorsRepository = monitorsRepository;
        }

        public IMachineRepository MachinesRepository { get; }

        public IMonitorRepository MonitorsRepository { get; }

        public IFileRepository FilesRepository { get; }
    }
}
