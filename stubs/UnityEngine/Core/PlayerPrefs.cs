// Stand-in for UnityEngine: PlayerPrefs kept in memory, saved to a file in the player's data folder (on Save and at quit) and loaded when the player starts.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        static string FilePath => Path.Combine(Application.dataPath, "PlayerPrefs.json");

        sealed class Saved
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (values)
            {
                return values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
            }
        }

        static void Set(string key, object value)
        {
            lock (values)
            {
                values[key] = value;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);

        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);

        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);

        public static void SetInt(string key, int value) => Set(key, value);

        public static void SetFloat(string key, float value) => Set(key, value);

        public static void SetString(string key, string value) => Set(key, value);

        public static bool HasKey(string key)
        {
            lock (values)
            {
                return values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (values)
            {
                values.Remove(key);
            }
        }

        public static void DeleteAll()
        {
            lock (values)
            {
                values.Clear();
            }
        }

        public static void Save()
        {
            var saved = new Saved();
            lock (values)
            {
                foreach (KeyValuePair<string, object> kv in values)
                {
                    if (kv.Value is int i) saved.ints[kv.Key] = i;
                    else if (kv.Value is float f) saved.floats[kv.Key] = f;
                    else saved.strings[kv.Key] = (string)kv.Value;
                }
                File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(saved));
                File.Move(FilePath + ".tmp", FilePath, true);
            }
        }

        // The player's start: what the last run saved, and nothing else.
        internal static void Load()
        {
            Saved saved = File.Exists(FilePath) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath)) : new Saved();
            lock (values)
            {
                values.Clear();
                foreach (KeyValuePair<string, int> kv in saved.ints) values[kv.Key] = kv.Value;
                foreach (KeyValuePair<string, float> kv in saved.floats) values[kv.Key] = kv.Value;
                foreach (KeyValuePair<string, string> kv in saved.strings) values[kv.Key] = kv.Value;
            }
        }
    }
}
