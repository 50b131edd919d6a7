// Stand-in for BepInEx: the plug-in base class, its attributes, logging, paths and config files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        PluginInfo info; ConfigFile config; ManualLogSource logger;
        public PluginInfo Info => info ??= new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>(), Location = GetType().Assembly.Location, Instance = this };
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
        protected ManualLogSource Logger => logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
    }
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version); }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
    public static class Paths
    {
        /// <summary>
        /// Uses the process's working directory, whereas BepInEx takes the folder of the game
        /// executable, so the two paths differ whenever the game is started from another directory.
        /// </summary>
        public static string GameRootPath => Path.TrimEndingDirectorySeparator(Environment.CurrentDirectory);
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        // Loads every plug-in class (a BaseUnityPlugin with a BepInPlugin attribute) of the DLLs in the folder,
        // each on its own kept GameObject, so its Awake runs now and Unity drives it from then on.
        public static void Start(string folder)
        {
            // Only DLLs directly in the folder are read, and BepInDependency is never looked at:
            // plug-ins load in file and type order with no dependency sort and no skip for a
            // missing dependency. BepInEx searches its plug-in folder and its subfolders and
            // orders plug-ins by their dependencies.
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(file); } catch (Exception) { continue; }
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var holder = new GameObject(type.FullName);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                    PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
                }
            }
        }
    }
}
namespace BepInEx.Logging
{
    /// <summary>
    /// There is no Message level (8) in this stub, though All keeps the value 63 that covers all
    /// six BepInEx levels.
    /// </summary>
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Info = 16, Debug = 32, All = 63 }
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Writes straight to standard output. BepInEx instead hands log events to its listeners
        /// (console, disk log, Unity log), so output here reaches none of those. There are also no
        /// LogMessage, LogDebug or LogFatal helpers.
        /// </summary>
        public void Log(LogLevel level, object data) { lock (Logger.Sources) System.Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
        public static ManualLogSource CreateLogSource(string sourceName) { var s = new ManualLogSource(sourceName); lock (Sources) Sources.Add(s); return s; }
    }
}
namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Any section and key text is taken as given. BepInEx throws ArgumentException for names
        /// holding characters such as =, a newline, brackets or quotes, or with leading or trailing
        /// spaces.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair is accepted, where BepInEx throws ArgumentException when minValue is not lower
        /// than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
    }
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType) throw new ArgumentException($"{definition}: acceptable values are {Description.AcceptableValues.ValueType}, setting is {settingType}");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigText.Write(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = ConfigText.Read(value, SettingType);
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(this); if (ConfigFile.SaveOnConfigSet) ConfigFile.Save(); }
        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description.Length > 0) foreach (var line in Description.Description.Split('\n')) sb.Append("## ").AppendLine(line.TrimEnd('\r'));
            sb.Append("# Setting type: ").AppendLine(SettingType.Name);
            sb.Append("# Default value: ").AppendLine(ConfigText.Write(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
        }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(configFile, definition, typeof(T), defaultValue, description) { value = (T)ClampValue(defaultValue); }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;
        public int Count => entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        /// <summary>
        /// Any T can be bound, and types without a special case fall through to Convert.ChangeType
        /// in ConfigText. BepInEx's Bind throws ArgumentException for a type its TOML type
        /// converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.Remove(configDefinition, out var text)) Load(entry, text);
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public bool Remove(ConfigDefinition key) { bool r = entries.Remove(key); if (r && SaveOnConfigSet) Save(); return r; }
        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        void Load(ConfigEntryBase entry, string text)
        {
            bool save = SaveOnConfigSet; SaveOnConfigSet = false;
            try { entry.SetSerializedValue(text); }
            catch (Exception e) { BepInEx.Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value {entry.Definition} = \"{text}\" in {ConfigFilePath} could not be read: {e.Message}"); }
            finally { SaveOnConfigSet = save; }
        }
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var entry)) Load(entry, text); else orphans[def] = text;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }
        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine($"## Plugin GUID: {owner.GUID}").AppendLine();
            var all = entries.Select(e => (def: e.Key, entry: e.Value, text: e.Value.GetSerializedValue())).Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var x in section.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                {
                    x.entry?.WriteDescription(sb);
                    sb.Append(x.def.Key).Append(" = ").AppendLine(x.text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    // Turns setting values into the text of a .cfg line and back.
    public static class ConfigText
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static string Write(object value, Type type)
        {
            // Only backslash, newline and carriage return are escaped, whereas BepInEx also
            // escapes tab and other control characters.
            if (type == typeof(string)) return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            // A Color is written as four comma-separated floats, such as "1, 0, 0, 1". BepInEx
            // writes a hex RGBA string instead, so Color lines in a .cfg written by one cannot be
            // read by the other.
            if (type == typeof(Color)) { var c = (Color)value; return string.Join(", ", new[] { c.r, c.g, c.b, c.a }.Select(f => f.ToString(Inv))); }
            return Convert.ToString(value, Inv);
        }
        public static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
                    char n = text[++i]; sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                return sb.ToString();
            }
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Color)) { var f = text.Split(',').Select(s => float.Parse(s.Trim(), Inv)).ToArray(); return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f); }
            return Convert.ChangeType(text, type, Inv);
        }
    }
}
