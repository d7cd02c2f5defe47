using System.IO;
using Newtonsoft.Json;

namespace Maw.Domain.Core
{
    /// <summary>
    /// Keeps one instance of T as JSON in the file ConfigFilename (relative to the working directory).
    /// </summary>
    public abstract class JSONActions<T>
    {
        protected abstract string ConfigFilename { get; }

        /// <summary>The stored instance, or the default of T when nothing is stored.</summary>
        public T ReadInstance()
        {
            if (!FileExist())
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(ConfigFilename));
        }

        /// <summary>Replaces the stored instance.</summary>
        public void WriteInstance(T instance)
        {
            File.WriteAllText(ConfigFilename, JsonConvert.SerializeObject(instance, Formatting.Indented));
        }

        public void DeleteFile()
        {
            if (FileExist())
            {
                File.Delete(ConfigFilename);
            }
        }

        public bool FileExist()
        {
            return File.Exists(ConfigFilename);
        }
    }
}
