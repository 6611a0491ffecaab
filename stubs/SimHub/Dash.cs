// Stand-in for SimHub's devices module, its Dash Studio module and its monitor watcher, the host
// parts the dashboards and lights adapters call. Only the members the plug-in calls (some by
// reflection, under the names it looks up). Screens, device types, devices and listed dashboards
// are plain lists a caller fills; nothing is drawn on a screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins.Devices;
using SimHub.Plugins.OutputPlugins.GraphicalDash.MonitorDevice;
using WoteverCommon.MonitorExtendedInfos;

namespace WoteverCommon.MonitorExtendedInfos
{
    /// <summary>One screen as the host's monitor watcher sees it.</summary>
    public class Monitor
    {
        public string DeviceName { get; set; }
        public int Number { get; set; }
        public string EdidFriendlyName { get; set; }
        public string FriendlyName { get; set; }
        public string DisplayName { get; set; }
        public string SerialNumber { get; set; }
        public string LocationIdentifier { get; set; }
        public System.Drawing.Rectangle Bounds { get; set; }
        public bool IsPrimary { get; set; }
    }

    /// <summary>A saved screen choice: stored by device name, resolved against the attached screens.</summary>
    public class MonitorChoice
    {
        public string DeviceName { get; set; }

        [JsonIgnore]
        public Monitor Monitor => GetMonitor();

        public MonitorChoice SetMonitor(Monitor monitor)
        {
            DeviceName = monitor?.DeviceName;
            return this;
        }

        public Monitor GetMonitor()
        {
            return MonitorHelper.AttachedMonitors?.FirstOrDefault(
                m => m != null && string.Equals(m.DeviceName, DeviceName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The host's monitor watcher: setting the attached screens raises <see cref="LayoutChanged"/>.</summary>
    public class MonitorHelper
    {
        private static ICollection<Monitor> _attached = new List<Monitor>();

        public static MonitorHelper Instance { get; } = new MonitorHelper();

        public static ICollection<Monitor> AttachedMonitors
        {
            get { return _attached; }
            set
            {
                _attached = value;
                Instance.LayoutChanged?.Invoke(Instance, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> LayoutChanged;
    }
}

namespace SimHub.Plugins
{
    /// <summary>The host's own configuration: here only its version.</summary>
    public static class Configuration
    {
        public static HostVersion SimHubVersion { get; } = new HostVersion();
    }

    public sealed class HostVersion
    {
        public string GetVersionAsString() => typeof(HostVersion).Assembly.GetName().Version.ToString();
    }
}

namespace SimHub.Plugins.Devices
{
    /// <summary>The devices plug-in; its settings are null until it has started.</summary>
    public class DevicesPlugin
    {
        public DevicesPluginSettings DevicesPluginSettings { get; set; }

        /// <summary>Writes each monitor device's settings to PluginsData/Common/Devices/&lt;id&gt;/settings.json.</summary>
        public void SaveSettings()
        {
            foreach (DashMonitorDevice device in DevicesPluginSettings?.Devices.OfType<DashMonitorDevice>() ?? Enumerable.Empty<DashMonitorDevice>())
            {
                string folder = Path.GetFullPath(Path.Combine("PluginsData", "Common", "Devices", device.InstanceId.ToString()));
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "settings.json"), device.GetSettings(false, false).ToString());
            }
        }
    }

    public class DevicesPluginSettings
    {
        public List<DeviceDescriptor> DeviceDescriptors { get; } = new List<DeviceDescriptor>();

        public List<DeviceInstance> Devices { get; } = new List<DeviceInstance>();

        public DeviceInstance SelectedDeviceInstance { get; set; }

        public Guid? SelectedDeviceInstanceID => SelectedDeviceInstance?.InstanceId;

        /// <summary>
        /// Adds and selects a new device of the descriptor's type; null when the type is at its
        /// limit. <paramref name="beforeAdding"/> runs on the new device before it joins the list.
        /// </summary>
        internal Task<DeviceInstance> AddNewDevice(FrameworkElement owner, DeviceDescriptor descriptor, Action<DeviceInstance> beforeAdding)
        {
            if (Devices.Count(d => d?.DeviceDescriptor == descriptor) >= descriptor.MaximumInstances)
                return Task.FromResult<DeviceInstance>(null);
            DeviceInstance device = descriptor.Factory();
            device.DeviceDescriptor = descriptor;
            device.InstanceId = Guid.NewGuid();
            device.Enabled = true;
            device.LoadDefaultSettings();
            descriptor.EnsureForcedSettings(device);
            beforeAdding?.Invoke(device);
            Devices.Add(device);
            SelectedDeviceInstance = device;
            return Task.FromResult(device);
        }
    }

    /// <summary>A device type: its id, how many may exist, and how one is made.</summary>
    public class DeviceDescriptor
    {
        public string DeviceTypeID { get; set; }
        public int MaximumInstances { get; set; }
        public Func<DeviceInstance> Factory { get; set; }

        /// <summary>The stand-in's device types force no settings.</summary>
        public void EnsureForcedSettings(DeviceInstance device) { }

        /// <summary>The stand-in's device types do nothing after creation.</summary>
        public void AfterCreating(DeviceInstance device) { }
    }

    public class DeviceInstance
    {
        public DeviceDescriptor DeviceDescriptor { get; set; }
        public Guid InstanceId { get; set; }
        public string CustomName { get; set; }
        public string MainDisplayName { get; set; }
        public bool Enabled { get; set; }
        public string CurrentDeviceState => Enabled ? "Enabled" : "Disabled";

        public virtual void LoadDefaultSettings() { }
        public virtual void Init(PluginManager pluginManager) { }

        /// <summary>The devices this one groups; a plain device groups none.</summary>
        public virtual IEnumerable<DeviceInstance> GetInstances() => Enumerable.Empty<DeviceInstance>();

        public virtual void EndExtensions(PluginManager pluginManager) { }
        public virtual void End() { }
    }
}

namespace SimHub.Plugins.OutputPlugins.GraphicalDash.MonitorDevice
{
    public enum DashStartMode { GameStarting, GameStarted, ComputedCondition }

    public enum TargetLocationMode { Default, Monitor }

    /// <summary>A device that shows a dashboard on a screen; its settings are kept as JSON.</summary>
    public class DashMonitorDevice : DeviceInstance
    {
        private JObject _settings = new JObject();

        /// <summary>The live settings (the adapter reads this property by reflection).</summary>
        internal DashMonitorSettings Settings { get; } = new DashMonitorSettings();

        public override void LoadDefaultSettings()
        {
            _settings = new JObject
            {
                ["Dashboard"] = null,
                ["TargetLocationMode"] = (int)TargetLocationMode.Default,
                ["TargetMonitor"] = null,
                ["StartMode"] = (int)DashStartMode.GameStarting,
            };
        }

        /// <summary>A copy of the saved settings; the adapter passes false for both flags.</summary>
        public JToken GetSettings(bool flag1, bool flag2) => _settings.DeepClone();

        public void SetSettings(JToken settings, bool flag)
        {
            _settings = (JObject)settings.DeepClone();
            JToken target = _settings["TargetMonitor"];
            Settings.TargetMonitor = target != null && target.Type == JTokenType.Object ? target.ToObject<MonitorChoice>() : null;
        }
    }

    public class DashMonitorSettings
    {
        public MonitorChoice TargetMonitor { get; set; }
        public bool IsRunning { get; private set; }

        public void ReOpen() { IsRunning = false; }
        public void ForceOpen() { IsRunning = true; }
    }
}

namespace SimHub.Plugins.OutputPlugins.GraphicalDash
{
    public enum DashRenderMode { Default, HTML }

    /// <summary>Dash Studio's plug-in: the one constructed last answers <see cref="GetSettings"/>.</summary>
    public class GraphicalDashPlugin
    {
        private static GraphicalDashPlugin _running;

        public GraphicalDashPlugin() { _running = this; }

        public GraphicalDashPluginListModel Settings { get; } = new GraphicalDashPluginListModel();

        public static GraphicalDashPluginListModel GetSettings() => _running?.Settings;

        /// <summary>Writes the dashboards' parameters to PluginsData/Common/GraphicalDash.json.</summary>
        public void SaveSettings()
        {
            string path = Path.GetFullPath(Path.Combine("PluginsData", "Common", "GraphicalDash.json"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(Settings, Formatting.Indented));
        }
    }

    public class GraphicalDashPluginListModel
    {
        public List<GraphicalDashItem> Items { get; } = new List<GraphicalDashItem>();
        public GlobalDashWindowSettings GlobalDashWindowSettings { get; } = new GlobalDashWindowSettings();
    }

    public class GlobalDashWindowSettings
    {
        public DashRenderMode DefaultRenderMode { get; set; }
    }

    /// <summary>One dashboard in Dash Studio's list.</summary>
    public class GraphicalDashItem
    {
        public string Code { get; set; }
        public string Path { get; set; }
        public DashboardMetadata Metadata { get; set; }
        public GraphicalDashPluginParameters Parameters { get; set; } = new GraphicalDashPluginParameters();
    }

    public class DashboardMetadata
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string DashboardVersion { get; set; }
    }

    public class GraphicalDashPluginParameters
    {
        public DashRenderMode RenderMode { get; set; }

        /// <summary>The renderer in use: the dashboard's own pick, else the global default.</summary>
        public DashRenderMode GetRenderMode()
        {
            return RenderMode != DashRenderMode.Default ? RenderMode
                : GraphicalDashPlugin.GetSettings()?.GlobalDashWindowSettings.DefaultRenderMode ?? DashRenderMode.Default;
        }
    }

    /// <summary>Dash Studio's font list (the adapter finds RefreshFonts by reflection).</summary>
    internal static class FontHelper
    {
        public static IReadOnlyList<string> Fonts { get; private set; } = new string[0];

        public static void RefreshFonts()
        {
            string folder = Path.GetFullPath("DashFonts");
            Fonts = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }
    }

    /// <summary>A dashboard file loaded for running (a file that isn't JSON fails to load).</summary>
    public class EditorModel
    {
        public static EditorModel LoadFromFile(string path, bool flag, object options)
        {
            JObject.Parse(File.ReadAllText(path));
            return new EditorModel();
        }

        /// <summary>The stand-in draws nothing: the window is only shown and closed.</summary>
        public static DashWindowController CreateDashboardWindow(EditorModel dashboard, DashboardRunParameters parameters)
        {
            return new DashWindowController();
        }
    }

    public class DashboardRunParameters
    {
        public bool IsAutoStart { get; set; }
        public Monitor TargetScreen { get; set; }
        public bool CloseOnMonitorLoss { get; set; }
        public bool TopMost { get; set; }
    }

    /// <summary>A dashboard's own window: shown, then closed once, saying why.</summary>
    public class DashWindowController
    {
        private bool _shown;

        public event EventHandler<string> Closed;

        public void Show() { _shown = true; }

        public void Close()
        {
            if (!_shown) return;
            _shown = false;
            Closed?.Invoke(this, "closed");
        }
    }
}
