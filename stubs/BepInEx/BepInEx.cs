// Stand-in for BepInEx 6 (IL2CPP): the plug-in attributes, BasePlugin, a ConfigFile that really
// reads and writes its .cfg file, and a console log. Plus HarmonyX's UnpatchSelf, which
// Lib.Harmony lacks.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess(string ProcessName) : Attribute
    {
        public string ProcessName { get; } = ProcessName;
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-in configs; the host points it at its own folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;

        /// <summary>Registers the type and adds it on a hidden object that survives scene loads.</summary>
        public T AddComponent<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp(typeof(T));
            // Each call makes a new BepInEx_Manager object in this stub, whereas BepInEx puts
            // every plug-in component on one shared manager object.
            var host = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host);
            return host.AddComponent(typeof(T)) as T;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        /// <summary>Every line written, for a host that shows them.</summary>
        public static event Action<string> LineWritten;
        void Write(string level, string message)
        {
            var line = $"[{level,-7}:{SourceName}] {message}";
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
        public void LogInfo(Core.Logging.Interpolation.BepInExInfoLogInterpolatedStringHandler message) => Write("Info", message.ToString());
        public void LogInfo(string message) => Write("Info", message);
        public void LogWarning(string message) => Write("Warning", message);
        public void LogError(string message) => Write("Error", message);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    [InterpolatedStringHandler]
    public ref struct BepInExInfoLogInterpolatedStringHandler
    {
        readonly StringBuilder text;
        public BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount) => text = new StringBuilder(literalLength);
        public void AppendLiteral(string value) => text.Append(value);
        public void AppendFormatted<T>(T value) => text.Append(value);
        public void AppendFormatted<T>(T value, string format) => text.Append(value is IFormattable f ? f.ToString(format, null) : value?.ToString());
        public override string ToString() => text.ToString();
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) => Value = defaultValue;
        public T Value
        {
            get => value;
            // Setting Value here only clamps and stores it. BepInEx also raises SettingChanged
            // and, with its default SaveOnConfigSet, rewrites the file.
            set => this.value = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
        }
        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
        internal override void Read(string text)
        {
            try { Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        internal abstract string Text { get; }
        internal abstract void Read(string text);
    }

    /// <summary>An INI-style file: [Section] headers, "Key = Value" lines, "#" comments.</summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> stored = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            // saveOnInit is ignored. With no file, nothing is written until the first Bind,
            // whereas BepInEx writes the file at once.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (line.Length > 0 && line[0] != '#' && line.IndexOf('=') is > 0 and var split)
                    stored[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (stored.TryGetValue((section, key), out var text)) entry.Read(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var entry in group)
                    text.Append("## ").AppendLine(entry.Description.Description).Append(entry.Key).Append(" = ").AppendLine(entry.Text).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text.ToString());
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch this instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
