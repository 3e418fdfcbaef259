// Stand-in for Unity's UnityEngine.PlayerPrefs, kept in a file under the data folder (engine not available here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string[]> values = new Dictionary<string, string[]>();
        /// <summary>
        /// Values persist to a JSON file in Application.dataFolder, unlike Unity, which keeps
        /// PlayerPrefs in platform storage such as the registry on Windows or a plist on macOS.
        /// </summary>
        static string FilePath => Path.Combine(Application.dataFolder, "PlayerPrefs.json");

        internal static void Load()
        {
            values = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string[]>()
                : new Dictionary<string, string[]>();
        }

        static string Get(string key, string type) { lock (values) return values.TryGetValue(key, out var v) && v[0] == type ? v[1] : null; }
        static void Set(string key, string type, string value) { lock (values) values[key] = new[] { type, value }; }

        public static void SetInt(string key, int value) => Set(key, "i", value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, "f", value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "s", value ?? "");
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { var s = Get(key, "i"); return s == null ? defaultValue : int.Parse(s, CultureInfo.InvariantCulture); }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { var s = Get(key, "f"); return s == null ? defaultValue : float.Parse(s, CultureInfo.InvariantCulture); }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, "s") ?? defaultValue;
        public static bool HasKey(string key) { lock (values) return values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (values) values.Remove(key); }
        public static void DeleteAll() { lock (values) values.Clear(); }
        public static void Save()
        {
            string json;
            lock (values) json = JsonConvert.SerializeObject(values, Formatting.Indented);
            Directory.CreateDirectory(Application.dataFolder);
            File.WriteAllText(FilePath, json);
        }
    }
}
