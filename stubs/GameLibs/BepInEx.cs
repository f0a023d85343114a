// Stand-in for BepInEx (plug-in loader, logging, config files), written from FarmHand's calls alone.
#nullable disable
using System;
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>Folder of the .cfg files; the host sets it to GAME/BepInEx/config before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>(false)
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Records every plug-in class in the assemblies, then adds each to one manager object (running its Awake).</summary>
        public static void Start(params Assembly[] assemblies)
        {
            var log = new ManualLogSource("BepInEx");
            var found = new List<(Type Type, PluginInfo Info)>();
            // Plug-ins are kept in the order their types are found. There is no sorting by
            // BepInDependency and no process or incompatibility check, all of which the BepInEx
            // chainloader applies before it loads anything.
            foreach (var type in assemblies.SelectMany(LoadableTypes))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>(false);
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || meta == null) continue;
                // A second class with the same GUID replaces the first in PluginInfos but is still
                // added and run. BepInEx keeps only one plug-in per GUID.
                found.Add((type, PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta }));
            }

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var (type, info) in found)
            {
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(type); }
                catch (Exception e)
                {
                    var cause = e is TargetInvocationException { InnerException: not null } t ? t.InnerException : e;
                    log.LogError($"Could not load {info.Metadata.Name} {info.Metadata.Version}: {cause}");
                }
            }
        }

        static Type[] LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Lines go straight to standard output. BepInEx hands log events to its registered
        /// listeners, such as its console and disk logs.
        /// </summary>
        void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet, in file order; Save writes them back.
        readonly List<(string Section, string Key, string Value)> _unbound = new List<(string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            (_path, _owner) = (configPath ?? throw new ArgumentNullException(nameof(configPath)), ownerMetadata);
            if (File.Exists(_path)) Read();
            else if (saveOnInit) Save();
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var old = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            int i = _unbound.FindIndex(u => u.Section == section && u.Key == key);
            if (i >= 0)
            {
                if (ConfigText.TryRead(_unbound[i].Value, typeof(T), out var value)) entry.Load((T)value);
                _unbound.RemoveAt(i);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}").AppendLine($"## Plugin GUID: {_owner.GUID}");
            foreach (var section in _entries.Select(e => e.Section).Concat(_unbound.Select(u => u.Section)).Distinct())
            {
                text.AppendLine().AppendLine($"[{section}]");
                foreach (var entry in _entries.Where(e => e.Section == section))
                {
                    text.AppendLine();
                    if (entry.Description.Description.Length > 0)
                        text.AppendLine("## " + entry.Description.Description.Replace("\r", "").Replace("\n", "\n## "));
                    text.AppendLine($"# Setting type: {entry.SettingType.Name}").AppendLine($"# Default value: {ConfigText.Write(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Key} = {entry.GetSerializedValue()}");
                }
                foreach (var u in _unbound.Where(u => u.Section == section)) text.AppendLine().AppendLine($"{u.Key} = {u.Value}");
            }
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, text.ToString());
        }

        void Read()
        {
            string section = "";
            foreach (var line in File.ReadAllLines(_path).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                _unbound.RemoveAll(u => u.Section == section && u.Key == key);
                _unbound.Add((section, key, line.Substring(eq + 1).Trim()));
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair is accepted here, even a minimum above the maximum. BepInEx throws an
        /// ArgumentException unless the minimum is lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            (MinValue, MaxValue) = (minValue, maxValue);
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigText.Write(MinValue)} to {ConfigText.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            (ConfigFile, Section, Key, SettingType, DefaultValue) = (configFile, section, key, settingType, defaultValue);
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigText.Write(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, typeof(T), defaultValue, description) => _value = Clamp(defaultValue);

        /// <summary>Clamped to the description's AcceptableValues; a change saves the file when ConfigFile.SaveOnConfigSet.</summary>
        public T Value
        {
            get => _value;
            // A change raises nothing, because this stub has no SettingChanged event. BepInEx
            // raises one on both the entry and its ConfigFile.
            set
            {
                var v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        // The value read from the file at Bind time; Bind saves once afterwards.
        internal void Load(T value) => _value = Clamp(value);
        T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        readonly KeyCode[] _modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _modifiers = modifiers?.ToArray() ?? Array.Empty<KeyCode>(); }

        /// <summary>No key (KeyCode 0): never down, written as "Not set".</summary>
        public static readonly KeyboardShortcut Empty = default;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>
        /// Only the listed modifiers are tested here, so other held modifier keys don't stop the
        /// shortcut. BepInEx also requires that no other modifier keys are down.
        /// </summary>
        public bool IsDown() => !Equals(Empty) && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => Equals(Empty) ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));

        /// <summary>Reads "LeftControl + G"; text naming no known keys gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var keys = text.Split('+').Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
            }
            catch (Exception e) when (e is ArgumentException || e is OverflowException || e is NullReferenceException) { return Empty; }
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate(MainKey.GetHashCode(), (h, k) => h * 31 + k.GetHashCode());
    }

    // Value <-> text for the .cfg file, in the invariant culture.
    static class ConfigText
    {
        public static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (text == null) return false;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else if (type.IsEnum) value = Enum.Parse(type, text.Trim(), true);
                else value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { return false; }
        }
    }
}
