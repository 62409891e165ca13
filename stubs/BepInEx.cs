// Stand-in for the BepInEx loader: not BepInEx. The plug-in base class with its settings file and
// log, the [BepInPlugin] attribute, settings bound to a .cfg file that is read back and saved on
// every change, a log to the console, and the loader's call that adds each plug-in of an assembly
// to a GameObject.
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>Where the plug-ins' .cfg files are kept; the loader sets it.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds each [BepInPlugin] class of the assembly to the manager object, which wakes it.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly, GameObject manager) =>
            assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t))
                .ToList();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string nivel, object data) =>
            Console.WriteLine("[" + nivel + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T valor;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            valor = defaultValue;
        }

        /// <summary>Setting it saves the file.</summary>
        public T Value
        {
            get => valor;
            // Every set saves the whole file, even when the value is unchanged, and raises no
            // event. In BepInEx an equal value returns early, and a change raises SettingChanged
            // and saves only while the file's SaveOnConfigSet is on.
            set
            {
                valor = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entradas = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by section and key.</summary>
        private readonly Dictionary<(string, string), string> lidas = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Ler();
            else if (saveOnInit) Save();
        }

        /// <summary>The entry of that section and key; made on the first call, with the file's value if it has one.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existente = entradas.Find(e => e.Section == section && e.Key == key);
            if (existente != null) return (ConfigEntry<T>)existente;
            var nova = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entradas.Add(nova);
            if (lidas.TryGetValue((section, key), out string valor)) nova.SetSerializedValue(valor);
            else Save();
            return nova;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var secao in entradas.GroupBy(e => e.Section))
            {
                w.WriteLine("[" + secao.Key + "]");
                foreach (ConfigEntryBase e in secao)
                {
                    w.WriteLine();
                    w.WriteLine("## " + e.Description);
                    w.WriteLine(e.Key + " = " + e.GetSerializedValue());
                }
                w.WriteLine();
            }
        }

        private void Ler()
        {
            string secao = "";
            foreach (string linha in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (linha.StartsWith("[") && linha.EndsWith("]")) secao = linha.Substring(1, linha.Length - 2);
                else if (!linha.StartsWith("#") && linha.Contains('='))
                {
                    int i = linha.IndexOf('=');
                    lidas[(secao, linha.Substring(0, i).Trim())] = linha.Substring(i + 1).Trim();
                }
            }
        }
    }

    /// <summary>Setting values to and from the text of the .cfg file; a Color is written as RRGGBBAA.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (value is Color c)
                return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(f => ((int)Math.Round(f * 255f)).ToString("X2")));
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(Color))
            {
                float[] f = Enumerable.Range(0, 4)
                    .Select(i => int.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f).ToArray();
                return new Color(f[0], f[1], f[2], f[3]);
            }
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
