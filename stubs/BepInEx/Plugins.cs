// Stand-in for BepInEx's plug-in side: the attributes, BaseUnityPlugin (Config, Logger, Info), Paths, and the
// chainloader, whose Load is the host's call: it loads plug-ins in their BepInDependency order, each on the
// manager object, as BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// The stub keeps only the GUID and flags, whereas BepInEx also has a form taking a minimum
        /// dependency version, which its chainloader checks.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // The host's call: plug-ins load after those they depend on; a missing hard dependency skips the plug-in.
        public static void Load(string configPath, params Type[] plugins)
        {
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var byGuid = plugins.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var done = new HashSet<string>(PluginInfos.Keys);
            void LoadOne(string guid, Type type)
            {
                if (done.Contains(guid)) return;
                done.Add(guid);
                foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                {
                    if (byGuid.TryGetValue(dep.DependencyGUID, out var depType)) LoadOne(dep.DependencyGUID, depType);
                    else if (!PluginInfos.ContainsKey(dep.DependencyGUID) && dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                    {
                        Console.WriteLine($"[Error  :   BepInEx] {guid} needs {dep.DependencyGUID}; not loaded.");
                        return;
                    }
                }
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = type.Assembly.Location };
                PluginInfos[guid] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            foreach (var kv in byGuid) LoadOne(kv.Key, kv.Value);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel also has All, the union of the levels from Fatal to Debug.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource { string SourceName { get; } }
    public interface ILogListener { void LogEvent(object sender, LogEventArgs e); }

    public static class Logger
    {
        private sealed class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine(e);
        }

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleListener() };
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (var l in Logger.Listeners.ToList()) l.LogEvent(this, e);
        }

        /// <summary>
        /// The stub has only these three helpers, whereas BepInEx's ManualLogSource also offers
        /// LogFatal, LogMessage and LogDebug.
        /// </summary>
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
