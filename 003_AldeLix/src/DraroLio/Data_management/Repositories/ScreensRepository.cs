/*
 * Keeps the screen entries of the data set: it adds one screen or all of them, looks up IDs, names
 * and settings, and edits single fields. Screens have two keys: ScreenID, a GUID string assigned
 * on single insert, and ScreenUniqueID, which the lookup methods map to and from ScreenID. Every
 * method reads the data set through ReadInstance and, when it changes something, writes the whole
 * set back. An unknown ScreenID makes the Update methods do nothing and write nothing. A
 * TimePeriod of 0 is stored as 60000 on both write paths.
 */
using Maw.Domain.Core.Constants.Desktop;
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.DraroLio.Info_classes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLix.DraroLio.Data_management.Repositories
{
    public class ScreensRepository : BaseRepository, IScreensRepository
    {
        #region Public methods

        public List<ScreenInfo> GetAllScreensFromDB()
        {
            return ReadInstance().ScreenInfoCollection;
        }

        public string InsertScreenToDb(ref ScreenInfo screenInfo)
        {
            // The new GUID is written into the caller's screenInfo, so the caller sees the same ID
            // that is returned.
            screenInfo.ScreenID = Guid.NewGuid().ToString();

            DataSet dataSet = ReadInstance();

            // Only the identity fields go in here. The background, time period and automatic mode
            // are filled in by the Update calls below.
            dataSet.ScreenInfoCollection.Add(
                new ScreenInfo() 
                { 
                    ScreenID = screenInfo.ScreenID, 
                    Name = screenInfo.Name, 
                    ScreenUniqueID = screenInfo.ScreenUniqueID
                });

            // The entry must be written before the Update calls, because each of them rereads the
            // data set and finds the screen by its new ScreenID. Each call then does its own read
            // and write.
            WriteInstance(dataSet);

            // Update additional informations.
            UpdateScreenBackgroundImagePath(screenInfo);
            UpdateScreenSchedulerTimePeriod(screenInfo);
            UpdateAutomaticMode(screenInfo.ScreenID, screenInfo.AutomaticMode);

            return screenInfo.ScreenID;
        }

        public void InsertAllScreensAtOnce(ref List<ScreenInfo> screenInfos)
        {
            var dataSet = ReadInstance();

            // Clear current screens in db.
            dataSet.ScreenInfoCollection = new List<ScreenInfo>();

            // Screen IDs are taken from the input as they are, with no new GUID, unlike in
            // InsertScreenToDb. The old collection has already been discarded, so any screen
            // missing from screenInfos is gone after the write.
            foreach (var screenInfo in screenInfos)
            {
                // A TimePeriod of 0 becomes 60000 here, the same default that
                // UpdateScreenSchedulerTimePeriod uses. For example, 0 is stored as 60000, while
                // 30000 stays 30000.
                var newScreenInfo = new ScreenInfo()
                {
                    ScreenID = screenInfo.ScreenID,
                    Name = screenInfo.Name,
                    ScreenUniqueID = screenInfo.ScreenUniqueID,
                    StartOptions = screenInfo.StartOptions,
                    AssignedPlaylist = screenInfo.AssignedPlaylist,
                    BackgroundImage = screenInfo.BackgroundImage,
                    DisplayBackgroundImage = screenInfo.DisplayBackgroundImage,
                    TimePeriod = screenInfo.TimePeriod == 0 ? 60000 : screenInfo.TimePeriod,
                    AutomaticMode = screenInfo.AutomaticMode,
                    DuplicatedScreenDeviceId = screenInfo.DuplicatedScreenDeviceId
                };

               dataSet.ScreenInfoCollection.Add(newScreenInfo);
            }

            WriteInstance(dataSet);
        }

        #endregion

        #region Additional methods
         
        public string GetIDByScreenUniqueID(string screenUniqueID)
        {
            // Returns null when no screen has this ScreenUniqueID, through the null-conditional
            // access.
            return ReadInstance().ScreenInfoCollection
                .FirstOrDefault(x => x.ScreenUniqueID == screenUniqueID)?.ScreenID;
        }

        public string GetScreenUniqueIDByID(string id)
        {
            return ReadInstance().ScreenInfoCollection
                .FirstOrDefault(x => x.ScreenID == id)?.ScreenUniqueID;
        }

        public string GetScreenNamebyID(string id)
        {
            return ReadInstance().ScreenInfoCollection
                .FirstOrDefault(x => x.ScreenID == id)?.Name;
        }

        public double GetTimePeriod(string screenID)
        {
            // Falls back to 1 when no screen has this ID, unlike the 60000 default used when
            // writing.
            return ReadInstance().ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == screenID)?.TimePeriod ?? 1;
        }

        public bool IsAutomaticMode(string screenID)
        {
            // An unknown screen counts as automatic mode, because the fallback is true.
            return ReadInstance().ScreenInfoCollection
                .FirstOrDefault(x => x.ScreenID == screenID)?.AutomaticMode ?? true;
        }

        #endregion

        #region Update methods
        
        public void UpdateScreenBackgroundImagePath(ScreenInfo info)
        {
            var dataSet = ReadInstance();

            var obj = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == info.ScreenID);
            if (obj != null)
            {
                var index = dataSet.ScreenInfoCollection.IndexOf(obj);

                // A null image also turns DisplayBackgroundImage off, so clearing the image hides
                // the background. When an image is given, the caller's display flag is copied as
                // it is.
                if (info.BackgroundImage == null)
                {
                    dataSet.ScreenInfoCollection[index].BackgroundImage = null;
                    dataSet.ScreenInfoCollection[index].DisplayBackgroundImage = false;
                }
                else
                {
                    dataSet.ScreenInfoCollection[index].BackgroundImage = info.BackgroundImage;
                    dataSet.ScreenInfoCollection[index].DisplayBackgroundImage = info.DisplayBackgroundImage;
                }

                WriteInstance(dataSet);
            }
        }

        public void UpdateScreenProfile(ScreenInfo info)
        {
            var dataSet = ReadInstance();

            var obj = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == info.ScreenID);
            if (obj != null)
            {
                var index = dataSet.ScreenInfoCollection.IndexOf(obj);
                // Only Name, StartOptions and AssignedPlaylist change here. The background, time
                // period and mode are kept.
                dataSet.ScreenInfoCollection[index].Name = info.Name;
                dataSet.ScreenInfoCollection[index].StartOptions = info.StartOptions;
                dataSet.ScreenInfoCollection[index].AssignedPlaylist = info.AssignedPlaylist;

                WriteInstance(dataSet);
            }
        }

        public void UpdateScreenSchedulerTimePeriod(ScreenInfo screenInfo)
        {
            // The default is worked out before the lookup, but it is stored only when the screen
            // exists.
            var timePeriod = (screenInfo.TimePeriod == 0) ? 60000 : screenInfo.TimePeriod;
            var dataSet = ReadInstance();

            var obj = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == screenInfo.ScreenID);
            if (obj != null)
            {
                var index = dataSet.ScreenInfoCollection.IndexOf(obj);
                dataSet.ScreenInfoCollection[index].TimePeriod = timePeriod;

                WriteInstance(dataSet);
            }
        }

        public void UpdateAutomaticMode(string screenID, bool isAutomaticMode)
        {
            var dataSet = ReadInstance();

            var obj = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == screenID);
            if (obj != null)
            {
                var index = dataSet.ScreenInfoCollection.IndexOf(obj);
                dataSet.ScreenInfoCollection[index].AutomaticMode = isAutomaticMode;

                WriteInstance(dataSet);
            }
        }

        public void ClearScreensData()
        {
            var dataSet = ReadInstance();
            // Empties the screen list in place and writes it back. The other collections of the
            // data set are not touched.
            dataSet.ScreenInfoCollection.Clear();
            WriteInstance(dataSet);
        }

        [Obsolete]
        public void UpdateScreenName(ScreenInfo info)
        {
            // Only the empty string is rejected. A null Name passes this check and is stored.
            if (info.Name == "")
            {
                throw new System.ArgumentException(ExceptionMessagesDesktopConstants.ScreenNameIsRequired);
            }

            var dataSet = ReadInstance();

            var obj = dataSet.ScreenInfoCollection.FirstOrDefault(x => x.ScreenID == info.ScreenID);
            if (obj != null)
            {
                var index = dataSet.ScreenInfoCollection.IndexOf(obj);
                dataSet.ScreenInfoCollection[index].Name = info.Name;

                WriteInstance(dataSet);
            }
        }

        #endregion
    }
}
