using Maw.Infrastructure.Interfaces;
using Maw.Infrastructure.Interfaces.Repositories;

namespace Maw.Infrastructure
{
    /// <summary>The repositories, as the container builds them (the files repository where one is registered).</summary>
    public class UnitOfWork : IUnitOfWork
    {
        public UnitOfWork(IMachineRepository machinesRepository, IMonitorRepository monitorsRepository, IFileRepository filesRepository = null)
        {
            MachinesRepository = machinesRepository;
            MonitorsRepository = monitorsRepository;
            FilesRepository = filesRepository;
        }

        public IMachineRepository MachinesRepository { get; }

        public IMonitorRepository MonitorsRepository { get; }

        public IFileRepository FilesRepository { get; }
    }
}
