/*
 * Gives one place to reach the three repositories. Each one is created on first access, and the
 * same instance is returned afterward.
 */
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.DraroLio.Data_management.Repositories;

namespace AldeLix.DraroLio.Data_management
{
    public class UnitOfWork : IUnitOfWork
    {
        #region Private fileds

        private IApplicationsRepository _applicationRepository;

        private ISchedulesRepository _schedulesRepository;

        private IScreensRepository _screensRepository;

        #endregion

        #region Public properties

        /// <summary>
        /// The ?? assignment builds the repository only while the field is still null. Later reads
        /// return the stored instance, so every caller of this UnitOfWork shares one repository
        /// object.
        /// </summary>
        public ISchedulesRepository SchedulesRepository => _schedulesRepository
            ?? (_schedulesRepository = new SchedulesRepository());

        public IScreensRepository ScreensRepository => _screensRepository
            ?? (_screensRepository = new ScreensRepository());

        public IApplicationsRepository ApplicationsRepository => _applicationRepository ?? 
            (_applicationRepository =new ApplicationsRepository());

        #endregion
    }
}
