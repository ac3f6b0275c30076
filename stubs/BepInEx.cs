// Stand-in for BepInEx, the game's plug-in loader: plugin attributes, a Chainloader that loads
// plugins in dependency order, config files and log sources that print to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// No minimum version can be given here, so loading never checks a dependency's version;
        /// BepInEx also has a constructor that takes a minimum version and skips a plugin whose
        /// dependency is older.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads the plugins of every assembly in the folder.</summary>
        public static void Start(string pluginFolder)
        {
            var types = new List<Type>();
            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                try { types.AddRange(Assembly.Load(AssemblyName.GetAssemblyName(file)).GetTypes()); }
                catch (Exception e) when (e is BadImageFormatException || e is ReflectionTypeLoadException || e is FileNotFoundException) { }
            }
            LoadPlugins(types.Where(t => t.IsDefined(typeof(BepInPlugin))));
        }

        /// <summary>
        /// Loads the given plugin classes, each after the plugins it depends on; one whose hard
        /// dependency is not among them is skipped.
        /// </summary>
        public static void LoadPlugins(IEnumerable<Type> pluginTypes)
        {
            var pending = pluginTypes.ToList();
            var loaded = new HashSet<string>();
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (Type type in pending.ToArray())
                {
                    string[] needs = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).ToArray();
                    if (needs.Any(n => !loaded.Contains(n) && pending.Any(p => p.GetCustomAttribute<BepInPlugin>().GUID == n))) continue;
                    pending.Remove(type);
                    progress = true;
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    string[] missing = type.GetCustomAttributes<BepInDependency>()
                        .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !loaded.Contains(d.DependencyGUID))
                        .Select(d => d.DependencyGUID).ToArray();
                    if (missing.Length > 0)
                    {
                        log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                        continue;
                    }
                    if (PluginInfos.ContainsKey(metadata.GUID)) { loaded.Add(metadata.GUID); continue; }
                    log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    var instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = instance };
                    loaded.Add(metadata.GUID);
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        public T DefaultValue { get; }
        public T Value { get => value; set { this.value = value; file.Changed(); } }

        internal ConfigEntry(ConfigFile file, T defaultValue, T value)
        {
            this.file = file;
            DefaultValue = defaultValue;
            this.value = value;
        }

        internal override string Text => Format(value);
        internal override string DefaultText => Format(DefaultValue);
        private static string Format(T v) => v is bool b ? (b ? "true" : "false") : System.Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sections of "key = value" lines, each entry under its description; a value already in the
    /// file wins over the default.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// saveOnInit is ignored here, so nothing is written until an entry is bound or Save is
        /// called; in BepInEx a true value saves the file as soon as it is opened.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    fileValues[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, and Save then writes
        /// that key twice; BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = fileValues.TryGetValue((section, key), out string text)
                ? (T)System.Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            var entry = new ConfigEntry<T>(this, defaultValue, value) { Section = section, Key = key, Description = description };
            entries.Add(entry);
            Changed();
            return entry;
        }

        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath))
                foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (ConfigEntryBase entry in section)
                    {
                        writer.WriteLine();
                        foreach (string line in entry.Description.Split('\n')) writer.WriteLine("## " + line);
                        writer.WriteLine("# Default value: " + entry.DefaultText);
                        writer.WriteLine($"{entry.Key} = {entry.Text}");
                    }
                    writer.WriteLine();
                }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// Output goes only to the console here; BepInEx passes each message to its registered log
        /// listeners, such as its disk log and console.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
