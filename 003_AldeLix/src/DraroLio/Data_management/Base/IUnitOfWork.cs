using System.Collections.Generic;
using AldeLix.DraroLio.Info_classes;
using Maw.Domain.Core.Entities;

namespace AldeLix.DraroLio.Data_management.Base
{
    /// <summary>The repositories of the agent's local store.</summary>
    public interface IUnitOfWork
    {
        ISchedulesRepository SchedulesRepository { get; }

        IScreensRepository ScreensRepository { get; }

        IApplicationsRepository ApplicationsRepository { get; }
    }

    public interface IApplicationsRepository
    {
        void InsertApplicationToDb(ref ApplicationInfo app);
        void DeleteApplicationFromDbByApplicationID(int id);
        void GetApplicationsByScreenID(ref List<ApplicationInfo> list, string screenID);
        string UpdateApplicationHideIconInTaskbar(int id, bool hideIcon);
        string UpdateApplicationOverridePlaylistSettingsAndTimeDuration(int id, bool overridePlaylistSettings, System.TimeSpan timeDuration);
        string UpdateApplicationFullPath(int id, string newPath);
        string UpdateApplicationParameters(int id, string newParameters);
    }

    public interface ISchedulesRepository
    {
        List<Schedule> GetAll();
        List<Schedule> GetByScreen(string ScreenId);
        Schedule GetOne(int id);
        void Update(Schedule target);
        void Remove(Schedule target);
        void ReWriteAll(List<Schedule> data);
    }

    public interface IScreensRepository
    {
        List<ScreenInfo> GetAllScreensFromDB();
        string InsertScreenToDb(ref ScreenInfo screenInfo);
        void InsertAllScreensAtOnce(ref List<ScreenInfo> screenInfos);
        string GetIDByScreenUniqueID(string screenUniqueID);
        string GetScreenUniqueIDByID(string id);
        string GetScreenNamebyID(string id);
        double GetTimePeriod(string screenID);
        bool IsAutomaticMode(string screenID);
        void UpdateScreenBackgroundImagePath(ScreenInfo info);
        void UpdateScreenProfile(ScreenInfo info);
        void UpdateScreenSchedulerTimePeriod(ScreenInfo screenInfo);
        void UpdateAutomaticMode(string screenID, bool isAutomaticMode);
        void ClearScreensData();
        void UpdateScreenName(ScreenInfo info);
    }
}
