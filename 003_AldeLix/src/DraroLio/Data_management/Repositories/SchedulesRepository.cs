/*
 * Reads and writes Schedule entries in the shared data set, matching them by Id and linking them
 * to a screen through MonitorHandler. Each change reads the data set, edits SchedulesCollection
 * and writes the whole set back.
 */
using Maw.Domain.Core.Entities;
using AldeLix.DraroLio.Data_management.Base;
using System.Collections.Generic;
using System.Linq;

namespace AldeLix.DraroLio.Data_management.Repositories
{
    public class SchedulesRepository : BaseRepository, ISchedulesRepository
    {
        #region Carry methods

        public List<Schedule> GetAll()
        {
            var dataSet = ReadInstance();
            
            // Returns the collection held by this read of the data set. GetByScreen and GetOne
            // filter it in memory.
            return dataSet.SchedulesCollection;
        }

        public List<Schedule> GetByScreen(string ScreenId)
        {
            return GetAll().Where(x => x.MonitorHandler == ScreenId).ToList();
        }

        public Schedule GetOne(int id)
        {
            return GetAll().FirstOrDefault(x => x.Id == id);
        }

        #endregion

        #region Operations

        public void Update(Schedule target)
        {
            var dataSet = ReadInstance();

            // When no schedule has target.Id, FirstOrDefault yields null and IndexOf returns -1,
            // so the else branch appends. Update therefore either inserts or replaces the whole
            // entry.
            int index = dataSet.SchedulesCollection.IndexOf(dataSet.SchedulesCollection.FirstOrDefault(x => x.Id == target.Id));
            if(index >= 0)
            {
                dataSet.SchedulesCollection[index] = target;
            }
            else
            {
                dataSet.SchedulesCollection.Add(target);
            }

            WriteInstance(dataSet);
        }

        public void Remove(Schedule target)
        {
            var dataSet = ReadInstance();

            // Removes every schedule with the target's Id. An unknown Id changes nothing, but the
            // set is still written.
            dataSet.SchedulesCollection.RemoveAll(x => x.Id == target.Id);

            WriteInstance(dataSet);
        }

        public void ReWriteAll(List<Schedule> data)
        {
            var dataSet = ReadInstance();
            // The passed list becomes the whole schedule collection, dropping every stored
            // schedule that is not in it.
            dataSet.SchedulesCollection = data;

            WriteInstance(dataSet);
        }
        #endregion
    }
}
