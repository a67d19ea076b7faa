// Stand-in for UnityEngine.PlayerPrefs: kept in persistentDataPath/playerprefs.json (written on every change).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// None of the setters below throw this exception, and a failed file write comes out as the
    /// exception from File.WriteAllText. Unity's setters can throw it when the stored preferences
    /// would exceed the space allowed.
    /// </summary>
    public class PlayerPrefsException : System.Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        static Store _store;
        static readonly object _lock = new object();

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        /// <summary>Drops the cache; the next access reads the file again.</summary>
        internal static void Reload() { lock (_lock) _store = null; }

        static Store S
        {
            get
            {
                if (_store != null) return _store;
                _store = new Store();
                try
                {
                    if (File.Exists(FilePath))
                        _store = JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) ?? new Store();
                }
                catch (JsonException) { _store = new Store(); }
                return _store;
            }
        }

        static void Remove(string key) { S.ints.Remove(key); S.floats.Remove(key); S.strings.Remove(key); }

        static void Write()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(S, new JsonSerializerOptions { WriteIndented = true }));
        }

        public static void SetInt(string key, int value) { lock (_lock) { Remove(key); S.ints[key] = value; Write(); } }
        public static void SetFloat(string key, float value) { lock (_lock) { Remove(key); S.floats[key] = value; Write(); } }
        public static void SetString(string key, string value) { lock (_lock) { Remove(key); S.strings[key] = value ?? ""; Write(); } }

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (_lock) return S.ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { lock (_lock) return S.floats.TryGetValue(key, out var v) ? v : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { lock (_lock) return S.strings.TryGetValue(key, out var v) ? v : defaultValue; }

        public static bool HasKey(string key) { lock (_lock) return S.ints.ContainsKey(key) || S.floats.ContainsKey(key) || S.strings.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (_lock) { Remove(key); Write(); } }
        public static void DeleteAll() { lock (_lock) { _store = new Store(); Write(); } }
        public static void Save() { lock (_lock) Write(); }
    }
}
