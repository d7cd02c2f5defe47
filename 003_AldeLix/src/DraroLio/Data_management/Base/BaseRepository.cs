using System.Collections.Generic;
using System.IO;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.Util;
using Maw.Domain.Core.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AldeLix.DraroLio.Data_management.Base
{
    /// <summary>Everything the local store holds; the three collections are never null once read.</summary>
    public class DataSet
    {
        public List<ApplicationInfo> ApplicationInfoCollection { get; set; } = new List<ApplicationInfo>();

        public List<Schedule> SchedulesCollection { get; set; } = new List<Schedule>();

        public List<ScreenInfo> ScreenInfoCollection { get; set; } = new List<ScreenInfo>();
    }

    /// <summary>
    /// The local store: one JSON document ("data.json" in the agent's data folder) read and
    /// written whole by each repository call.
    /// </summary>
    public abstract class BaseRepository
    {
        private static readonly object padlock = new object();

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ContractResolver = new StoredMembersResolver()
        };

        /// <summary>Only what can be read back is stored: members without a setter (values worked out from the live screens) stay out.</summary>
        private class StoredMembersResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (!property.Writable)
                {
                    property.ShouldSerialize = _ => false;
                }
                return property;
            }
        }

        /// <summary>The store's file; a test may point it elsewhere.</summary>
        public static string FilePath { get; set; } = Path.Combine(DirectoryHelper.GetAppDataPath(), "data.json");

        protected DataSet ReadInstance()
        {
            lock (padlock)
            {
                DataSet dataSet = null;
                if (File.Exists(FilePath))
                {
                    try
                    {
                        dataSet = JsonConvert.DeserializeObject<DataSet>(File.ReadAllText(FilePath), settings);
                    }
                    catch (JsonException)
                    {
                        dataSet = null;
                    }
                }
                dataSet = dataSet ?? new DataSet();
                dataSet.ApplicationInfoCollection = dataSet.ApplicationInfoCollection ?? new List<ApplicationInfo>();
                dataSet.SchedulesCollection = dataSet.SchedulesCollection ?? new List<Schedule>();
                dataSet.ScreenInfoCollection = dataSet.ScreenInfoCollection ?? new List<ScreenInfo>();
                return dataSet;
            }
        }

        protected void WriteInstance(DataSet dataSet)
        {
            lock (padlock)
            {
                DirectoryHelper.EnsurePath(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(dataSet, Formatting.Indented, settings));
            }
        }
    }
}
