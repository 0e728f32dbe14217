// Stand-in for Unity's PlayerPrefs (UnityEngine): int/float/string keys kept in <persistentDataPath>/PlayerPrefs.json.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        /// <summary>
        /// Loads the JSON file on first access. Changes stay in memory until Save is called,
        /// whereas Unity also writes them to disk during application quit.
        /// </summary>
        static Dictionary<string, object> P => prefs ??= Load();
        internal static Dictionary<string, object> Load()
        {
            prefs = new Dictionary<string, object>();
            if (System.IO.File.Exists(File))
                foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(System.IO.File.ReadAllText(File)))
                    prefs[kv.Key] = kv.Value is long l ? (int)l : kv.Value is double d ? (float)d : kv.Value?.ToString();
            return prefs;
        }
        public static void SetInt(string key, int value) => P[key] = value;
        public static void SetString(string key, string value) => P[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => P.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue = "") => P.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => P.ContainsKey(key);
        public static void DeleteKey(string key) => P.Remove(key);
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(P, Formatting.Indented));
        }
    }
}
