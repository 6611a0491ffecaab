/*
 * Exposes SimHub's devices plugin, Dash Studio and the monitor watcher to the addon as async calls
 * that never throw. Each public call wraps a Core method and goes through Call, Run and Guard.
 * Those hop onto the WPF dispatcher and turn any SimHub failure into the call's fail value. Device
 * calls also pass OneAtATime, so one at a time reads or changes SimHub's device list and a
 * device's settings JSON. The probe fills DashCapabilities and chooses how devices are created;
 * create, update, switch, remove and show then find devices by id and patch their settings in
 * place. Windows opened without a device live in _windows and are published as copied snapshots,
 * and Dispose stops new calls, unhooks the screen event and queues their closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RendaTro.Interop;
using SimHub.Plugins;
using SimHub.Plugins.Devices;
using SimHub.Plugins.OutputPlugins.GraphicalDash;
using SimHub.Plugins.OutputPlugins.GraphicalDash.MonitorDevice;
using WoteverCommon.MonitorExtendedInfos;
using Monitor = WoteverCommon.MonitorExtendedInfos.Monitor;

namespace RendaTro.Dashboards
{
    /// <summary>
    /// The SimHub side of a <see cref="DashboardDisplay"/>: finds the screens, runs Dash Studio's own
    /// window for our own widgets, and creates, updates, removes and opens SimHub monitor-device
    /// dashboards.
    ///
    /// <para><see cref="Run{T}"/> lands each call on the WPF dispatcher (a head-less plugin's
    /// <c>Init</c> and its <c>DataUpdate</c> run off that thread), and guards every call, because a
    /// missing SimHub member is a <see cref="TypeLoadException"/> or a
    /// <see cref="MissingMemberException"/>, not a <see cref="NullReferenceException"/> - the probe
    /// must have the answer even when SimHub's internals have moved.</para>
    ///
    /// <para>Devices are added through the internal <c>DevicesPluginSettings.AddNewDevice(FrameworkElement,
    /// DeviceDescriptor, Action&lt;DeviceInstance&gt;)</c> when it is there, and otherwise through SimHub's
    /// public path: <c>DeviceDescriptor.Factory()</c> -&gt; <c>LoadDefaultSettings()</c> -&gt;
    /// <c>DeviceDescriptor.EnsureForcedSettings(device)</c> -&gt; <c>Init(PluginManager)</c>, then the
    /// id, name and settings, then the device is added to <c>DevicesPluginSettings.Devices</c>. Either
    /// way <c>DeviceDescriptor.AfterCreating(device)</c> runs afterwards and the plugin is saved.</para>
    ///
    /// <para>A device's settings JSON is patched in place, so <see cref="UpdateCoreAsync(DashDeviceSpec)"/>
    /// keeps whatever the addon does not set; a device whose screen changed is switched off and on
    /// again.</para>
    ///
    /// <para>The dashboard's window is opened through <c>EditorModel.LoadFromFile</c> and
    /// <c>EditorModel.CreateDashboardWindow</c>.</para>
    ///
    /// <para>One run at a time: SimHub's device list, and a dashboard's settings, are shared mutable
    /// state.</para>
    /// </summary>
    internal sealed class DashboardsAdapter : IDashboardsAdapter
    {
        /// <summary>SimHub's well-known id of the monitor device.</summary>
        public const string MonitorDeviceTypeId = "153CC152-03BF-432B-A1C3-B7496DC6799E";

        /// <summary>
        /// The four settings keys ApplySettings writes. Each must already exist in a device's
        /// settings JSON, or the patch is refused before anything is set, so a reshaped JSON is
        /// never half-written.
        /// </summary>
        private static readonly string[] PatchedKeys =
            { "Dashboard", "TargetLocationMode", "TargetMonitor", "StartMode" };

        /// <summary>
        /// Relative paths here, and in the folder properties below, are resolved by
        /// Path.GetFullPath against the process's current directory at the moment they are used.
        /// </summary>
        private const string DevicesFolder = @"PluginsData\Common\Devices";
        private const string FontFacesFile = @"Web\FontFaces.css";
        /// <summary>
        /// Pause between switching a device off and on again in UpdateCoreAsync when its screen
        /// changed. The device gate stays held through it, so other device calls wait at least this
        /// long.
        /// </summary>
        private const int ReopenDelayMs = 500;
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Lets RefreshFontsMethod find FontHelper.RefreshFonts whether it is public or not.
        /// </summary>
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly PluginManager _pm;
        private readonly string _tag;

        /// <summary>
        /// Windows opened without a device, keyed by the caller's key with ordinal, case-sensitive
        /// matching, so "Left" and "left" are two windows. Entries stay after a window closes, and
        /// a later open with the same key replaces the closed one.
        /// </summary>
        private readonly Dictionary<string, OwnWindow> _windows =
            new Dictionary<string, OwnWindow>(StringComparer.Ordinal);
        /// <summary>
        /// Serializes HookScreens and UnhookScreens, which can run from the probe, the screens call
        /// and Dispose on different threads.
        /// </summary>
        private readonly object _hookLock = new object();
        /// <summary>
        /// A single permit: the gate OneAtATime waits on, so at most one device call runs its body
        /// at a time.
        /// </summary>
        private readonly SemaphoreSlim _deviceGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The LayoutChanged handler while subscribed, null otherwise. HookScreens uses it as its
        /// once-only flag, and UnhookScreens needs this same delegate to unsubscribe.
        /// </summary>
        private EventHandler<EventArgs> _layoutHandler;
        /// <summary>
        /// Replaced whole by PublishWindows and never changed in place, so a reader on any thread
        /// gets a consistent array without locking; it starts empty.
        /// </summary>
        private volatile DashWindow[] _windowSnapshot = Array.Empty<DashWindow>();
        /// <summary>
        /// Read by the probe, by the path choice and by CreateCoreAsync; while it is true, creating
        /// a device is refused with "fallback-forced".
        /// </summary>
        private volatile bool _forceFallback;
        /// <summary>
        /// Set once by Dispose and checked by Run, HookScreens and KeepOnScreens, so nothing new
        /// starts afterwards.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Stays null until the first KeepOnScreens call, and is disposed with the adapter.
        /// </summary>
        private DashWindowKeeper _keeper;

        public event EventHandler ScreensChanged;

        public DashboardsAdapter(PluginManager pluginManager, string logTag)
        {
            _pm = pluginManager;
            // A null or empty tag falls back to a fixed one, so every Log and Warn line still
            // carries a prefix.
            _tag = string.IsNullOrEmpty(logTag) ? "[Dashboards]" : logTag;
            _forceFallback = false;
        }

        /// <summary>
        /// See <see cref="IDashboardsAdapter.KeepOnScreens"/>: the keeper is created on first use.
        /// </summary>
        public void KeepOnScreens(IReadOnlyList<DashKeepTarget> targets)
        {
            // After Dispose the request is dropped, rather than building a new keeper after the
            // old one was disposed.
            if (_disposed)
            {
                return;
            }

            if (_keeper == null)
            {
                _keeper = new DashWindowKeeper(Log, Warn);
            }

            _keeper.Keep(targets);
        }

        /// <summary>
        /// Resolved on every read, so it follows the current directory at that moment; the folder
        /// is not created here.
        /// </summary>
        public string TemplatesFolder { get { return Path.GetFullPath("DashTemplates"); } }

        public string FontsFolder { get { return Path.GetFullPath("DashFonts"); } }

        /// <summary>
        /// Returns the latest published array; its entries are copies made by PublishWindows, so
        /// editing them does not change the adapter's own state.
        /// </summary>
        public IReadOnlyList<DashWindow> Windows { get { return _windowSnapshot; } }

        /// <summary>
        /// A second call returns at once. The flag is set first, so any call reaching Run
        /// afterwards answers "disposed". The keeper and the screen hook go next, and the window
        /// closes are queued on the dispatcher.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _keeper?.Dispose();
            try
            {
                // A failure to unsubscribe is swallowed, so the windows below are still closed.
                UnhookScreens();
            }
            catch (Exception)
            {
            }
            try
            {
                // Async, never a block: the plugin's End runs on the dispatcher thread nowadays,
                // and a blocking Invoke here would dead-lock it.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(CloseAllWindows));
            }
            catch (Exception)
            {
            }
        }

        #region The calls

        /// <summary>
        /// A failed probe still answers a capabilities object. It carries only the forced-fallback
        /// flag and the failure as its single problem, so callers always have something to show.
        /// </summary>
        public Task<DashCapabilities> ProbeAsync()
        {
            return Call(
                "probe",
                () => Task.FromResult(ProbeCore()),
                (kind, message) => new DashCapabilities
                {
                    FallbackForced = _forceFallback,
                    Problems = { "probe failed (" + kind + "): " + message }
                });
        }

        /// <summary>
        /// A null answer means the screens could not be listed, which is different from an empty
        /// list.
        /// </summary>
        public Task<IReadOnlyList<MonitorInfo>> ScreensAsync()
        {
            return Call(
                "screens",
                () => Task.FromResult(ScreensCore()),
                (kind, message) => (IReadOnlyList<MonitorInfo>)null);
        }

        /// <summary>
        /// Answers the screen as compact JSON that FindScreenAsync can read back later, or null
        /// when that screen is not attached now.
        /// </summary>
        public Task<string> SaveScreenAsync(MonitorInfo screen)
        {
            return Call(
                "save-screen",
                () => Task.FromResult(SaveScreenCore(screen)),
                (kind, message) => (string)null);
        }

        public Task<MonitorInfo> FindScreenAsync(string savedScreen)
        {
            return Call(
                "find-screen",
                () => Task.FromResult(FindScreenCore(savedScreen)),
                (kind, message) => (MonitorInfo)null);
        }

        /// <summary>
        /// A failure still returns a listing for the code, with Error set to the failure kind and
        /// its message.
        /// </summary>
        public Task<DashListing> DescribeAsync(string code)
        {
            return Call(
                "describe",
                () => Task.FromResult(DescribeCore(code)),
                (kind, message) => new DashListing { Code = code, Error = kind + ": " + message });
        }

        public Task<DashResult> RefreshFontsAsync()
        {
            // Not gated: refreshing fonts does not touch the device list.
            return Op("refresh-fonts", () => Task.FromResult(RefreshFontsCore()));
        }

        /// <summary>
        /// Runs directly on the caller's thread, without the dispatcher or the guard; every failure
        /// answers false.
        /// </summary>
        public bool FontFacesDeclare(string family)
        {
            if (string.IsNullOrWhiteSpace(family))
            {
                return false;
            }
            try
            {
                string file = Path.GetFullPath(FontFacesFile);
                if (!File.Exists(file))
                {
                    return false;
                }
                string css;
                // Sharing ReadWrite and Delete lets the read succeed while another process has the
                // file open for writing or is replacing it.
                using (var stream = new FileStream(
                    file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    css = reader.ReadToEnd();
                }
                // Matches a double-quoted family name, case-insensitively, after trimming it and
                // escaping regex characters. For " Race Sans " the pattern finds font-family:"Race
                // Sans" and font-family:  "race sans", but not a single-quoted or unquoted name.
                return Regex.IsMatch(
                    css,
                    @"font-family:\s*""" + Regex.Escape(family.Trim()) + @"""",
                    RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                Warn("Dashboards: could not read Web\\FontFaces.css: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Not sent through the dispatcher: it only reads files, so it runs on the thread pool.
        /// </summary>
        public Task<ISet<string>> DashboardsInUseAsync()
        {
            return Task.Run(new Func<ISet<string>>(DashboardsInUseCore));
        }

        private ISet<string> DashboardsInUseCore()
        {
            // Case-insensitive, so a code written "A" in one device and "a" in another counts
            // once.
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Every settings.json under the devices folder, at any depth, is parsed as its own
                // JSON document.
                string folder = Path.GetFullPath(DevicesFolder);
                if (!Directory.Exists(folder))
                {
                    return codes;
                }
                foreach (string file in Directory.GetFiles(
                    folder, "settings.json", SearchOption.AllDirectories))
                {
                    // SimHub's backup folder is not a device.
                    if (file.IndexOf(
                            Path.DirectorySeparatorChar + "_Backups" + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Only a folder named exactly _Backups, between two separators, is
                        // skipped. ...\Devices\_Backups\x\settings.json is left out, while a
                        // folder merely ending in _Backups is still read.
                        continue;
                    }
                    // One unreadable or malformed file ends the whole scan in the catch below.
                    CollectDashboards(JToken.Parse(File.ReadAllText(file)), codes);
                }
                return codes;
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                // Null rather than a partial set: codes found before the failure are dropped, so
                // callers can tell "could not read" from "none in use".
                Warn("Dashboards: could not read SimHub's device settings: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A bare value token yields nothing; an object or array is searched at every depth.
        /// </summary>
        private static void CollectDashboards(JToken token, HashSet<string> codes)
        {
            var container = token as JContainer;
            if (container == null)
            {
                return;
            }
            // Every string property whose name holds "Dashboard" counts as a dashboard code.
            foreach (JProperty property in container.DescendantsAndSelf().OfType<JProperty>())
            {
                // Example: {"Dashboard":"a","Pages":[{"IdleDashboard":"b"}],"DashboardScale":2}
                // yields a and b. DashboardScale is skipped because its value is a number, and
                // blank strings are skipped below.
                if (property.Value.Type != JTokenType.String)
                {
                    continue;
                }
                if (property.Name.IndexOf("Dashboard", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                string code = (string)property.Value;
                if (!string.IsNullOrWhiteSpace(code))
                {
                    codes.Add(code);
                }
            }
        }

        /// <summary>
        /// Not gated: it changes a dashboard's Dash Studio parameters, not the device list.
        /// </summary>
        public Task<DashResult> PinHtmlRendererAsync(string code)
        {
            return Op("pin-html", () => Task.FromResult(PinHtmlCore(code)));
        }

        public Task<IReadOnlyList<DashDevice>> DevicesAsync(IEnumerable<Guid> ids)
        {
            // A null id list is read as empty and answers an empty list. Ids with no device are
            // left out rather than reported.
            return Call(
                "devices",
                () => OneAtATime(() => Task.FromResult(DevicesCore(new HashSet<Guid>(ids ?? Enumerable.Empty<Guid>())))),
                (kind, message) => (IReadOnlyList<DashDevice>)null);
        }

        /// <summary>
        /// Create, update, switch, remove and show all take the device gate inside the dispatcher
        /// hop, so none of them overlaps another.
        /// </summary>
        public Task<DashResult> CreateAsync(DashDeviceSpec spec)
        {
            return Op("create", () => OneAtATime(() => CreateCoreAsync(spec)));
        }

        public Task<DashResult> UpdateAsync(DashDeviceSpec spec)
        {
            return Op("update", () => OneAtATime(() => UpdateCoreAsync(spec)));
        }

        public Task<DashResult> SetEnabledAsync(Guid id, bool enabled)
        {
            return Op(enabled ? "enable" : "disable", () => OneAtATime(() => Task.FromResult(SetEnabledCore(id, enabled))));
        }

        public Task<DashResult> RemoveAsync(Guid id)
        {
            return Op("remove", () => OneAtATime(() => Task.FromResult(RemoveCore(id))));
        }

        public Task<DashResult> ShowNowAsync(Guid id)
        {
            return Op("show", () => OneAtATime(() => Task.FromResult(ShowNowCore(id))));
        }

        /// <summary>
        /// Window calls skip the device gate; they touch only _windows, and reach it through the
        /// dispatcher hop.
        /// </summary>
        public Task<DashResult> OpenWindowAsync(string key, string code, MonitorInfo screen)
        {
            return Op("open-window", () => Task.FromResult(OpenWindowCore(key, code, screen)));
        }

        public Task<DashResult> CloseWindowAsync(string key)
        {
            return Op("close-window", () => Task.FromResult(CloseWindowCore(key)));
        }

        /// <summary>
        /// Device calls run one at a time: SimHub's device list, and each dashboard's settings, are
        /// shared mutable state - overlapping calls would lose one of them.
        /// </summary>
        private async Task<T> OneAtATime<T>(Func<Task<T>> call)
        {
            // Awaited without ConfigureAwait(false), so the call continues on the captured
            // context, which is the dispatcher when Guard started it there.
            await _deviceGate.WaitAsync();
            try
            {
                return await call();
            }
            finally
            {
                // Released in finally, so a throwing or failed call never leaves the gate shut for
                // the next one.
                _deviceGate.Release();
            }
        }

        /// <summary>
        /// A settled operation as a <see cref="DashResult"/>, with the time it took.
        /// </summary>
        private async Task<DashResult> Op(string op, Func<Task<DashResult>> work)
        {
            // The time covers the wait for the dispatcher and the device gate, not only the work
            // itself.
            var timer = Stopwatch.StartNew();
            // ConfigureAwait(false) is fine here: only the result's Ms is set afterwards, which
            // needs no particular thread.
            DashResult result = await Call(op, work, DashResult.Fail).ConfigureAwait(false);
            result.Ms = timer.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// The dispatcher hop, answering with a failure when the dispatcher stopped meanwhile.
        /// </summary>
        private async Task<T> Call<T>(string op, Func<Task<T>> work, Func<string, string, T> fail)
        {
            try
            {
                return await Run(op, work, fail).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // When the dispatcher aborts a queued operation, its task is cancelled. That
                // cancellation lands here instead of reaching the caller as an exception.
                return Failed(op, fail, "no-wpf", "SimHub's WPF dispatcher stopped", null);
            }
        }

        /// <summary>
        /// A call's work on SimHub's thread, guarded: a member SimHub changed is a
        /// <see cref="TypeLoadException"/>/<see cref="MissingMemberException"/>,
        /// not a <see cref="NullReferenceException"/>.
        /// </summary>
        private Task<T> Run<T>(string op, Func<Task<T>> work, Func<string, string, T> fail)
        {
            // After Dispose, fail is answered directly, without the warning that Failed would log.
            if (_disposed)
            {
                return Task.FromResult(fail("disposed", "the Dashboards adapter has stopped"));
            }
            Application application = Application.Current;
            if (application == null)
            {
                // With no WPF application there is no thread to run on, so the call fails without
                // trying.
                return Task.FromResult(Failed(op, fail, "no-wpf", "SimHub's WPF application is not running", null));
            }
            // Already on the dispatcher, the work runs inline, so the dispatcher never waits on an
            // operation queued to itself. Otherwise InvokeAsync queues Guard, and Unwrap turns the
            // nested task into the work's own result.
            return application.Dispatcher.CheckAccess()
                ? Guard(op, work, fail)
                : application.Dispatcher.InvokeAsync(() => Guard(op, work, fail)).Task.Unwrap();
        }

        private async Task<T> Guard<T>(string op, Func<Task<T>> work, Func<string, string, T> fail)
        {
            try
            {
                // The out-of-line Core methods are first compiled when work calls them, so a moved
                // SimHub member throws inside this try. Awaiting here also catches a fault of the
                // returned task.
                return await work();
            }
            catch (TypeLoadException ex)
            {
                return Failed(op, fail, "simhub-changed", "a SimHub type is missing or changed: " + ex.Message, ex);
            }
            catch (MissingMemberException ex)
            {
                return Failed(op, fail, "simhub-changed", "a SimHub member is missing or changed: " + ex.Message, ex);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection calls such as RefreshFonts and AddNewDevice wrap SimHub's own
                // exception, so the inner one is reported; the wrapper is used when it has none.
                Exception inner = ex.InnerException ?? ex;
                return Failed(
                    op, fail, "simhub-threw", "SimHub threw " + inner.GetType().Name + ": " + inner.Message, inner);
            }
            catch (Exception ex)
            {
                return Failed(op, fail, "error", ex.GetType().Name + ": " + ex.Message, ex);
            }
        }

        private T Failed<T>(string op, Func<string, string, T> fail, string kind, string message, Exception ex)
        {
            Warn("Dashboards: " + op + " failed (" + kind + "): " + message);
            // Only the catch-all kind logs the full exception with its stack. The simhub-changed
            // and simhub-threw kinds log just the message line.
            if (ex != null && kind == "error")
            {
                SimHub.Logging.Current.Warn(ex.ToString());
            }
            return fail(kind, message);
        }

        /// <summary>
        /// One part of the probe: a part that fails is reported (by its type and message) and the rest
        /// are probed anyway.
        /// </summary>
        private static void Section(DashCapabilities c, string what, Action probe)
        {
            try
            {
                probe();
            }
            catch (Exception ex)
            {
                // A reflection wrapper is unwrapped, so the problem names SimHub's exception, as
                // in "fonts: InvalidOperationException: ...".
                Exception inner = (ex as TargetInvocationException)?.InnerException ?? ex;
                c.Problems.Add(what + ": " + inner.GetType().Name + ": " + inner.Message);
            }
        }

        #endregion

        #region The probe, one small method per part

        private DashCapabilities ProbeCore()
        {
            // Each part writes its findings into c. A part that throws leaves its flags false,
            // which ChoosePath reads as not available.
            var c = new DashCapabilities { FallbackForced = _forceFallback };
            Section(c, "SimHub version", () => { c.SimHubVersion = SimHubVersion(); });
            Section(c, "Devices plugin", () => ProbeDevices(c));
            Section(c, "Dash Studio", () => ProbeDashStudio(c));
            Section(c, "dashboard windows", () => { c.Windows = WindowsAvailable(c.Problems); });
            Section(c, "fonts", () => ProbeFonts(c));
            // Subscribed here, so the addon sees newly plugged screens without a restart.
            Section(c, "screen events", HookScreens);
            // The path is chosen after every part has run, including the ones that failed.
            c.CreatePath = ChoosePath(c);
            return c;
        }

        /// <summary>
        /// Example: devices ready, monitor devices present, fallback not forced, internal add
        /// missing and public add present gives Public. With the Devices plugin off but dashboard
        /// windows and the dashboard list available it gives Fallback, and with those missing too
        /// it gives None.
        /// </summary>
        private static DashCreatePath ChoosePath(DashCapabilities c)
        {
            bool ready = c.DevicesReady && c.MonitorDevices && !c.FallbackForced;
            if (ready && c.InternalAdd)
            {
                return DashCreatePath.Internal;
            }
            if (ready && c.PublicAdd)
            {
                return DashCreatePath.Public;
            }
            return c.Windows && c.DashList ? DashCreatePath.Fallback : DashCreatePath.None;
        }

        /// <summary>
        /// Kept out of line, so a SimHub type or member that moved fails when this method is
        /// JIT-compiled on its first call, inside the caller's guard. Without this, the calling
        /// method itself would fail to compile. Every method marked this way relies on the same
        /// rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SimHubVersion()
        {
            // Null when SimHub reports no version object.
            return Configuration.SimHubVersion?.GetVersionAsString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ProbeDevices(DashCapabilities c)
        {
            // Each check stops at the first missing layer, first the plugin and then its settings;
            // the flags after that point stay false.
            DevicesPlugin plugin = _pm?.GetPlugin<DevicesPlugin>();
            c.DevicesPlugin = plugin != null;
            if (plugin == null)
            {
                c.Problems.Add("SimHub's Devices plugin is off");
                return;
            }
            DevicesPluginSettings settings = plugin.DevicesPluginSettings;
            c.DevicesReady = settings != null;
            if (settings == null)
            {
                c.Problems.Add("SimHub's Devices plugin has not started yet");
                return;
            }
            DeviceDescriptor descriptor = MonitorDescriptor(settings);
            c.MonitorDevices = descriptor != null;
            if (descriptor == null)
            {
                c.Problems.Add("no device type " + MonitorDeviceTypeId);
            }
            else
            {
                c.MonitorDevicesMax = descriptor.MaximumInstances;
                // Counts existing monitor devices, skipping null entries and instances without a
                // descriptor. CreateCoreAsync applies the same count against MaximumInstances.
                c.MonitorDevicesInUse = settings.Devices.Count(
                    d => d?.DeviceDescriptor?.DeviceTypeID == MonitorDeviceTypeId);
            }
            // The two add paths are probed independently, so a SimHub with both reports both, and
            // ChoosePath prefers the internal one.
            c.InternalAdd = FindAddNewDevice() != null;
            if (!c.InternalAdd)
            {
                c.Problems.Add(
                    "internal AddNewDevice(FrameworkElement, DeviceDescriptor, Action<DeviceInstance>) not found");
            }
            var missing = new List<string>();
            c.PublicAdd = PublicAddAvailable(missing);
            if (!c.PublicAdd)
            {
                c.Problems.Add("the public add is missing " + string.Join(", ", missing));
            }
            // The open state and "Show it now" both need the device's own declared Settings
            // property. Its absence is listed as a problem, but it does not block creating
            // devices.
            c.OpenState = DashSettingsProperty() != null;
            if (!c.OpenState)
            {
                c.Problems.Add("a monitor device's live settings are not readable "
                    + "(open state, Show it now)");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProbeDashStudio(DashCapabilities c)
        {
            GraphicalDashPluginListModel settings = GraphicalDashPlugin.GetSettings();
            c.DashList = settings?.Items != null;
            if (!c.DashList)
            {
                c.Problems.Add("Dash Studio's dashboard list is not available");
            }
            // DefaultRenderer stays null when the settings or their global window settings are
            // missing.
            c.DefaultRenderer = settings?.GlobalDashWindowSettings?.DefaultRenderMode.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProbeFonts(DashCapabilities c)
        {
            // Only the method's presence is checked here; the probe refreshes nothing.
            c.RefreshFonts = RefreshFontsMethod() != null;
            if (!c.RefreshFonts)
            {
                c.Problems.Add("Dash Studio's FontHelper.RefreshFonts() not found: "
                    + "new fonts wait for a SimHub restart");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool PublicAddAvailable(List<string> missing)
        {
            // Only presence is checked: Factory must be a public instance property, and the
            // methods are matched by name alone, whatever their parameters.
            Need(missing, typeof(DeviceDescriptor).GetProperty("Factory", BindingFlags.Public | BindingFlags.Instance) != null,
                "DeviceDescriptor.Factory");
            Need(missing, HasPublic(typeof(DeviceInstance), "LoadDefaultSettings"), "DeviceInstance.LoadDefaultSettings");
            Need(missing, HasPublic(typeof(DeviceDescriptor), "EnsureForcedSettings"), "DeviceDescriptor.EnsureForcedSettings");
            Need(missing, HasPublic(typeof(DeviceInstance), "Init"), "DeviceInstance.Init");
            Need(missing, HasPublic(typeof(DeviceDescriptor), "AfterCreating"), "DeviceDescriptor.AfterCreating");
            Need(missing, typeof(DevicesPluginSettings).GetProperty("Devices", BindingFlags.Public | BindingFlags.Instance) != null,
                "DevicesPluginSettings.Devices");
            return missing.Count == 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool WindowsAvailable(List<string> problems)
        {
            var missing = new List<string>();
            // Both EditorModel methods are matched as public statics by name only, and the four
            // run parameters by public property name.
            Need(missing, typeof(EditorModel).GetMethods(BindingFlags.Public | BindingFlags.Static).Any(m => m.Name == "LoadFromFile"),
                "EditorModel.LoadFromFile");
            Need(missing, typeof(EditorModel).GetMethods(BindingFlags.Public | BindingFlags.Static).Any(m => m.Name == "CreateDashboardWindow"),
                "EditorModel.CreateDashboardWindow");
            foreach (string name in new[] { "IsAutoStart", "TargetScreen", "CloseOnMonitorLoss", "TopMost" })
            {
                Need(missing, typeof(DashboardRunParameters).GetProperty(name) != null,
                    "DashboardRunParameters." + name);
            }
            if (missing.Count > 0)
            {
                problems.Add("dashboard windows: missing " + string.Join(", ", missing));
            }
            // Missing members go into problems as one line and answer false; nothing is added when
            // all of them are present.
            return missing.Count == 0;
        }

        #endregion

        #region Screens

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IReadOnlyList<MonitorInfo> ScreensCore()
        {
            // Listing the screens also subscribes to layout changes, once, in case the probe never
            // ran or its hook part failed.
            HookScreens();
            List<Monitor> monitors = Attached();
            if (monitors == null)
            {
                return null;
            }
            // Ordered left to right, then top to bottom, by each screen's top-left corner. Screens
            // at X -1920, 0 and 1920 are listed in that order, and two screens stacked at X 0 list
            // Y 0 before Y 1080.
            return monitors.OrderBy(m => m.Bounds.X).ThenBy(m => m.Bounds.Y).Select(ToInfo).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SaveScreenCore(MonitorInfo screen)
        {
            // A null screen or key finds no monitor, so the answer is null rather than a failure.
            Monitor monitor = AttachedByKey(screen?.Key);
            // The saved form is SimHub's MonitorChoice, the same shape ApplySettings writes to
            // TargetMonitor, so either can be read back through ToObject<MonitorChoice>.
            return monitor == null
                ? null
                : JToken.FromObject(new MonitorChoice().SetMonitor(monitor)).ToString(Formatting.None);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static MonitorInfo FindScreenCore(string savedScreen)
        {
            if (string.IsNullOrWhiteSpace(savedScreen))
            {
                return null;
            }
            // Text that is not JSON throws; Guard turns that into the find-screen failure, which
            // also answers null.
            Monitor monitor = JToken.Parse(savedScreen).ToObject<MonitorChoice>()?.GetMonitor();
            return monitor == null ? null : ToInfo(monitor);
        }

        /// <summary>
        /// Subscribes to SimHub's monitor watcher (<see cref="MonitorHelper.Instance"/>) once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HookScreens()
        {
            lock (_hookLock)
            {
                // Dispose sets the flag before it takes this lock to unhook. A hook racing with
                // Dispose therefore either subscribes first and is removed, or sees the flag and
                // does nothing.
                if (_layoutHandler != null || _disposed)
                {
                    return;
                }
                var handler = new EventHandler<EventArgs>((sender, e) =>
                {
                    // The event is read once into a local, so a listener removed meanwhile cannot
                    // empty it between the check and the call.
                    EventHandler handlers = ScreensChanged;
                    if (handlers == null)
                    {
                        return;
                    }
                    // A throwing listener is logged and swallowed here, so its exception does not
                    // propagate into SimHub's monitor watcher.
                    try
                    {
                        handlers(this, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        Warn("Dashboards: a screens listener failed: " + ex.Message);
                    }
                });
                MonitorHelper.Instance.LayoutChanged += handler;
                // Stored after subscribing and under the lock, so any later caller returns at the
                // check above.
                _layoutHandler = handler;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UnhookScreens()
        {
            lock (_hookLock)
            {
                // Cleared before unsubscribing, so a later HookScreens call, before Dispose, can
                // subscribe again.
                EventHandler<EventArgs> handler = _layoutHandler;
                _layoutHandler = null;
                if (handler != null)
                {
                    MonitorHelper.Instance.LayoutChanged -= handler;
                }
            }
        }

        #endregion

        #region Creating, reading, removing and patching devices

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DashListing DescribeCore(string code)
        {
            // The listing always carries the code. Listed false with no Error means the list was
            // readable but holds no such code.
            var d = new DashListing { Code = code };
            if (GraphicalDashPlugin.GetSettings()?.Items == null)
            {
                d.Error = "Dash Studio's dashboard list is not available";
                return d;
            }
            GraphicalDashItem item = FindItem(code);
            if (item == null)
            {
                return d;
            }
            d.Listed = true;
            // The item's path is made absolute against the current directory.
            d.Path = Path.GetFullPath(item.Path);
            d.Title = item.Metadata?.Title;
            d.Author = item.Metadata?.Author;
            // Version is empty rather than null when there is no metadata or no version in it.
            d.Version = item.Metadata?.DashboardVersion ?? string.Empty;
            GraphicalDashPluginParameters parameters = item.Parameters;
            // RenderMode is the stored choice, and Renderer is what GetRenderMode() answers for
            // these parameters; both stay null without parameters.
            d.RenderMode = parameters?.RenderMode.ToString();
            d.Renderer = parameters?.GetRenderMode().ToString();
            return d;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DashResult RefreshFontsCore()
        {
            MethodInfo method = RefreshFontsMethod();
            if (method == null)
            {
                return DashResult.Fail(
                    "simhub-changed",
                    "Dash Studio's FontHelper.RefreshFonts() not found: new fonts wait for a SimHub restart");
            }
            // Invoked as a static with no arguments. A throw inside it arrives wrapped, and Guard
            // reports it as simhub-threw.
            method.Invoke(null, null);
            return DashResult.Done("SimHub refreshed its fonts");
        }

        /// <summary>
        /// Switches the dashboard to the HTML renderer, and only when it is left on the default one;
        /// Dash Studio's plugin then saves its settings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DashResult PinHtmlCore(string code)
        {
            GraphicalDashItem item = FindItem(code);
            if (item == null)
            {
                return DashResult.Fail("not-listed", "Dash Studio does not list \"" + code + "\"");
            }
            GraphicalDashPluginParameters parameters = item.Parameters;
            // Any renderer other than Default counts as a deliberate pick and is left alone,
            // answering success. Calling this again after a pin therefore answers "left on HTML".
            if (parameters.RenderMode != DashRenderMode.Default)
            {
                return DashResult.Done("left on " + parameters.RenderMode + " (picked in Dash Studio)");
            }
            // Checked before the parameters are changed, so nothing changes in memory when there
            // is no plugin to save it.
            GraphicalDashPlugin plugin = _pm?.GetPlugin<GraphicalDashPlugin>();
            if (plugin == null)
            {
                return DashResult.Fail(
                    "simhub-changed", "Dash Studio's plugin was not found, so a pin could not be saved");
            }
            parameters.RenderMode = DashRenderMode.HTML;
            plugin.SaveSettings();
            Log("Dashboards: \"" + code + "\" pinned to the HTML renderer");
            return DashResult.Done("pinned to the HTML renderer");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IReadOnlyList<DashDevice> DevicesCore(HashSet<Guid> ids)
        {
            // Null when the Devices plugin is off or not started, which the devices call passes
            // on, like its failure answer.
            DevicesPluginSettings settings = DevicesSettings();
            if (settings == null)
            {
                return null;
            }
            // Devices come out in the device list's order, not in the order of the ids asked for.
            return settings.Devices
                .Where(d => d != null && ids.Contains(d.InstanceId))
                .Select(DescribeDevice)
                .ToList();
        }

        /// <summary>
        /// Adds a device of <see cref="MonitorDeviceTypeId"/>; its id, name, state and settings
        /// (dashboard, screen and start) are set before it joins the device list. The internal add is
        /// used when it is there, SimHub's public add path otherwise; the result names whichever ran.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<DashResult> CreateCoreAsync(DashDeviceSpec spec)
        {
            // The spec's rules are checked before SimHub is touched. Then the device plugin, an
            // unused id, the monitor descriptor, the instance limit and an attached screen are
            // each checked in turn, and each failure answers before anything is added.
            DashResult clash = CheckSpec(spec);
            if (clash != null)
            {
                return clash;
            }
            if (_forceFallback)
            {
                return DashResult.Fail(
                    "fallback-forced", "devices are not used: the fallback is forced (Debug)");
            }
            DevicesPlugin plugin = _pm?.GetPlugin<DevicesPlugin>();
            DevicesPluginSettings settings = plugin?.DevicesPluginSettings;
            if (settings == null)
            {
                return DashResult.Fail("devices-unavailable", plugin == null
                    ? "SimHub's Devices plugin is off"
                    : "SimHub's Devices plugin has not started yet");
            }
            if (FindDevice(settings, spec.Id) != null)
            {
                return DashResult.Fail("exists", "SimHub already has a device with this id");
            }
            DeviceDescriptor descriptor = MonitorDescriptor(settings);
            if (descriptor == null)
            {
                return DashResult.Fail("simhub-changed", "no device type " + MonitorDeviceTypeId);
            }
            // Example: with a limit of 4 and four monitor devices already there, the create
            // answers "limit" without calling SimHub. The internal add can still refuse later,
            // which the null instance check below reports.
            int existing = settings.Devices.Count(d => d?.DeviceDescriptor?.DeviceTypeID == MonitorDeviceTypeId);
            if (existing >= descriptor.MaximumInstances)
            {
                return DashResult.Fail(
                    "limit", "SimHub already has " + existing + " monitor devices, its limit");
            }
            Monitor monitor = AttachedByKey(spec.Screen.Key);
            if (monitor == null)
            {
                return DashResult.Fail("no-screen", spec.Screen.Key + " is not attached");
            }

            // The screen is turned into its settings form once, before the add, so the callback
            // only copies it in.
            JToken target = JToken.FromObject(new MonitorChoice().SetMonitor(monitor));
            string patchError = null;
            // Taken before the add, which moves the selection, so RestoreSelection can put it
            // back.
            Guid? selected = settings.SelectedDeviceInstanceID;
            // Runs on the new instance before it joins the list. It stamps the caller's id, name
            // and state, then patches the settings.
            var beforeAdding = new Action<DeviceInstance>(device =>
            {
                try
                {
                    device.InstanceId = spec.Id;
                    device.CustomName = spec.Name;
                    device.Enabled = spec.Enabled;
                    ApplySettings(device, spec.Code, target, spec.Start, spec.OpenWhen);
                }
                catch (Exception ex)
                {
                    // The message is kept so the catch below can tell this throw from SimHub's
                    // own. It is then rethrown, so the throw still reaches the add that called the
                    // callback.
                    patchError = ex.Message;
                    throw;
                }
            });

            string path = "internal";
            DeviceInstance instance;
            MethodInfo method = FindAddNewDevice();
            // The FrameworkElement argument is passed as null. A missing method, or one answering
            // anything but a Task<DeviceInstance>, leaves addTask null, and the public path below
            // runs instead.
            var addTask = method?.Invoke(settings, new object[] { null, descriptor, beforeAdding })
                as Task<DeviceInstance>;
            if (addTask != null)
            {
                // Awaited, so an exception inside the add is not lost.
                try
                {
                    // TypeLoadException and MissingMemberException skip the catch below through
                    // its filter, and reach Guard, which names them simhub-changed.
                    instance = await addTask;
                }
                catch (Exception ex) when (
                    !(ex is TypeLoadException) && !(ex is MissingMemberException))
                {
                    // A throw from our own settings patch is told apart from SimHub's add throwing.
                    if (patchError != null)
                    {
                        return DashResult.Fail(
                            "simhub-changed", "the device's settings could not be set: " + patchError);
                    }
                    // Whether the device ended up in the list anyway is added to the message,
                    // since a second create with this id would then answer "exists".
                    return DashResult.Fail(
                        "simhub-threw", "SimHub's internal add threw " + ex.GetType().Name + ": " + ex.Message
                            + (FindDevice(settings, spec.Id) != null ? " (the device was added anyway)" : string.Empty));
                }
                // A null instance from the internal add is read as SimHub refusing at its limit.
                if (instance == null)
                {
                    return DashResult.Fail(
                        "limit", "SimHub refused to add the device (its limit is " + descriptor.MaximumInstances + " monitor devices)");
                }
            }
            else
            {
                // A device with this id already in the list means the odd-shaped call did add it.
                // The public path would then add a second instance with the same id.
                if (FindDevice(settings, spec.Id) != null)
                {
                    return DashResult.Fail(
                        "simhub-changed", "SimHub's internal add answered in an unexpected shape, but added the device");
                }
                Log("Dashboards: SimHub's internal add is "
                    + (method == null ? "missing" : "not the expected shape") + ", using the public path");
                path = "public";
                // A throw here, including one from beforeAdding, is not caught in this method and
                // reaches Guard; the instance is then not in the list.
                instance = AddPublic(settings, descriptor, _pm, beforeAdding);
            }

            // Runs on both paths once the instance exists. The name and state are set again
            // afterwards, so whatever AfterCreating did to them, the spec's values are the ones
            // saved.
            descriptor.AfterCreating(instance);
            if (!string.Equals(instance.CustomName, spec.Name, StringComparison.Ordinal))
            {
                instance.CustomName = spec.Name;
            }
            instance.Enabled = spec.Enabled;
            RestoreSelection(settings, selected);

            // Saved last, after the selection is restored, so the saved settings hold the caller's
            // name and state and the old selection.
            plugin.SaveSettings();
            Log(string.Format(
                "Dashboards: added \"{0}\" showing \"{1}\" on {2}, opens {3}{4}, via the {5} path",
                spec.Name, spec.Code, DashScreenId.Describe(spec.Screen), StartText(spec.Start),
                spec.Enabled ? string.Empty : " (off)", path));
            return DashResult.Done("added via the " + path + " path");
        }

        /// <summary>
        /// SimHub's public add of a new device: the descriptor's factory, then
        /// <see cref="DeviceInstance.LoadDefaultSettings"/>, then
        /// <see cref="DeviceDescriptor.EnsureForcedSettings"/>, then <c>Init</c>, and last - once the
        /// caller has set the id, name and settings - the instance is added to the plugin's device list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DeviceInstance AddPublic(
            DevicesPluginSettings settings, DeviceDescriptor descriptor, PluginManager pm,
            Action<DeviceInstance> beforeAdding)
        {
            DeviceInstance instance = descriptor.Factory();
            instance.DeviceDescriptor = descriptor;
            // Enabled starts true here; beforeAdding then sets the spec's own state.
            instance.Enabled = true;
            instance.LoadDefaultSettings();
            descriptor.EnsureForcedSettings(instance);
            // Init runs before beforeAdding, so the settings patch lands on a device that has
            // already loaded its defaults and forced settings.
            instance.Init(pm);
            beforeAdding(instance);
            // Added last, so the device list never holds this instance without its id, name and
            // settings.
            settings.Devices.Add(instance);
            return instance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<DashResult> UpdateCoreAsync(DashDeviceSpec spec)
        {
            // Uses the same spec rules as create. A missing id answers "missing" instead of
            // creating the device, and the screen must be attached now.
            DashResult clash = CheckSpec(spec);
            if (clash != null)
            {
                return clash;
            }
            DevicesPlugin plugin = _pm?.GetPlugin<DevicesPlugin>();
            DevicesPluginSettings settings = plugin?.DevicesPluginSettings;
            if (settings == null)
            {
                return DashResult.Fail("devices-unavailable", plugin == null
                    ? "SimHub's Devices plugin is off"
                    : "SimHub's Devices plugin has not started yet");
            }
            DeviceInstance device = FindDevice(settings, spec.Id);
            if (device == null)
            {
                return DashResult.Fail("missing", "SimHub has no device with this id");
            }
            DashMonitorDevice dash = AsDash(device);
            if (dash == null)
            {
                return DashResult.Fail("not-a-monitor-device", "the device with this id is not a monitor device");
            }
            Monitor monitor = AttachedByKey(spec.Screen.Key);
            if (monitor == null)
            {
                return DashResult.Fail("no-screen", spec.Screen.Key + " is not attached");
            }
            // The comparisons below read this JSON; ApplySettings calls GetSettings again before
            // it writes.
            JObject json = dash.GetSettings(false, false) as JObject;
            if (json == null)
            {
                return DashResult.Fail("simhub-changed", "the device's settings are not a JSON object");
            }

            var changes = new List<string>();
            // Compared ordinally, so a code that differs only in case counts as a change.
            if (!string.Equals((string)json["Dashboard"], spec.Code, StringComparison.Ordinal))
            {
                changes.Add("dashboard");
            }
            DashStartMode? savedStart = ReadEnum<DashStartMode>(json["StartMode"]);
            DashStartMode wantedStart = StartMode(spec.Start);
            // Example: a saved ComputedCondition with a spec of OnTrack and the same expression is
            // unchanged. The same mode with another expression, or a missing or unreadable
            // StartMode, counts as a start change. For Game and SimHub the saved expression is
            // ignored.
            bool startChanged =
                !(savedStart == wantedStart)
                || (spec.Start == DashStart.OnTrack
                    && !string.Equals(
                        (string)(json["ComputedOpeningCondition"] as JObject)?["Expression"],
                        spec.OpenWhen, StringComparison.Ordinal));
            if (startChanged)
            {
                changes.Add("start");
            }
            TargetLocationMode? savedByScreen = ReadEnum<TargetLocationMode>(json["TargetLocationMode"]);
            bool wasByScreen = savedByScreen == TargetLocationMode.Monitor;
            Monitor current = CurrentMonitor(dash, json);
            // A device saved with a location mode other than Monitor counts as moved, even when it
            // already shows on the wanted screen. Device names are compared ignoring case, so
            // DISPLAY2 and display2 are the same screen.
            bool screenChanged = !wasByScreen
                || current == null
                || !string.Equals(current.DeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase);
            if (screenChanged)
            {
                changes.Add("screen");
            }
            bool renamed = !string.Equals(device.CustomName, spec.Name, StringComparison.Ordinal);
            bool enabledChanged = device.Enabled != spec.Enabled;
            // When nothing changed, the call answers without patching or saving.
            if (changes.Count == 0 && !renamed && !enabledChanged)
            {
                return DashResult.Done("unchanged");
            }
            // A rename or a switch alone never rewrites the settings JSON.
            if (changes.Count > 0)
            {
                // Patching the device's own settings keeps what the addon never sets: its palette, its
                // images and every widget's anchor - a blank reset would erase the dashboard.
                ApplySettings(
                    device, spec.Code, JToken.FromObject(new MonitorChoice().SetMonitor(monitor)),
                    spec.Start, spec.OpenWhen);
            }
            if (renamed)
            {
                device.CustomName = spec.Name;
                changes.Add("name");
            }
            // The open dashboard keeps the screen it already ran on: when the screen is what changed,
            // the device is switched off and on again, so it restarts with the saved screen.
            if (screenChanged && device.Enabled && spec.Enabled)
            {
                device.Enabled = false;
                // The gate is still held, and the delay resumes on the dispatcher because no
                // ConfigureAwait(false) drops the captured context. The device is then looked up
                // again, since the list may have changed during the pause.
                await Task.Delay(ReopenDelayMs);
                device = FindDevice(settings, spec.Id);
                if (device == null)
                {
                    return DashResult.Fail("missing", "the device was removed during the update");
                }
            }
            if (enabledChanged)
            {
                changes.Add(spec.Enabled ? "switched on" : "switched off");
            }
            // Sets the final state in every case. It switches the cycled device back on, applies a
            // requested switch, or sets an unchanged state again.
            device.Enabled = spec.Enabled;
            plugin.SaveSettings();
            // Example: a new screen plus a rename answers "updated: screen, name"; the off-and-on
            // cycle itself is not listed.
            string done = string.Join(", ", changes);
            Log(string.Format(
                "Dashboards: updated \"{0}\" ({1}): \"{2}\" on {3}, opens {4}",
                spec.Name, done, spec.Code, DashScreenId.Describe(spec.Screen), StartText(spec.Start)));
            return DashResult.Done("updated: " + done);
        }

        /// <summary>
        /// Switching a device is SimHub's own <c>Enabled</c> setter, and the plugin saves its settings
        /// afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DashResult SetEnabledCore(Guid id, bool enabled)
        {
            DevicesPlugin plugin = _pm?.GetPlugin<DevicesPlugin>();
            DevicesPluginSettings settings = plugin?.DevicesPluginSettings;
            if (settings == null)
            {
                return DashResult.Fail("devices-unavailable",
                    "SimHub's Devices plugin is off or has not started yet");
            }
            DeviceInstance device = FindDevice(settings, id);
            if (device == null)
            {
                return DashResult.Fail("missing", "SimHub has no device with this id");
            }
            // A device already in the wanted state is answered as done, without touching SimHub or
            // saving.
            if (device.Enabled == enabled)
            {
                return DashResult.Done(enabled ? "already on" : "already off");
            }
            device.Enabled = enabled;
            plugin.SaveSettings();
            Log("Dashboards: \"" + device.CustomName + "\" switched " + (enabled ? "on" : "off"));
            return DashResult.Done(enabled ? "switched on" : "switched off");
        }

        /// <summary>
        /// Drops the instance from the device list, runs <c>EndExtensions</c> and <c>End</c> for it,
        /// and clears the selection when it was pointing at the instance; then the plugin is saved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DashResult RemoveCore(Guid id)
        {
            DevicesPlugin plugin = _pm?.GetPlugin<DevicesPlugin>();
            DevicesPluginSettings settings = plugin?.DevicesPluginSettings;
            if (settings == null)
            {
                return DashResult.Fail("devices-unavailable",
                    "SimHub's Devices plugin is off or has not started yet");
            }
            DeviceInstance device = FindDevice(settings, id);
            if (device == null)
            {
                // Removing an absent device counts as done, so a repeated remove answers done
                // again.
                return DashResult.Done("not there");
            }
            string name = device.CustomName;
            // Read before the removal, while the id still names a listed device.
            bool selected = settings.SelectedDeviceInstanceID == id;
            // The device leaves the list first; its extensions and then the device itself are
            // ended afterwards.
            settings.Devices.Remove(device);
            device.EndExtensions(_pm);
            device.End();
            if (selected)
            {
                settings.SelectedDeviceInstance = null;
            }
            plugin.SaveSettings();
            // The folder check only reports and deletes nothing. The folder looked for is the
            // devices folder plus the id in Guid's default hyphenated form.
            bool gone = !Directory.Exists(Path.GetFullPath(Path.Combine(DevicesFolder, id.ToString())));
            Log("Dashboards: removed \"" + name + "\"" + (gone ? string.Empty : " (its folder is still there)"));
            return DashResult.Done(gone ? "removed" : "removed, but its folder is still there");
        }

        /// <summary>
        /// An already-open dashboard is not restarted by a settings save, so the one way to see a
        /// changed dashboard immediately is to restart it in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DashResult ShowNowCore(Guid id)
        {
            DevicesPluginSettings settings = DevicesSettings();
            if (settings == null)
            {
                return DashResult.Fail("devices-unavailable",
                    "SimHub's Devices plugin is off or has not started yet");
            }
            DeviceInstance device = FindDevice(settings, id);
            if (device == null)
            {
                return DashResult.Fail("missing", "SimHub has no device with this id");
            }
            // A switched-off device is refused before its live settings are touched.
            if (!device.Enabled)
            {
                return DashResult.Fail("disabled", "the device is switched off");
            }
            DashMonitorDevice dash = AsDash(device);
            if (dash == null)
            {
                return DashResult.Fail("not-a-monitor-device", "the device with this id is not a monitor device");
            }
            DashMonitorSettings live = DashSettings(dash);
            if (live == null)
            {
                return DashResult.Fail(
                    "simhub-changed", "the device's live settings are not readable");
            }
            // ReOpen and then ForceOpen, in that order, on the live settings. The answer only says
            // SimHub was asked, not that a window opened.
            live.ReOpen();
            live.ForceOpen();
            return DashResult.Done("asked SimHub to open it now");
        }

        #endregion

        #region Our own windows

        /// <summary>
        /// Runs Dash Studio's window for a dashboard on a screen, without a monitor device:
        /// <c>EditorModel.LoadFromFile</c> loads the dashboard and <c>EditorModel.CreateDashboardWindow</c>
        /// creates the window, auto-started and top-most on the target screen, closing when that
        /// screen is lost.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DashResult OpenWindowCore(string key, string code, MonitorInfo screen)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(code))
            {
                return DashResult.Fail("bad-spec", "a window needs a key and a dashboard code");
            }
            OwnWindow open;
            // A key whose window has closed may be reused; only a key with an open window is
            // refused.
            if (_windows.TryGetValue(key, out open) && open.Info.Open)
            {
                return DashResult.Fail("already-open", "window \"" + key + "\" is already open");
            }
            GraphicalDashItem item = FindItem(code);
            if (item == null)
            {
                return DashResult.Fail("not-listed", "Dash Studio does not list \"" + code + "\"");
            }
            // With a null screen, the failure message reads "no screen is not attached".
            Monitor monitor = AttachedByKey(screen?.Key);
            if (monitor == null)
            {
                return DashResult.Fail(
                    "no-screen", (screen?.Key ?? "no screen") + " is not attached");
            }
            // The dashboard file is loaded from the listed item's path, and the window targets the
            // attached monitor found above.
            DashWindowController controller = EditorModel.CreateDashboardWindow(
                EditorModel.LoadFromFile(item.Path, false, null),
                new DashboardRunParameters
                {
                    IsAutoStart = true,
                    TargetScreen = monitor,
                    CloseOnMonitorLoss = true,
                    TopMost = true
                });

            var window = new OwnWindow
            {
                Controller = controller,
                Info = new DashWindow
                {
                    Key = key,
                    Code = code,
                    ScreenKey = monitor.DeviceName,
                    Open = true
                }
            };
            // Closes the plugin's side too, whoever closes it: the addon's own Close, Dispose with the
            // plugin, or Dash Studio (a screen loss).
            controller.Closed += (c, reason) => OnOwnWindowClosed(window, reason.ToString());
            // The Closed handler is attached before Show, so a window that closes straight away
            // still marks its entry closed.
            controller.Show();
            // Overwrites any closed window left under the same key.
            _windows[key] = window;
            PublishWindows();
            Log("Dashboards: opened \"" + code + "\" in our own window on " + monitor.DeviceName);
            return DashResult.Done("opened on " + monitor.DeviceName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private DashResult CloseWindowCore(string key)
        {
            OwnWindow window;
            // An unknown key, a null key or a closed window all answer "not open" as done.
            if (key == null || !_windows.TryGetValue(key, out window) || !window.Info.Open)
            {
                return DashResult.Done("not open");
            }
            // Only asks the controller to close. The entry is marked closed and republished when
            // its Closed event runs OnOwnWindowClosed.
            CloseController(window.Controller);
            return DashResult.Done("closed");
        }

        private void OnOwnWindowClosed(OwnWindow window, string reason)
        {
            // The controller is dropped, so a later close finds nothing to close.
            window.Controller = null;
            window.Info.Open = false;
            window.Info.ClosedBecause = reason;
            PublishWindows();
            Log("Dashboards: our window \"" + window.Info.Key + "\" closed (" + reason + ")");
        }

        private void CloseAllWindows()
        {
            // The open windows are copied into a list first, because each close runs
            // OnOwnWindowClosed during the loop. A failing close is logged and the rest still
            // close.
            foreach (OwnWindow window in _windows.Values.Where(w => w.Info.Open).ToList())
            {
                try
                {
                    CloseController(window.Controller);
                }
                catch (Exception ex)
                {
                    Warn("Dashboards: could not close our window \"" + window.Info.Key + "\": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A null controller, or one of another type, is ignored. The cast happens inside this
        /// out-of-line method, so OwnWindow can hold the controller as object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CloseController(object controller)
        {
            (controller as DashWindowController)?.Close();
        }

        /// <summary>
        /// A fresh copy of every window's state, published whenever a window opens or closes.
        /// </summary>
        private void PublishWindows()
        {
            // Each entry is copied, so the published array does not change when OnOwnWindowClosed
            // later edits Info.
            _windowSnapshot = _windows.Values.Select(w => w.Info.Copy()).ToArray();
        }

        /// <summary>
        /// One window this adapter opened: its controller while open (null after) and its state,
        /// which OnOwnWindowClosed updates in place.
        /// </summary>
        private sealed class OwnWindow
        {
            public object Controller;
            public DashWindow Info;
        }

        #endregion

        #region SimHub internals

        [MethodImpl(MethodImplOptions.NoInlining)]
        private DevicesPluginSettings DevicesSettings()
        {
            return _pm?.GetPlugin<DevicesPlugin>()?.DevicesPluginSettings;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DeviceDescriptor MonitorDescriptor(DevicesPluginSettings settings)
        {
            // Null descriptors answer null, which callers report as the monitor device type being
            // missing.
            IReadOnlyList<DeviceDescriptor> descriptors = settings.DeviceDescriptors;
            if (descriptors == null)
            {
                return null;
            }
            return descriptors.FirstOrDefault(d => d.DeviceTypeID == MonitorDeviceTypeId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DeviceInstance FindDevice(DevicesPluginSettings settings, Guid id)
        {
            // Null entries in the list are skipped, and the first instance with the id wins.
            return settings.Devices.FirstOrDefault(d => d != null && d.InstanceId == id);
        }

        /// <summary>
        /// Puts back what was selected before the add, if the add moved the selection: SimHub selects
        /// the new device, which is right for a user's add, and wrong for ours.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RestoreSelection(DevicesPluginSettings settings, Guid? selected)
        {
            // Example: nothing was selected before and SimHub selected the new device, so the
            // selection goes back to null. A previously selected device that is no longer listed
            // also leaves the selection null.
            if (settings.SelectedDeviceInstanceID == selected)
            {
                return;
            }
            settings.SelectedDeviceInstance = selected == null ? null : FindDevice(settings, selected.Value);
        }

        /// <summary>
        /// SimHub's own <c>AddNewDevice(FrameworkElement, DeviceDescriptor, Action&lt;DeviceInstance&gt;)</c>,
        /// public or not.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static MethodInfo FindAddNewDevice()
        {
            // The parameter types must match exactly. Any other signature answers null, and create
            // then takes the public path.
            return typeof(DevicesPluginSettings).GetMethod(
                "AddNewDevice", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(FrameworkElement), typeof(DeviceDescriptor), typeof(Action<DeviceInstance>) },
                null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DashMonitorDevice AsDash(DeviceInstance device)
        {
            // A device that is not itself a monitor device is searched through GetInstances, and
            // the first monitor device among them is used.
            if (device is DashMonitorDevice found)
            {
                return found;
            }
            IEnumerable<DeviceInstance> instances = device?.GetInstances();
            return instances == null ? null : instances.OfType<DashMonitorDevice>().FirstOrDefault();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PropertyInfo DashSettingsProperty()
        {
            // DeclaredOnly: a Settings property inherited from a base type is not taken.
            return typeof(DashMonitorDevice).GetProperty("Settings",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DashMonitorSettings DashSettings(DashMonitorDevice dash)
        {
            // Null when the property is missing, unset or of another type; callers treat that as
            // live settings not being readable.
            return DashSettingsProperty()?.GetValue(dash, null) as DashMonitorSettings;
        }

        /// <summary>
        /// Where the dashboard is running now, the live settings first, and the saved screen when there
        /// are no live settings to ask.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Monitor CurrentMonitor(DashMonitorDevice dash, JObject json)
        {
            DashMonitorSettings live = DashSettings(dash);
            if (live != null)
            {
                // Live settings answer alone, even when their TargetMonitor is null. The saved
                // JSON is read only when there are no live settings.
                return live.TargetMonitor?.GetMonitor();
            }
            JToken saved = json["TargetMonitor"];
            return saved != null && saved.Type == JTokenType.Object
                ? saved.ToObject<MonitorChoice>()?.GetMonitor()
                : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DashDevice DescribeDevice(DeviceInstance device)
        {
            // The name falls back to the device's MainDisplayName when it has no custom name.
            var d = new DashDevice
            {
                Id = device.InstanceId,
                Name = string.IsNullOrEmpty(device.CustomName) ? device.MainDisplayName : device.CustomName,
                Enabled = device.Enabled,
                State = device.CurrentDeviceState.ToString()
            };
            DashMonitorDevice dash = AsDash(device);
            if (dash == null)
            {
                return d;
            }
            d.IsMonitorDevice = true;
            JObject json = dash.GetSettings(false, false) as JObject;
            if (json != null)
            {
                d.Code = (string)json["Dashboard"];
                DashStartMode? savedStart = ReadEnum<DashStartMode>(json["StartMode"]);
                d.StartMode = savedStart?.ToString();
                d.OpenWhen = savedStart == DashStartMode.ComputedCondition
                    ? (string)(json["ComputedOpeningCondition"] as JObject)?["Expression"]
                    : null;
                // Example: GameStarting gives Game and GameStarted gives SimHub. ComputedCondition
                // with an expression containing Dashboards.OnTrack gives OnTrack. Any other
                // expression, another mode, or no readable mode gives Other.
                d.Start = savedStart == DashStartMode.GameStarting
                    ? DashStart.Game
                    : savedStart == DashStartMode.GameStarted
                        ? DashStart.SimHub
                        : savedStart == DashStartMode.ComputedCondition
                            && d.OpenWhen != null && d.OpenWhen.IndexOf("Dashboards.OnTrack", StringComparison.Ordinal) >= 0
                                ? DashStart.OnTrack
                                // An expression that is not the addon's own says "change it in Dash Studio".
                                : DashStart.Other;
                d.ByScreen = ReadEnum<TargetLocationMode>(json["TargetLocationMode"]) == TargetLocationMode.Monitor;
                // The saved screen is kept as compact JSON, the same form SaveScreenAsync answers.
                d.SavedScreen = json["TargetMonitor"]?.ToString(Formatting.None);
            }
            DashMonitorSettings running = DashSettings(dash);
            // Open stays null when the live settings cannot be read, telling "unknown" apart from
            // "closed".
            d.Open = running?.IsRunning;
            // The screen comes from the live settings first; with no settings JSON it is left
            // null.
            Monitor monitor = json == null ? null : CurrentMonitor(dash, json);
            d.Screen = monitor == null ? null : ToInfo(monitor);
            return d;
        }

        /// <summary>
        /// Patches a device's settings without touching the palette, the images or anything else
        /// there is: only the dashboard, the screen, and how the dashboard starts
        /// (<see cref="StartMode"/>, and the opening expression for "on track") are set. The settings
        /// go back through the device's own <c>SetSettings</c>.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplySettings(
            DeviceInstance device,
            string code,
            JToken target,
            DashStart start,
            string openWhen)
        {
            // All three checks below throw before anything is written back, so a device is either
            // fully patched or left as it was.
            DashMonitorDevice dash = AsDash(device);
            if (dash == null)
            {
                throw new InvalidOperationException(
                    "the descriptor made a " + device.GetType().Name + ", not a DashMonitorDevice");
            }
            if (!(dash.GetSettings(false, false) is JObject json))
            {
                throw new InvalidOperationException("the device's settings are not a JSON object");
            }
            // Example: settings holding Dashboard, TargetLocationMode and TargetMonitor but no
            // StartMode throw an error naming StartMode, and nothing is set.
            List<string> missing = PatchedKeys.Where(k => json.Property(k) == null).ToList();
            if (missing.Count > 0)
            {
                throw new InvalidOperationException(
                    "its settings JSON has no " + string.Join(", ", missing) + ": SimHub changed the shape");
            }
            json["Dashboard"] = code;
            SetEnum(json, "TargetLocationMode", typeof(TargetLocationMode), TargetLocationMode.Monitor.ToString());
            // A deep copy goes in, so the caller's token does not become part of this JSON.
            json["TargetMonitor"] = target.DeepClone();
            SetEnum(json, "StartMode", typeof(DashStartMode), StartMode(start).ToString());
            // For Game and SimHub, the stored opening condition is left as it is.
            if (start == DashStart.OnTrack)
            {
                // The opening condition is set together with its interpreter, so the expression is
                // read the way it is written.
                var node = json["ComputedOpeningCondition"] as JObject ?? new JObject();
                node["Expression"] = openWhen;
                node["Interpreter"] = 0;
                json["ComputedOpeningCondition"] = node;
            }
            // Written back in one call, only after every key has been set.
            dash.SetSettings(json, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DashStartMode StartMode(DashStart start)
        {
            switch (start)
            {
                case DashStart.Game:
                    return DashStartMode.GameStarting;
                case DashStart.SimHub:
                    return DashStartMode.GameStarted;
                case DashStart.OnTrack:
                    return DashStartMode.ComputedCondition;
                default:
                    // The spec check turns any other value away as "bad-spec".
                    throw new ArgumentOutOfRangeException(
                        "start", start, "the page sets Game, SimHub or OnTrack only");
            }
        }

        #endregion

        #region Dash Studio internals

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static GraphicalDashItem FindItem(string code)
        {
            // Codes match ordinally and case-sensitively, and the first match wins; a missing list
            // or missing items find nothing.
            GraphicalDashPluginListModel settings = GraphicalDashPlugin.GetSettings();
            if (settings == null)
            {
                return null;
            }
            return settings.Items?.FirstOrDefault(i => string.Equals(i?.Code, code, StringComparison.Ordinal));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static MethodInfo RefreshFontsMethod()
        {
            // FontHelper's static RefreshFonts(), public or not.
            Type type = typeof(GraphicalDashPlugin).Assembly.GetType(
                "SimHub.Plugins.OutputPlugins.GraphicalDash.FontHelper", false);
            // GetType with false answers null for a missing type instead of throwing. The method
            // must be static and take no parameters.
            return type?.GetMethod("RefreshFonts", AnyStatic, null, Type.EmptyTypes, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<Monitor> Attached()
        {
            // Null entries are dropped. A null collection answers null, which callers report as no
            // screens or no such screen.
            ICollection<Monitor> attached = MonitorHelper.AttachedMonitors;
            return attached == null ? null : attached.Where(m => m != null).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Monitor AttachedByKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            List<Monitor> monitors = Attached();
            // The key is trimmed and compared with each device name ignoring case, so " display1 "
            // finds DISPLAY1.
            return monitors?.FirstOrDefault(m => string.Equals(m.DeviceName, key.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static MonitorInfo ToInfo(Monitor m)
        {
            // Name takes the first of the EDID name, friendly name, display name and device name
            // that is not blank. With the first two blank and a display name of "Screen 2", the
            // name is "Screen 2".
            return new MonitorInfo
            {
                Key = m.DeviceName,
                Number = m.Number,
                Name = FirstNonBlank(m.EdidFriendlyName, m.FriendlyName, m.DisplayName, m.DeviceName),
                Serial = m.SerialNumber,
                Location = m.LocationIdentifier,
                X = m.Bounds.X,
                Y = m.Bounds.Y,
                Width = m.Bounds.Width,
                Height = m.Bounds.Height,
                IsPrimary = m.IsPrimary,
                Attached = true
            };
        }

        #endregion

        #region Small helpers

        /// <summary>
        /// Answers null when the spec is usable, or the first failed rule as bad-spec. Create and
        /// update both run it before touching SimHub.
        /// </summary>
        private static DashResult CheckSpec(DashDeviceSpec spec)
        {
            if (spec == null || spec.Id == Guid.Empty
                || string.IsNullOrWhiteSpace(spec.Name) || string.IsNullOrWhiteSpace(spec.Code))
            {
                return DashResult.Fail("bad-spec", "a device needs an id, a name and a dashboard code");
            }
            if (spec.Screen == null || string.IsNullOrWhiteSpace(spec.Screen.Key))
            {
                return DashResult.Fail("bad-spec", "a device needs a screen");
            }
            // Only Game, SimHub and OnTrack pass, which keeps StartMode from throwing later.
            if (spec.Start != DashStart.Game && spec.Start != DashStart.SimHub
                && spec.Start != DashStart.OnTrack)
            {
                return DashResult.Fail("bad-spec", "a device opens with the game, on track or with SimHub");
            }
            if (spec.Start == DashStart.OnTrack && string.IsNullOrWhiteSpace(spec.OpenWhen))
            {
                return DashResult.Fail("bad-spec", "a device that opens on track needs the expression that says when");
            }
            return null;
        }

        private static string StartText(DashStart start)
        {
            // Used only in log lines; any value other than OnTrack and SimHub reads as "with the
            // game".
            switch (start)
            {
                case DashStart.OnTrack:
                    return "on track";
                case DashStart.SimHub:
                    return "with SimHub";
                default:
                    return "with the game";
            }
        }

        /// <summary>
        /// An enum held as a string (<see cref="Enum.ToString()"/>) or as an integer, whichever the
        /// settings JSON already holds for the key.
        /// </summary>
        private static void SetEnum(JObject json, string key, Type enumType, string name)
        {
            // Example: if StartMode already holds a string, "ComputedCondition" is written as a
            // string. If it holds a number or is absent, the enum's integer value is written.
            object value = Enum.Parse(enumType, name);
            JToken current = json[key];
            json[key] = current != null && current.Type == JTokenType.String
                ? JToken.FromObject(value.ToString())
                : (JToken)Convert.ToInt32(value);
        }

        /// <summary>
        /// Reads either form SetEnum writes. An integer is converted with Enum.ToObject even when
        /// no member has that value, and a string is parsed by member name. Anything else, or an
        /// unknown name, is null.
        /// </summary>
        private static T? ReadEnum<T>(JToken token) where T : struct
        {
            if (token == null)
            {
                return null;
            }
            if (token.Type == JTokenType.Integer)
            {
                return (T)Enum.ToObject(typeof(T), (int)token);
            }
            return token.Type == JTokenType.String && Enum.TryParse((string)token, out T value)
                ? value
                : (T?)null;
        }

        /// <summary>
        /// Matches by name only, among public instance methods.
        /// </summary>
        private static bool HasPublic(Type type, string method)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Any(m => m.Name == method);
        }

        private static void Need(List<string> missing, bool present, string what)
        {
            if (!present)
            {
                missing.Add(what);
            }
        }

        /// <summary>
        /// Null when every value is blank.
        /// </summary>
        private static string FirstNonBlank(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }

        /// <summary>
        /// Prefixes the tag to the line; Warn below does the same at warning level.
        /// </summary>
        private void Log(string message)
        {
            SimHub.Logging.Current.Info(_tag + " " + message);
        }

        private void Warn(string message)
        {
            SimHub.Logging.Current.Warn(_tag + " " + message);
        }

        #endregion
    }
}
