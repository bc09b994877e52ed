// Stand-in for BepInEx, the plug-in loader, not its real code: the paths, the plug-in base class,
// settings that hold their defaults and a logger that prints, as the mod calls them.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().Name); }
        public ConfigFile Config { get; } = new ConfigFile();
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new ConfigEntry<T> { Value = defaultValue };
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogDebug(object data) { Console.WriteLine("[log Debug] " + _name + ": " + data); }
        public void LogWarning(object data) { Console.WriteLine("[log Warning] " + _name + ": " + data); }
        public void LogError(object data) { Console.WriteLine("[log Error] " + _name + ": " + data); }
    }
}
