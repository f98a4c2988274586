// Stand-in for SimHub, the host program that loads the plugin (see README). It is not SimHub:
// it holds only the members the plugin calls, plus the few a host needs to drive them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;

namespace SimHub.Logging
{
    /// <summary>SimHub's log, written as console lines.</summary>
    public static class Current
    {
        public static void Info(string message) { Console.WriteLine("INFO  " + message); }
        public static void Warn(string message) { Console.WriteLine("WARN  " + message); }
        public static void Error(string message) { Console.WriteLine("ERROR " + message); }
        public static void Error(string message, Exception exception) { Console.WriteLine("ERROR " + message + ": " + exception); }
    }
}

namespace WoteverLocalization
{
    /// <summary>Localised texts; the stand-in has no translations and returns the default.</summary>
    public static class SLoc
    {
        public static string GetValue(string key, string defaultValue) { return defaultValue; }
    }
}

namespace GameReaderCommon
{
    /// <summary>The game data SimHub hands each tick; the plugin reads properties instead.</summary>
    public class GameData
    {
    }
}

namespace SimHub.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute { public PluginNameAttribute(string name) { Name = name; } public string Name { get; private set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute { public PluginAuthorAttribute(string author) { Author = author; } public string Author { get; private set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute { public PluginDescriptionAttribute(string description) { Description = description; } public string Description { get; private set; } }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameReaderCommon.GameData data);
    }

    public interface IWPFSettingsV2
    {
        string LeftMenuTitle { get; }
        ImageSource PictureIcon { get; }
        Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    /// <summary>
    /// SimHub's property table, actions and inputs. The host side sets property values and
    /// watches input presses and releases.
    /// </summary>
    public class PluginManager
    {
        /// <summary>The host exists before any plugin type is loaded; see WpfPlaceholders.</summary>
        static PluginManager()
        {
            AppDomain.CurrentDomain.AssemblyResolve += WpfPlaceholders.Resolve;
        }

        private readonly object _sync = new object();
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly List<string> _names = new List<string>();
        private readonly Dictionary<string, Action<PluginManager, string>> _actions = new Dictionary<string, Action<PluginManager, string>>();
        private readonly HashSet<string> _inputs = new HashSet<string>();

        /// <summary>Host side: raised with the input name and true on a press, false on a release.</summary>
        public event Action<string, bool> InputTriggered;

        /// <summary>Host side: sets a property, adding it to the list on first use.</summary>
        public void SetPropertyValue(string name, object value)
        {
            lock (_sync)
            {
                if (!_properties.ContainsKey(name)) _names.Add(name);
                _properties[name] = value;
            }
        }

        public List<String> GetAllPropertiesNames()
        {
            lock (_sync) return new List<string>(_names);
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            lock (_sync) return _properties.TryGetValue(propertyName, out value) ? value : null;
        }

        public void AddAction(string actionName, Type pluginType, Action<PluginManager, string> action)
        {
            lock (_sync) _actions[pluginType.Name + "." + actionName] = action;
        }

        /// <summary>Host side: runs an action as a bound button would, by its full name (plugin type name, dot, action name).</summary>
        public void TriggerAction(string fullName)
        {
            Action<PluginManager, string> action;
            lock (_sync) action = _actions[fullName];
            action(this, fullName);
        }

        public void AddInput(string inputName, Type pluginType)
        {
            lock (_sync) _inputs.Add(inputName);
        }

        public void TriggerInputPress(string inputName, Type pluginType) { Trigger(inputName, true); }

        public void TriggerInputRelease(string inputName, Type pluginType) { Trigger(inputName, false); }

        private void Trigger(string inputName, bool pressed)
        {
            // SimHub only knows the inputs a plugin declared.
            lock (_sync)
            {
                if (!_inputs.Contains(inputName)) return;
            }
            Action<string, bool> handler = InputTriggered;
            if (handler != null) handler(inputName, pressed);
        }
    }

    /// <summary>
    /// SimHub runs on WPF; Mono has none. While a host exists, a WPF assembly that cannot be found
    /// is answered with an empty placeholder holding the types the plugin's signatures name, so the
    /// plugin type can be named and loaded. No WPF code runs.
    /// </summary>
    internal static class WpfPlaceholders
    {
        private static readonly Dictionary<string, string[]> Types = new Dictionary<string, string[]>
        {
            { "PresentationCore", new[] { "System.Windows.Media.ImageSource" } },
            { "PresentationFramework", new[] { "System.Windows.Controls.Control" } },
        };
        private static readonly Dictionary<string, Assembly> Made = new Dictionary<string, Assembly>();

        internal static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            string[] types;
            if (!Types.TryGetValue(name, out types)) return null;
            lock (Made)
            {
                Assembly made;
                if (Made.TryGetValue(name, out made)) return made;
                AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Run);
                ModuleBuilder module = assembly.DefineDynamicModule(name);
                foreach (string type in types) module.DefineType(type, TypeAttributes.Public | TypeAttributes.Abstract).CreateType();
                Made[name] = assembly;
                return assembly;
            }
        }
    }

    /// <summary>Plugin settings stored as JSON files under PluginsData/Common.</summary>
    public static class PluginSettingsExtensions
    {
        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsName, Func<T> defaultFactory)
        {
            string path = SettingsPath(plugin, settingsName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : defaultFactory();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsName, T settings)
        {
            string path = SettingsPath(plugin, settingsName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        private static string SettingsPath(IPlugin plugin, string settingsName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common",
                plugin.GetType().Name + "." + settingsName + ".json");
        }
    }
}
