// Stands in for Xamarin.Essentials' device members off a phone: the settings are environment
// variables read on every use, Preferences live in preferences.json in the data folder, and
// SecureStorage (the phone's keystore) in secure-storage.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    internal static class Settings
    {
        internal static string Get(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        // ZALVEBEX_DATA, else the ZALVEBEX folder in the user's local data folder; made when missing.
        internal static string DataFolder()
        {
            var dir = Get("ZALVEBEX_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALVEBEX");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static class Preferences
    {
        public static string Get(string key, string defaultValue) => Store.Get("preferences.json", key, defaultValue);

        public static void Set(string key, string value) => Store.Set("preferences.json", key, value);
    }

    public static class SecureStorage
    {
        // A key never set gives null.
        public static Task<string> GetAsync(string key) => Task.FromResult(Store.Get("secure-storage.json", key, null));

        public static Task SetAsync(string key, string value)
        {
            Store.Set("secure-storage.json", key, value);
            return Task.CompletedTask;
        }
    }

    // A file of keys and values in the data folder.
    internal static class Store
    {
        static readonly object Gate = new object();
        static readonly DataContractJsonSerializer Json = new DataContractJsonSerializer(typeof(Dictionary<string, string>),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        internal static string Get(string name, string key, string defaultValue)
        {
            lock (Gate) return Load(name, out _).TryGetValue(key, out var value) ? value : defaultValue;
        }

        // A null value removes the key.
        internal static void Set(string name, string key, string value)
        {
            lock (Gate)
            {
                var all = Load(name, out var file);
                if (value == null) all.Remove(key); else all[key] = value;
                using (var stream = File.Create(file)) Json.WriteObject(stream, all);
            }
        }

        static Dictionary<string, string> Load(string name, out string file)
        {
            file = Path.Combine(Settings.DataFolder(), name);
            if (!File.Exists(file)) return new Dictionary<string, string>();
            using (var stream = File.OpenRead(file)) return (Dictionary<string, string>)Json.ReadObject(stream);
        }
    }

    public enum NetworkAccess { None, Internet }

    public static class Connectivity
    {
        // ZALVEBEX_OFFLINE=1 takes the phone off the network.
        public static NetworkAccess NetworkAccess => Settings.Get("ZALVEBEX_OFFLINE") == "1" ? NetworkAccess.None : NetworkAccess.Internet;
    }

    public enum AppTheme { Unspecified, Light, Dark }

    public static class AppInfo
    {
        // ZALVEBEX_THEME: Light or Dark; anything else is Unspecified.
        public static AppTheme RequestedTheme
        {
            get
            {
                var theme = Settings.Get("ZALVEBEX_THEME");
                return string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? AppTheme.Light
                    : string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase) ? AppTheme.Dark : AppTheme.Unspecified;
            }
        }
    }

    public static class VersionTracking
    {
        // Nothing reads the version history here, so there is nothing to record.
        public static void Track() { }
    }

    public static class Launcher
    {
        public static System.Threading.Tasks.Task<bool> TryOpenAsync(string uri)
        {
            Console.WriteLine("[Link] " + uri);
            return System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
