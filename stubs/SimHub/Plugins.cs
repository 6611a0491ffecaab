// Stand-in for SimHub, the host program that loads the plug-in: the plug-in API, its logging and
// the host-side tables of attached properties, actions and common settings. Only the members the
// plug-in calls; settings are kept as JSON files in a folder, properties and actions in tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Logging
{
    /// <summary>Stand-in for the host's log: lines go to the console.</summary>
    public static class Current
    {
        /// <summary>
        /// Log lines go to standard error here, with the level as a prefix, whereas SimHub writes
        /// them to its own log files.
        /// </summary>
        private static void Write(string level, object message) => Console.Error.WriteLine(level + " " + message);

        public static void Info(object message) => Write("INFO", message);
        public static void Warn(object message) => Write("WARN", message);
        public static void Error(object message) => Write("ERROR", message);
    }
}

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettings : IPlugin
    {
        System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    public interface IWPFSettingsV2 : IWPFSettings
    {
        System.Windows.Media.ImageSource PictureIcon { get; }
        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { Author = author; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { Description = description; }
        public string Description { get; }
    }

    /// <summary>Stand-in for the host's plug-in manager.</summary>
    public class PluginManager
    {
        private readonly List<object> _plugins = new List<object>();
        internal readonly Dictionary<string, Func<object>> Properties = new Dictionary<string, Func<object>>();
        internal readonly Dictionary<string, Tuple<Action<PluginManager, string>, Action<PluginManager, string>>> Actions =
            new Dictionary<string, Tuple<Action<PluginManager, string>, Action<PluginManager, string>>>();

        /// <param name="storageFolder">Where common settings and storage files live (the host's PluginsData\Common).</param>
        public PluginManager(string storageFolder = null)
        {
            _storageFolder = storageFolder ?? Path.Combine(Path.GetTempPath(), "SimHubStandIn", "Common");
        }

        private readonly string _storageFolder;

        /// <summary>The game SimHub is set to.</summary>
        public string GameName { get; set; }

        public void AddPlugin(object plugin) { _plugins.Add(plugin); }

        public T GetPlugin<T>() where T : class => _plugins.OfType<T>().FirstOrDefault();

        public string GetCommonStoragePath(params string[] parts)
        {
            Directory.CreateDirectory(_storageFolder);
            return Path.Combine(new[] { _storageFolder }.Concat(parts ?? new string[0]).ToArray());
        }

        public IEnumerable<string> GetAllPropertiesNames()
        {
            lock (Properties) return Properties.Keys.ToList();
        }

        public object GetPropertyValue(string name)
        {
            Func<object> read;
            lock (Properties)
                if (name == null || !Properties.TryGetValue(name, out read)) return null;
            return read();
        }
    }

    public static class IPluginExtensions
    {
        private static PluginManager Manager(IPlugin plugin)
            => plugin.PluginManager ?? throw new InvalidOperationException("The plug-in has no PluginManager yet.");

        public static void AttachDelegate<TPlugin, TValue>(this TPlugin plugin, string propertyName, Func<TValue> valueProvider)
            where TPlugin : IPlugin
        {
            var pm = Manager(plugin);
            lock (pm.Properties)
                pm.Properties[plugin.GetType().Name + "." + propertyName] = () => valueProvider();
        }

        /// <summary>
        /// Actions are only stored in the table here; nothing in this stub ever calls the pressed
        /// or released handlers, whereas SimHub calls them when a mapped control is pressed or
        /// released.
        /// </summary>
        public static void AddAction<TPlugin>(this TPlugin plugin, string actionName,
            Action<PluginManager, string> pressed, Action<PluginManager, string> released)
            where TPlugin : IPlugin
        {
            var pm = Manager(plugin);
            lock (pm.Actions)
                pm.Actions[plugin.GetType().Name + "." + actionName] = Tuple.Create(pressed, released);
        }

        private static string SettingsPath(IPlugin plugin, string key)
            => Manager(plugin).GetCommonStoragePath(plugin.GetType().Name + "." + key + ".json");

        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsName, Func<T> valueFactory)
        {
            string path = SettingsPath(plugin, settingsName);
            if (File.Exists(path))
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                }
                catch (Exception ex)
                {
                    Logging.Current.Warn("Could not read settings " + path + ": " + ex.Message);
                }
            }
            return valueFactory != null ? valueFactory() : default(T);
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsName, T settings)
        {
            File.WriteAllText(SettingsPath(plugin, settingsName), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}

namespace GameReaderCommon
{
    /// <summary>Stand-in for the host's per-tick game data.</summary>
    public class GameData
    {
        public bool GameRunning { get; set; }
        public bool GamePaused { get; set; }
        public bool GameInMenu { get; set; }
        public bool GameReplay { get; set; }
        public string GameName { get; set; }
        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        public double SpeedKmh { get; set; }
        public string CarModel { get; set; }
        public string TrackId { get; set; }
        public string SessionTypeName { get; set; }
        public bool Spectating { get; set; }
        public int SpotterCarLeft { get; set; }
        public int SpotterCarRight { get; set; }
        public int Flag_Yellow { get; set; }
        public int Flag_Blue { get; set; }
        public int Flag_Green { get; set; }
        public int Flag_White { get; set; }
        public int Flag_Orange { get; set; }
        public int Flag_Black { get; set; }
        public int Flag_Checkered { get; set; }
        public int PitLimiterOn { get; set; }
        public List<Opponent> Opponents { get; set; } = new List<Opponent>();
    }

    public class Opponent
    {
        public bool IsPlayer { get; set; }
        public bool IsConnected { get; set; }
        public double? RelativeGapToPlayer { get; set; }
    }
}
