/*
 * Declares the contracts the dashboards tab works through: IDashSource hands over a catalogue as
 * text plus packages and fonts as streams, IDashboardsAdapter carries all screen, window and
 * device work behind async calls, and IDashboardsHost gives the tab the plugin's paths, clock,
 * version and logging. A screen is stored as a string through SaveScreenAsync and turned back into
 * a MonitorInfo through FindScreenAsync, which only resolves while that screen is connected.
 * KeepOnScreens takes the full list of targets on each call and replaces the earlier one, so
 * leaving a target out of the next call drops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RendaTro.Interop;

namespace RendaTro.Dashboards
{
    /// <summary>Which event starts a dashboard window playing.</summary>
    internal enum DashStart { Game, SimHub, OnTrack, Other }

    /// <summary>Palette slot a dashboard reads per binding.</summary>
    internal enum DashTone { Dim, Accent, Alert }

    /// <summary>
    /// Where a dashboard catalogue and its packages come from.
    /// </summary>
    internal interface IDashSource
    {
        string Name { get; }
        /// <summary>
        /// A failure reason comes back through error alongside the returned text, so callers check
        /// both values.
        /// </summary>
        string ReadCatalog(out string error);
        /// <summary>
        /// Packages and fonts arrive as streams rather than paths, so a source does not have to
        /// keep them on disk.
        /// </summary>
        Stream OpenPackage(string package);
        Stream OpenFont(string file);
    }

    /// <summary>
    /// The seam between the dashboards design and the window implementation underneath it.
    /// </summary>
    internal interface IDashboardsAdapter : IDisposable
    {
        /// <summary>What this side offers, so the page can switch its controls.</summary>
        Task<DashCapabilities> ProbeAsync();

        /// <summary>The screens we may draw on right now.</summary>
        Task<IReadOnlyList<MonitorInfo>> ScreensAsync();

        /// <summary>A screen appeared or went.</summary>
        event EventHandler ScreensChanged;

        /// <summary>The saved form of a screen.</summary>
        Task<string> SaveScreenAsync(MonitorInfo screen);

        /// <summary>The screen a saved form names, if connected.</summary>
        Task<MonitorInfo> FindScreenAsync(string savedScreen);

        /// <summary>Where our templates live.</summary>
        string TemplatesFolder { get; }

        /// <summary>Where uploaded font files live.</summary>
        string FontsFolder { get; }

        /// <summary>The dashboard a code points at.</summary>
        Task<DashListing> DescribeAsync(string code);

        /// <summary>
        /// Refreshes the fonts from the place templates live in.
        /// </summary>
        Task<DashResult> RefreshFontsAsync();

        /// <summary>Whether a dashboard declares this font family.</summary>
        bool FontFacesDeclare(string family);

        /// <summary>Codes some connected binding already uses.</summary>
        Task<ISet<string>> DashboardsInUseAsync();

        /// <summary>Pins the renderer a dashboard uses.</summary>
        Task<DashResult> PinHtmlRendererAsync(string code);

        /// <summary>The devices for the given ids.</summary>
        Task<IReadOnlyList<DashDevice>> DevicesAsync(IEnumerable<Guid> ids);

        /// <summary>
        /// Makes a new dashboard window from its spec.
        /// </summary>
        Task<DashResult> CreateAsync(DashDeviceSpec spec);

        /// <summary>Updates that window's settings.</summary>
        Task<DashResult> UpdateAsync(DashDeviceSpec spec);

        /// <summary>Switches an already-existing window on or off.</summary>
        Task<DashResult> SetEnabledAsync(Guid id, bool enabled);

        /// <summary>Removes a window.</summary>
        Task<DashResult> RemoveAsync(Guid id);

        /// <summary>Shows the window now, for Preview.</summary>
        Task<DashResult> ShowNowAsync(Guid id);

        /// <summary>
        /// Opens a dashboard in a window of its own on the given screen.
        /// </summary>
        Task<DashResult> OpenWindowAsync(string key, string code, MonitorInfo screen);

        /// <summary>Closes a window opened by <see cref="OpenWindowAsync"/>.</summary>
        Task<DashResult> CloseWindowAsync(string key);

        /// <summary>What is open right now.</summary>
        IReadOnlyList<DashWindow> Windows { get; }

        /// <summary>The windows that must live on a particular screen. Replaces the whole list.</summary>
        void KeepOnScreens(IReadOnlyList<DashKeepTarget> targets);
    }

    /// <summary>The dashboards tab's view of the plugin's state.</summary>
    internal interface IDashboardsHost
    {
        string LogTag { get; }
        /// <summary>
        /// The host supplies these locations, so the tab never builds them itself.
        /// </summary>
        string DataFolder { get; }
        string StatePath { get; }
        /// <summary>
        /// As a System.Version, this compares field by field: 1.10 counts as newer than 1.9, which
        /// a plain string comparison would get wrong.
        /// </summary>
        Version PluginVersion { get; }
        /// <summary>
        /// The tab reads the time from the host instead of calling DateTime.UtcNow, so all of its
        /// timing follows whatever clock the host supplies.
        /// </summary>
        DateTime UtcNow { get; }
        /// <summary>
        /// Subtracting this from UtcNow gives how long SimHub has been running; for example, a
        /// 10:00 start and a 10:05 reading give five minutes.
        /// </summary>
        DateTime SimHubStartedUtc { get; }
        /// <summary>The embedded catalogue and fonts pack.</summary>
        Stream OpenEmbeddedPack();
        /// <summary>The keys of the game screens.</summary>
        IReadOnlyList<string> GameScreenKeys();
        /// <summary>SimHub's own On track expression.</summary>
        string OnTrackExpression { get; }
        /// <summary>
        /// These are the tab's two logging levels, and each takes an already finished message.
        /// </summary>
        void Log(string message);
        void Warn(string message);
    }
}
