// Stand-in for the game engine's API (not the engine): device, application and player preferences.
using System;
using System.Collections.Concurrent;

namespace UnityEngine
{
    public enum SystemLanguage
    {
        English,
        German
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        /// <summary>
        /// Set to act as a device in another language.
        /// </summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

        /// <summary>
        /// Set to NotReachable to act as an offline device.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    public static class SystemInfo
    {
        public static string operatingSystem
        {
            get { return Environment.OSVersion.ToString(); }
        }

        public static string deviceModel
        {
            get { return Environment.MachineName; }
        }
    }

    /// <summary>
    /// Key-value preferences kept in memory for the life of the process.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>();

        public static string GetString(string key)
        {
            return Values.TryGetValue(key, out object value) && value is string s ? s : "";
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }

        public static int GetInt(string key)
        {
            return Values.TryGetValue(key, out object value) && value is int i ? i : 0;
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value;
        }

        public static float GetFloat(string key)
        {
            return Values.TryGetValue(key, out object value) && value is float f ? f : 0f;
        }

        public static void SetFloat(string key, float value)
        {
            Values[key] = value;
        }

        public static void Save()
        {
        }

        public static void DeleteAll()
        {
            Values.Clear();
        }
    }
}
