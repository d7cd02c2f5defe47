/*
 * Keeps one shared instance that saves the machine's synchronization package as "synch.json"
 * through the base class's read and write calls, and reads back its schedules and monitor
 * profiles. SynchWithServer asks the server for a package, writes it to that file, downloads any
 * missing video files, then replaces the locally stored schedules so playback can run without a
 * connection. SynchFiles runs its downloads under a static lock. DeleteAllPlaylistData empties the
 * playlist data folder.
 */
using log4net;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.ViewModels.MachineViewModels;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Util;
using Maw.Domain.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace AldeLix.Services.Singletones
{
    public class SynchService : JSONActions<MachineSynchPackage>
    {

        /// <summary>
        /// Private, so the static field below is the only instance.
        /// </summary>
        private SynchService()
        {

        }
        protected override string ConfigFilename { get { return "synch.json"; } }
        private static readonly log4net.ILog _logger =
    log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly SynchService instance = new SynchService();
        private static readonly object padlock = new object();

        public static SynchService Instance
        {
            get
            {
                lock (padlock)
                {
                    return instance;
                }
            }
        }

        public List<Schedule> SynchronizedSchedules
        {
            get
            {
                // Returns null when the file does not exist yet or the read yields null, so
                // callers must check for null.
                if (File.Exists(ConfigFilename))
                {
                    var res = instance.ReadInstance();
                    return res?.ActiveSchedules;
                }
                return null;
            }
        }

        //getting monitor profiles from local json config file
        public List<Monitor> SynchronizedScreens
        {
            get
            {
                if (FileExist())
                {
                    var res = instance.ReadInstance();
                    return res?.MonitorProfiles;
                }
                return null;
            }
        }

        public static void SynchWithServer()
        {
            MachineSynchPackage newConfig = ServerInteractionProvider.SynchMachineWithServer();

            // A null package leaves the saved file, the media files and the stored schedules as
            // they were.
            if (newConfig == null) return;

            instance.WriteInstance(newConfig);

            //Synch Files
            SynchFiles(newConfig.ActiveSchedules.SelectMany(p => p.Playlist.PlaylistItems.Where(i => i.PlaylistItemType == (int)PlaylistItemType.Video)).ToList());

            //Save synched schedules locally to be able to run it without connection
            UnitOfWork unitOfWork = new UnitOfWork();
            // This runs only after SynchFiles returns, so the schedules are replaced even if some
            // downloads failed and were only logged.
            unitOfWork.SchedulesRepository.ReWriteAll(newConfig.ActiveSchedules);

        }

        // Request files from server if local version is not available
        public static void SynchFiles(List<PlaylistItem> items)
        {
            // Concurrent callers wait here one at a time, so two calls cannot build and fetch the
            // same download list at once.
            lock (_synchRoot)
            {
                var plDataPath = DirectoryHelper.GetPlaylistDataFilesPath();
                DirectoryHelper.EnsurePath(plDataPath);

                List<PlaylistItem> filesToDownload = new List<PlaylistItem>();


                // Items with no attached file are skipped, as are items that are not videos.
                foreach (var file in items.Where(x => x.PlaylistItemType == (int)PlaylistItemType.Video && x.File != null))
                {
                    // Check if file exists locally
                    var localFileExists = File.Exists(Path.Combine(plDataPath, file.File.FileName));

                    // Files are deduplicated by FileId. For example, three items sharing FileId 7,
                    // with nothing on disk, give one download.
                    if (filesToDownload.All(x => x.FileId != file.FileId) && !localFileExists)
                    {
                        filesToDownload.Add(file);
                    }
                }

                try
                {
                    // Downloads run concurrently. Exceptions from fetches are gathered into an
                    // AggregateException, which is caught below and logged, so the method still
                    // returns normally.
                    Parallel.ForEach(filesToDownload, (PlaylistItem item) =>
                    {
                        ServerInteractionProvider.FetchFileFromServer(item);
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error("Error while fetching files from server", ex);
                }
            }
        }

        public static void DeleteAllPlaylistData()
        {
            var plDataPath = DirectoryHelper.GetPlaylistDataFilesPath();

            try
            {
                // Only files directly in the folder are listed, not those in subfolders. A missing
                // folder throws, and that exception is logged.
                string[] files = Directory.GetFiles(plDataPath);
                foreach (string file in files)
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while getting playlist data", ex);
            }
        }

        /// <summary>
        /// Static fields are initialized before any static method runs, so this object is ready for
        /// SynchFiles even though it is declared after it.
        /// </summary>
        private static readonly object _synchRoot = new object();
    }
}
