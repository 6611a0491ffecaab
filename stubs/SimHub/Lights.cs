// Stand-in for SimHub's Ambient Lights module ("SimuLight"), the host's lights: its plugin object
// with the capture engine, settings and light devices, and the RGB driver's effects profile with
// its stack of LED containers. Only the members BrilaZo calls. The capture engine renders nothing:
// it hands out the frame a caller gave it through Publish.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using SimHub.Plugins.DataPlugins.RGBDriver;
using SimHub.Plugins.DataPlugins.RGBDriver.LedsContainers.Base;
using SimHub.Plugins.DataPlugins.RGBDriver.Settings;
using SimHub.Plugins.SimuLight.Config;
using SimHub.Plugins.SimuLight.Core;
using SimHub.Plugins.SimuLight.Models;
using WoteverCommon.MonitorExtendedInfos;

namespace SimHub.Plugins.SimuLight
{
    /// <summary>The Ambient Lights plugin object the host's plug-in manager holds.</summary>
    public class SimuLightPlugin
    {
        public CaptureEngine CaptureEngine { get; set; } = new CaptureEngine();
        public SimuLightSettings Settings { get; set; } = new SimuLightSettings();
        /// <summary>The light devices (lamps, bars) Ambient Lights drives.</summary>
        public List<ILightDevice> Devices { get; } = new List<ILightDevice>();
        /// <summary>The host writes its settings to disk; the stand-in keeps them in memory.</summary>
        public void SaveSettings() { }
    }

    public class SimuLightSettings
    {
        public CaptureMode CaptureMode { get; set; } = CaptureMode.SingleMonitor;
        public MonitorChoice TargetMonitor { get; set; } = new MonitorChoice();
        public MultipleMonitorChoice TargetMonitors { get; set; } = new MultipleMonitorChoice();
        public bool EnableCaptureEngine { get; set; } = true;
        public bool RecreateCaptureEngine { get; set; }
        public OutputSettings OutputSettings { get; set; } = new OutputSettings();
        public OutputSettings BluetoothSettings { get; set; } = new OutputSettings();
    }

}

namespace SimHub.Plugins.SimuLight.Config
{
    public class MultipleMonitorChoice
    {
        public ObservableCollection<MonitorChoice> MonitorChoices { get; } = new ObservableCollection<MonitorChoice>();
    }

    /// <summary>One output route: whether it runs and the effects driver behind it.</summary>
    public class OutputSettings
    {
        public bool IsEnabled { get; set; }
        public EffectsDriver EffectsDriver { get; set; } = new EffectsDriver();
    }
}

namespace SimHub.Plugins.SimuLight.Core
{
    /// <summary>One captured frame.</summary>
    public class CaptureState
    {
        public Bitmap Capture { get; set; }
        public bool Refreshed { get; set; }
    }

    /// <summary>Holds the latest frame; readers take it under <see cref="GetLock"/>.</summary>
    public class CaptureEngine
    {
        private readonly object _lock = new object();
        private CaptureState _latest;

        public bool IsDisposed { get; set; }

        public void GetLock(Action action) { lock (_lock) action(); }

        public CaptureState GetLatestFrame() => _latest;

        /// <summary>Hands the engine a new frame (the stand-in's only source of frames).</summary>
        public void Publish(Bitmap capture)
        {
            lock (_lock) _latest = capture == null ? null : new CaptureState { Capture = capture, Refreshed = true };
        }
    }
}

namespace SimHub.Plugins.SimuLight.Models
{
    public enum CaptureMode
    {
        SingleMonitor,
        MultipleMonitors
    }

    /// <summary>One capture area of a light device: the LED segment it feeds and where its colour comes from.</summary>
    public class CaptureArea
    {
        public string Name { get; set; }
        /// <summary>True when the segment takes its colour from the effects output instead of the screen.</summary>
        public bool UseEffects { get; set; }
        /// <summary>The 1-based LED of the effects output the segment reads.</summary>
        public int EffectsIndex { get; set; }
    }

    public interface ILightDevice
    {
        string Name { get; }
        bool IsConnected { get; }
        bool IsEnabled { get; }
        List<CaptureArea> CaptureAreas { get; }
    }

    public class LightDeviceBase : ILightDevice
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsConnected { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public List<CaptureArea> CaptureAreas { get; } = new List<CaptureArea>();
    }

    public class AssociatedGoveeDevice : LightDeviceBase
    {
        public string ID { get; set; }
    }
}

namespace SimHub.Plugins.DataPlugins.RGBDriver
{
    public class EffectsDriver
    {
        public EffectsDriverSettings Settings { get; set; } = new EffectsDriverSettings();
    }
}

namespace SimHub.Plugins.DataPlugins.RGBDriver.Settings
{
    public class EffectsDriverSettings
    {
        public LedsProfile CurrentProfile { get; set; } = new LedsProfile();
    }

    /// <summary>An effects profile: its LED containers, drawn bottom to top.</summary>
    public class LedsProfile
    {
        public ObservableCollection<LedsContainerBase> LedContainers { get; } = new ObservableCollection<LedsContainerBase>();
    }
}

namespace SimHub.Plugins.DataPlugins.RGBDriver.LedsContainers.Base
{
    /// <summary>One layer of an effects profile.</summary>
    public class LedsContainerBase
    {
        public string Description { get; set; }
        public bool IsEnabled { get; set; } = true;
    }
}

namespace SimHub.Plugins.DataPlugins.RGBDriver.LedsContainers
{
    /// <summary>A layer whose LED colours come from a JavaScript formula over the host's properties.</summary>
    public class JavascriptLedsContainer : LedsContainerBase
    {
        public int LedCount { get; set; }
        public string Formula { get; set; }
    }
}
