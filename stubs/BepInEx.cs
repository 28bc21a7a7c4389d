// Stand-in for the BepInEx mod loader: the plugin base class, its attributes and its config file.
namespace BepInEx {
    using System;
    using BepInEx.Configuration;

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        public ConfigFile Config { get; } = new ConfigFile();
    }

    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    public sealed class BepInDependency : Attribute {
        public BepInDependency(string DependencyGUID) { }
    }
}

namespace BepInEx.Configuration {
    using System.Collections.Generic;

    public sealed class ConfigFile {
        private readonly Dictionary<string, object> entries = new();

        /// <summary>A key bound again gives the entry that it already has, so the host can set its Value.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            if (!entries.TryGetValue(section + "." + key, out object entry)) {
                entries[section + "." + key] = entry = new ConfigEntry<T> { Value = defaultValue };
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T> {
        public T Value { get; set; }
    }
}
