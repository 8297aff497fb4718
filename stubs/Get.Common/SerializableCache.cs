// Stand-in for the Get.Common cache library: a dictionary kept in a JSON file, read when the cache
// is created and written whole on each change, so that a new cache on the same path sees the state.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Get.Common.Cache
{
    public class SerializableCache<TKey, TValue>
    {
        private static readonly object FileLock = new object();
        private readonly string _path;
        private readonly Dictionary<TKey, TValue> _entries;

        public SerializableCache(string path)
        {
            _path = path;
            lock (FileLock)
            {
                _entries = File.Exists(path)
                    ? JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(path)) ?? new Dictionary<TKey, TValue>()
                    : new Dictionary<TKey, TValue>();
            }
        }

        public bool TryGetById(TKey key, out TValue value)
        {
            lock (_entries)
            {
                return _entries.TryGetValue(key, out value);
            }
        }

        public bool Contains(TKey key)
        {
            lock (_entries)
            {
                return _entries.ContainsKey(key);
            }
        }

        public void AddOrUpdate(TKey key, TValue value)
        {
            lock (_entries)
            {
                _entries[key] = value;
                lock (FileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                    File.WriteAllText(_path, JsonConvert.SerializeObject(_entries, Formatting.Indented));
                }
            }
        }
    }
}
