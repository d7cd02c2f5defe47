/*
 * Saves and loads presets as JSON files in a folder under the machine-wide application data
 * directory. The full list goes in one file and the last applied preset in another.
 * SetPresetFilePath must run first, because every other method reads the paths it sets. Only the
 * last-preset operations take the lock; reading and writing the full list do not.
 */
using log4net;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace AldeLix.Walls.Helpers
{
    using AldeLix.Walls.Constants;
    using Maw.Common.Domain.Models.WallsModels;
    using Newtonsoft.Json;

    public static class PresetReaderWriter
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string _lastPresetFilePath;
        private static string _storedPresetsFilePath;
        private static string _profilesDirectoryPath;
        private static object _readWriteLock = new object();

        /// <summary>
        /// Builds CommonApplicationData\PublisherName\profilesFolderName and both file paths inside
        /// it. Calling it again points all later reads and writes at the new folder.
        /// </summary>
        public static void SetPresetFilePath(string profilesFolderName)
        {
            _profilesDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ValueConstants.PublisherName, profilesFolderName);
            _storedPresetsFilePath = Path.Combine(_profilesDirectoryPath, ValueConstants.StoredPresetsFileName);
            lock (_readWriteLock)
            {
                _lastPresetFilePath = Path.Combine(_profilesDirectoryPath, ValueConstants.LastPresetFileName);
            }
        }

        public static void WritePresets(IEnumerable<Preset> presets)
        {
            // Creates the folder on the first write. CreateDirectory also creates any missing
            // parent folders.
            if (!Directory.Exists(_profilesDirectoryPath))
            {
                Directory.CreateDirectory(_profilesDirectoryPath);
            }

            // Serialization runs outside the try, so its errors reach the caller unwrapped and
            // unlogged. Only write failures are logged and rethrown as WritePresetsError, with the
            // original kept as the inner exception.
            var presetsValue = JsonConvert.SerializeObject(presets);
            try
            {
                File.WriteAllText(_storedPresetsFilePath, presetsValue);
            }
            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.WritePresetsError, e);
                throw new Exception(ErrorMessageConstants.WritePresetsError, e);
            }
        }

        /// <summary>
        /// Returns an empty list when the file is missing, so callers do not need to handle that
        /// case.
        /// </summary>
        public static IEnumerable<Preset> ReadPresets()
        {
            List<Preset> presets = new List<Preset>();
            if (File.Exists(_storedPresetsFilePath))
            {
                presets = JsonConvert.DeserializeObject<List<Preset>>(File.ReadAllText(_storedPresetsFilePath));
            }

            return presets;
        }

        /// <summary>
        /// Returns null when no last preset has been written or when it has been deleted.
        /// </summary>
        public static Preset ReadLastPreset()
        {
            lock (_readWriteLock)
            {
                Preset lastPreset = null;
                if (LastPresetFileExists())
                {
                    lastPreset = JsonConvert.DeserializeObject<Preset>(File.ReadAllText(_lastPresetFilePath));
                }

                return lastPreset;
            }
        }

        /// <summary>
        /// Takes no lock itself. The methods in this class that call it already hold the lock.
        /// </summary>
        public static bool LastPresetFileExists()
        {
            return File.Exists(_lastPresetFilePath);
        }

        public static void WriteLastPreset(Preset preset)
        {
            lock (_readWriteLock)
            {
                if (!Directory.Exists(_profilesDirectoryPath))
                {
                    Directory.CreateDirectory(_profilesDirectoryPath);
                }

                var presetValue = JsonConvert.SerializeObject(preset);
                try
                {
                    File.WriteAllText(_lastPresetFilePath, presetValue);
                }
                catch (Exception e)
                {
                    _logger.Error(ErrorMessageConstants.WriteLastPresetError, e);
                    throw new Exception(ErrorMessageConstants.WriteLastPresetError, e);
                }
            }
        }

        public static void DeleteLastPreset()
        {
            lock (_readWriteLock)
            {
                if (!LastPresetFileExists())
                {
                    return;
                }

                File.Delete(_lastPresetFilePath);
            }
        }
    }
}
