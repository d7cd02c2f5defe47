/*
 * Stores, looks up, deletes and edits application entries in the data set that BaseRepository
 * reads and writes. Each method reads the whole data set with ReadInstance, changes its
 * ApplicationInfoCollection, and writes it back with WriteInstance. Every write is therefore a
 * full read-modify-write, and nothing is held between calls. Entries are matched by ID for edits
 * and deletes and by ScreenID for lookups. The Update methods report their outcome as a string
 * instead of throwing.
 */
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.DraroLio.Info_classes;
using System.Collections.Generic;
using System.Linq;

namespace AldeLix.DraroLio.Data_management.Repositories
{
    public class ApplicationsRepository : BaseRepository, IApplicationsRepository
    {
        #region Private fields

        /// <summary>
        /// Every Update method returns this after a run with no exception, whether or not an entry
        /// with the given ID was found.
        /// </summary>
        private readonly string _databaseIsUpdatedMessage = "Database is updated";

        #endregion

        #region Carry Method

        /// <summary>
        /// Stores a field-by-field copy of app, so the stored entry is a separate object from the
        /// caller's. No ID check is made, so inserting the same ID twice leaves two entries.
        /// </summary>
        public void InsertApplicationToDb(ref ApplicationInfo app)
        {
            DataSet dataSet = ReadInstance();

            dataSet.ApplicationInfoCollection.Add(
                new ApplicationInfo()
                {
                    FullPath = app.FullPath,
                    ID = app.ID,
                    Parameters = app.Parameters,
                    ScreenID = app.ScreenID,
                    HideIconInTaskbar = app.HideIconInTaskbar,
                    TimeDuration = app.TimeDuration,
                    WindowStateMaximized = app.WindowStateMaximized
                });

            WriteInstance(dataSet);
        }

        public void DeleteApplicationFromDbByApplicationID(int id)
        {
            DataSet dataSet = ReadInstance();

            // Removes every entry with this ID, so duplicates go together. An unknown ID removes
            // nothing, but the data set is still written back.
            dataSet.ApplicationInfoCollection.RemoveAll(x => x.ID == id);

            WriteInstance(dataSet);
        }

        public void GetApplicationsByScreenID(
            ref List<ApplicationInfo> list, 
            string screenID)
        {
            // Replaces the caller's list reference with a new list. When no entry has this
            // ScreenID, the result is an empty list, not null.
            list = ReadInstance().ApplicationInfoCollection
                .Where(x => x.ScreenID == screenID)
                .ToList();
        }

        #endregion

        #region Update methods

        public string UpdateApplicationHideIconInTaskbar(int id, bool hideIcon)
        {
            try
            {
                var dataSet = ReadInstance();

                // When no entry has this ID, nothing is written and the success message is still
                // returned.
                var obj = dataSet.ApplicationInfoCollection.FirstOrDefault(x => x.ID == id);
                if (obj != null)
                {
                    var index = dataSet.ApplicationInfoCollection.IndexOf(obj);

                    dataSet.ApplicationInfoCollection[index].HideIconInTaskbar = hideIcon;

                    WriteInstance(dataSet);
                }

                return _databaseIsUpdatedMessage;
            }
            catch (System.Exception ex)
            {
                // Any exception from reading, lookup or writing comes back as its message text, so
                // failure is told apart from success only by the returned string.
                return ex.Message;
            }
        }

        public string UpdateApplicationOverridePlaylistSettingsAndTimeDuration(int id, bool overridePlaylistSettings, System.TimeSpan timeDuration)
        {
            try
            {
                var dataSet = ReadInstance();

                var obj = dataSet.ApplicationInfoCollection.FirstOrDefault(x => x.ID == id);
                if (obj != null)
                {
                    var index = dataSet.ApplicationInfoCollection.IndexOf(obj);

                    dataSet.ApplicationInfoCollection[index].TimeDuration = timeDuration;

                    WriteInstance(dataSet);
                }

                return _databaseIsUpdatedMessage;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        public string UpdateApplicationFullPath(int id, string newPath)
        {
            try
            {
                var dataSet = ReadInstance();

                var obj = dataSet.ApplicationInfoCollection.FirstOrDefault(x => x.ID == id);
                if (obj != null)
                {
                    var index = dataSet.ApplicationInfoCollection.IndexOf(obj);

                    dataSet.ApplicationInfoCollection[index].FullPath = newPath;

                    WriteInstance(dataSet);
                }

                return _databaseIsUpdatedMessage;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        public string UpdateApplicationParameters(int id, string newParameters)
        {
            try
            {
                var dataSet = ReadInstance();

                var obj = dataSet.ApplicationInfoCollection.FirstOrDefault(x => x.ID == id);
                if (obj != null)
                {
                    var index = dataSet.ApplicationInfoCollection.IndexOf(obj);

                    // Uses the same lookup-then-write steps as the other Update methods.
                    // newParameters is stored as given, including null or empty.
                    dataSet.ApplicationInfoCollection[index].Parameters = newParameters;

                    WriteInstance(dataSet);
                }

                return _databaseIsUpdatedMessage;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion
    }
}
