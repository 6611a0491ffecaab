/*
 * Plain data types for the dashboard layer: what the host can do, devices as reported and as
 * requested, where a dashboard's content is placed, and the outcome of a single adapter call. Only
 * the string builders hold logic: Describe turns the capabilities into one status line, and the
 * ToString methods format a placement and a result for logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RendaTro.Interop;

namespace RendaTro.Dashboards
{
    /// <summary>
    /// What the SimHub computer can do for dashboards and devices, as learned at startup.
    /// </summary>
    internal sealed class DashCapabilities
    {
        public string SimHubVersion { get; set; }

        /// <summary>The devices plugin is loaded.</summary>
        public bool DevicesPlugin { get; set; }

        /// <summary>The devices plugin is up and running.</summary>
        public bool DevicesReady { get; set; }

        /// <summary>A monitor device type is available.</summary>
        public bool MonitorDevices { get; set; }

        /// <summary>
        /// Shown in Describe as in-use over maximum, for example ready(1/4).
        /// </summary>
        public int MonitorDevicesInUse { get; set; }
        public int MonitorDevicesMax { get; set; }

        public bool InternalAdd { get; set; }

        public bool PublicAdd { get; set; }

        public bool OpenState { get; set; }
        public bool DashList { get; set; }
        public bool Windows { get; set; }

        /// <summary>SimHub can refresh its font list without a restart.</summary>
        public bool RefreshFonts { get; set; }

        /// <summary>The computer's default renderer.</summary>
        public string DefaultRenderer { get; set; }

        public bool FallbackForced { get; set; }

        /// <summary>
        /// Appended to Describe's line after " | ", joined with "; ".
        /// </summary>
        public List<string> Problems { get; } = new List<string>();

        public DashCreatePath CreatePath { get; set; }

        public string Describe()
        {
            // Checks in order, so an unloaded plugin shows "off" whatever the other flags are;
            // only a loaded, ready plugin with a monitor type shows counts.
            string devices = !DevicesPlugin ? "off" : !DevicesReady ? "starting" : !MonitorDevices ? "no-monitor-type"
                : "ready(" + MonitorDevicesInUse + "/" + MonitorDevicesMax + ")";
            // With everything present this gives something like "SimHub 9.0 devices=ready(1/4)
            // create=public(forced) fonts=refresh renderer=x open-state=yes windows=no";
            // "(forced)" is added straight after the create path.
            var text = string.Format("SimHub {0} devices={1} create={2}{3} fonts={4} renderer={5} open-state={6} windows={7}",
                SimHubVersion ?? "?", devices,
                CreatePath.ToString().ToLowerInvariant(),
                FallbackForced ? "(forced)" : "",
                RefreshFonts ? "refresh" : "restart", DefaultRenderer ?? "?",
                OpenState ? "yes" : "no", Windows ? "yes" : "no");
            return Problems.Count == 0 ? text : text + " | " + string.Join("; ", Problems);
        }
    }

    /// <summary>How a new monitor device gets made, as the probe chose it.</summary>
    internal enum DashCreatePath { None, Internal, Public, Fallback }

    /// <summary>One dashboard as Dash Studio lists it; Error says why it could not be read.</summary>
    internal sealed class DashListing
    {
        public string Code { get; set; }
        public string Error { get; set; }
        public bool Listed { get; set; }
        public string Path { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }
        public string RenderMode { get; set; }
        public string Renderer { get; set; }
    }

    /// <summary>One window opened without a device, and why it closed once it has.</summary>
    internal sealed class DashWindow
    {
        public string Key { get; set; }
        public string Code { get; set; }
        public string ScreenKey { get; set; }
        public bool Open { get; set; }
        public string ClosedBecause { get; set; }

        public DashWindow Copy()
        {
            return (DashWindow)MemberwiseClone();
        }
    }

    /// <summary>One device as SimHub reports it.</summary>
    internal sealed class DashDevice
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }

        public string State { get; set; }

        public bool IsMonitorDevice { get; set; }

        public string Code { get; set; }

        public DashStart Start { get; set; }

        public string StartMode { get; set; }

        public string OpenWhen { get; set; }

        public bool ByScreen { get; set; }

        public string SavedScreen { get; set; }

        public MonitorInfo Screen { get; set; }

        /// <summary>Whether the device's dashboard is open, when known.</summary>
        public bool? Open { get; set; }
    }

    /// <summary>What a device is to be created or updated with.</summary>
    internal sealed class DashDeviceSpec
    {
        /// <summary>
        /// New specs are enabled unless the caller clears this.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }

        public MonitorInfo Screen { get; set; }

        /// <summary>Null: leave SimHub's own start.</summary>
        public DashStart Start { get; set; }

        public string OpenWhen { get; set; }
    }

    /// <summary>
    /// Where one dashboard's content sits: its code, position and size in pixels.
    /// </summary>
    internal sealed class DashKeepTarget
    {
        public string Code { get; set; }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public override string ToString()
        {
            // Formats as, for example, "Speed @ 10,20 800x480".
            return Code + " @ " + X + "," + Y + " " + Width + "x" + Height;
        }
    }

    /// <summary>The outcome of a call: either it worked, or it failed with a kind and a message.</summary>
    internal sealed class DashResult
    {
        /// <summary>
        /// The private constructor leaves Done and Fail as the only ways to build a result, so Ok
        /// and Kind always agree.
        /// </summary>
        private DashResult() { }

        public bool Ok { get; private set; }
        public string Kind { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// The only public setter, so a caller can add the timing after the result is built.
        /// </summary>
        public long Ms { get; set; }

        public static DashResult Done(string message)
        {
            return new DashResult { Ok = true, Message = message };
        }

        public static DashResult Fail(string kind, string message)
        {
            return new DashResult { Ok = false, Kind = kind, Message = message };
        }

        public override string ToString()
        {
            // Fail("io", "disk full") with Ms 12 gives "failed (io): disk full (12 ms)"; an Ms of
            // zero omits the timing.
            return (Ok ? Message : "failed (" + Kind + "): " + Message) + (Ms > 0 ? " (" + Ms + " ms)" : "");
        }
    }
}
