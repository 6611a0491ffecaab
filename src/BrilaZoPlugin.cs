/*
 * Drives the connected lights once per capture tick and keeps their configuration in the plugin
 * settings. CaptureLoop picks exactly one colour source each tick, in a fixed priority order: held
 * test colour, test sweep, idle preview, test patterns, idle colour, then the live capture mode.
 * It then stamps the overlays on top. SetEnabled takes the hardware over or hands it back and
 * rebuilds the layout and groups in a required order. The Persist methods all write the whole
 * settings object under "GeneralSettings"; placement auto-align and the per-car profile methods
 * edit that object before saving. Per-car profiles are matched by game and car, and the most
 * recently used one wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RendaTro.Interop;
using SimHub.Plugins;

namespace RendaTro
{
    /// <summary>
    /// SimHub plugin entry point. Drives the registered SimuLight hardware
    /// from screen capture on its capture thread.
    /// </summary>
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        /// <summary>
        /// Colours every region from a rolling palette that sweeps left to right. Regions are
        /// sorted by the X of their centre, then the Y, so the pattern follows their on-screen
        /// position rather than their target order.
        /// </summary>
        private void PushTestSweep()
        {
            var regions = SimuLight.GetRegions();
            // With no regions there is nothing to push, so the tick sends no colours at all.
            if (regions == null || regions.Count == 0)
            {
                return;
            }
            var order = regions.OrderBy(x => x.RX + x.RW / 2.0)
                               .ThenBy(x => x.RY + x.RH / 2.0).ToList();
            // Phase is seconds from Environment.TickCount. It drives both the brightness pulse and
            // the drift of the palette along the row.
            double phase = Environment.TickCount / 1000.0;
            // The brightness swings between 0.82 and 1.00 of TestSweepLevel, since 0.91 ± 0.09,
            // with one pulse every 3.4 s.
            double level = TestSweepLevel * (0.91 + 0.09 * Math.Sin(2 * Math.PI * phase / 3.4));
            var colors = new List<SegmentColor>(order.Count);
            for (int i = 0; i < order.Count; i++)
            {
                // Position runs 0..2 across the sorted regions, so the palette appears twice
                // across the row. A single region sits at the middle (0.5 × 2 = 1.0).
                double idx = (order.Count == 1 ? 0.5 : (double)i / (order.Count - 1)) * 2.0;
                // Adding phase/14 makes the palette drift through one full cycle every 14 s. For
                // example, with 5 regions, i=2 and phase 7 s: idx = 1.0, so t = (1.0 + 0.5) % 1 =
                // 0.5.
                double t = (idx + phase / 14.0) % 1.0;
                // Folds t into a triangle wave: 0→1 for t in 0..0.5, then back to 0. At t=0.5 this
                // gives u=1, so the ends of the palette meet with no hard edge.
                double u = t < 0.5 ? t * 2.0 : (1.0 - t) * 2.0;
                byte pr, pg, pb;
                SweepColor(u, out pr, out pg, out pb);
                // Each channel of the sweep colour is scaled by the pulsing level. The byte cast
                // truncates the fraction rather than rounding it.
                colors.Add(new SegmentColor(order[i].TargetId,
                    (byte)(pr * level), (byte)(pg * level), (byte)(pb * level)));
            }
            SimuLight.PushColors(colors);
        }

        // ------------------------------------------------------------------
        //  Per-tick capture + drive loop
        // ------------------------------------------------------------------
        private void CaptureLoop()
        {
            // Counts frames produced by any colour source. It drops back to 0 whenever nothing is
            // driving the lights, so the first live frame after a pause is logged at once (0 % 30
            // == 0).
            int liveFrames = 0;
            while (_captureRunning)
            {
                // The whole tick runs inside one try, so an exception skips the rest of that tick,
                // including the overlays, but never ends the loop.
                try
                {
                    CheckRigHealth();
                    UpdateFxZones();

                    // Licensing
                    LicenceGateTick();

                    // Colour work only happens while the plugin is enabled and holds the hardware
                    // takeover. Otherwise the lights are left to whatever else drives them.
                    if (Settings.Enabled && SimuLight.IsTakenOver)
                    {
                        CheckLightRoster();

                        // First run: one-time automatic setup.
                        TryFirstRunAutoSetup();

                        // _testHoldArgb is read once into a local so all three channels come from
                        // the same value. Zero means no hold, so a held colour can only be one
                        // whose packed value is non-zero.
                        int hold = _testHoldArgb;
                        if (hold != 0)
                        {
                            // The shifts and byte casts unpack the low three bytes as R, G and B,
                            // and alpha is ignored. For example, 0xFFFF8000 gives R=0xFF, G=0x80,
                            // B=0x00.
                            SimuLight.PushColorToAll((byte)(hold >> 16), (byte)(hold >> 8), (byte)hold);
                            liveFrames++;
                        }
                        else if (_testSweepOn)
                        {
                            PushTestSweep();
                            liveFrames++;
                        }
                        else if (_idlePreviewFrames > 0)
                        {
                            // The idle preview lasts a fixed number of ticks: each tick consumes
                            // one frame until the counter reaches zero, and then lower-priority
                            // sources take over again.
                            _idlePreviewFrames--;
                            ApplyIdleColor();
                            liveFrames++;
                        }
                        else if (SimuLight.LightCast2TestActive)
                        {
                            SimuLight.UpdateRegionsFromLightCast2Test();
                            liveFrames++;
                        }
                        else if (_testPatternActive)
                        {
                            SimuLight.UpdateRegionsFromTestPattern();
                            // No per-frame log — too noisy (30-60/s).
                            liveFrames++;
                        }
                        else if (_liveActive && Settings.Idle != null
                                 && Settings.Idle.Enabled && !_gameLive
                                 && !TuningPreviewActive)
                        {
                            ApplyIdleColor();
                            liveFrames++;
                        }
                        else if (_liveActive)
                        {
                            // Mode names are compared case-insensitively. Any unrecognised or null
                            // _outputMode falls through to UpdateRegionsFromFrame.
                            if (string.Equals(_outputMode, "Immersion",
                                              StringComparison.OrdinalIgnoreCase))
                                SimuLight.UpdateRegionsFromImmersion();
                            else if (string.Equals(_outputMode, "LightCast",
                                                   StringComparison.OrdinalIgnoreCase))
                                if (SimuLight.GlassMaskEmpty) ApplyIdleColor();
                                else SimuLight.UpdateRegionsFromLightCast();
                            else if (string.Equals(_outputMode, "LightCast2",
                                                   StringComparison.OrdinalIgnoreCase))
                                SimuLight.UpdateRegionsFromLightCast2();
                            else if (string.Equals(_outputMode, "AutoFX",
                                                   StringComparison.OrdinalIgnoreCase))
                                SimuLight.UpdateRegionsFromAutoCockpit();
                            else
                                SimuLight.UpdateRegionsFromFrame();
                            // Logs the capture diagnostics on every 30th live frame, about once a
                            // second at this tick rate.
                            if (liveFrames % 30 == 0)
                                SimHub.Logging.Current.Info(
                                    "[BrilaZo] Live (" + _outputMode + "): " +
                                    SimuLight.CaptureDiag);
                            liveFrames++;
                        }
                        else
                        {
                            // Live output is off here, so the overlays below still run over
                            // whatever the lights last showed.
                            liveFrames = 0;
                        }
                        // Overlays are stamped over whatever colour path just ran.
                        SimuLight.ApplyPitLimiterOverlay();
                        // The flag overlay is applied after the pit-limiter overlay, so where both
                        // touch a light the flag wins.
                        SimuLight.ApplyFlagOverlay();

                        // Identify (settings card): stamped last so it holds
                        // through every source.
                        SimuLight.ApplyIdentify();
                    }
                    else
                    {
                        // Resets the counter while disabled or not taken over, so logging restarts
                        // from frame 0 after re-enabling.
                        liveFrames = 0;
                    }
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Warn("[BrilaZo] Capture loop error: " + ex.Message);
                }
                // The sleep sits outside the try, so even a failing tick is paced at 33 ms. The
                // real rate is below 30 Hz by the time the tick's own work takes.
                System.Threading.Thread.Sleep(33); // ~30 Hz
            }
        }

        /// <summary>SimHub-facing enabled state.</summary>
        public void SetEnabled(bool enabled)
        {
            // A licence refusal returns before Settings.Enabled or the takeover are touched, so
            // the stored state stays off.
            if (enabled && !CanEnable)
            {
                // L4: switch-on clamped back off. Single call — no per-tick logging.
                SimHub.Logging.Current.Info("[BrilaZo] [Licence] L4 switch-on refused: " + _licence?.Snapshot?.State);
                // Raising EnabledChanged(false) lets listeners reset a checkbox that was just
                // ticked on.
                EnabledChanged?.Invoke(this, false);   // re-render the unchecked tick box NOW
                LicenceBlocked?.Invoke(this, EventArgs.Empty);
                return;
            }
            // Clears _licenceReleased on every accepted change, both on and off.
            _licenceReleased = false;
            Settings.Enabled = enabled;
            // Order matters when switching on: take the hardware first, then build the layout, and
            // only then the uniform and interior groups that sit on top of it.
            if (enabled)
            {
                // Take over the SimuLight hardware so this plugin drives the lights.
                SimuLight.SetTakeover(true);
                // layout FIRST, then uniform groups, then interior sample boxes.
                UpdateImmersionLayout(true);
                UpdateUniformGroups();
                UpdateInteriorGroups();
                // Do not start driving lights while the test pattern is active.
                if (!_testPatternActive)
                {
                    // While a test pattern runs, live output stays off. It has to be turned on
                    // later by whatever ends the pattern.
                    _liveActive = true;
                }
            }
            else
            {
                _liveActive = false;
                // Black is pushed while the takeover is still held, so the lights are dark before
                // they are handed back.
                SimuLight.PushColorToAll(0, 0, 0);
                // Hand the lights back after switching them off.
                SimuLight.SetTakeover(false);
            }
            // Listeners are told about the change only after the hardware and settings have been
            // updated.
            EnabledChanged?.Invoke(this, enabled);
            SimHub.Logging.Current.Info(string.Format("[BrilaZo] Enabled = {0}", enabled));
        }

        public event EventHandler<bool> EnabledChanged;

        /// <summary>Persist the current screen → region mapping to settings.</summary>
        public void PersistRegions()
        {
            var current = SimuLight.GetRegions();
            // Copies only the target id and rectangle of each live region into fresh RegionMapping
            // objects, replacing the saved list entirely.
            Settings.Regions = current.Select(r => new RegionMapping
            {
                TargetId = r.TargetId,
                RX = r.RX,
                RY = r.RY,
                RW = r.RW,
                RH = r.RH
            }).ToList();
            // Re-sync the saved-mapping baseline so it matches what was just saved.
            SimuLight.SetSavedRegions(current);
            // Settings are written only after the saved-regions baseline has been set, so both
            // reflect the same region list.
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        /// <summary>
        /// Persist the Light Groups page and rebuild the layout and groups.
        /// </summary>
        public void PersistGroups()
        {
            // Saves first, then rebuilds in the same layout → uniform → interior order that
            // SetEnabled uses.
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
            // rebuild the layout (and groups) when membership changes live.
            UpdateImmersionLayout(true);
            UpdateUniformGroups();
            UpdateInteriorGroups();
        }

        /// <summary>Push uniform (blend-free) display groups to the device.</summary>
        public void UpdateUniformGroups()
        {
            // Skips groups with null or empty membership. Each remaining group is sent as its own
            // copied member list.
            var groups = Settings.Groups
                .Where(g => g.Uniform && g.Members != null && g.Members.Count > 0)
                .Select(g => (IReadOnlyList<string>)g.Members.ToList())
                .ToList();
            SimuLight.SetUniformGroups(groups);
        }

        /// <summary>Push the interior group members to the device.
        /// Union across all interior groups.</summary>
        public void UpdateInteriorGroups()
        {
            // Interior membership is flattened across all interior groups. Groups whose Members is
            // null are skipped, and empty groups add nothing.
            var targets = Settings.Groups
                .Where(g => g.Interior && g.Members != null)
                .SelectMany(g => g.Members)
                .ToList();
            SimuLight.SetInteriorTargets(targets);
        }

        /// <summary>Persist the unit layout (placements after a move/save).</summary>
        public void PersistPlacements()
        {
            // Saves the whole settings object, then rebuilds the layout so moved placements take
            // effect at once.
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
            UpdateImmersionLayout(true);
        }

        /// <summary>
        /// Unit placements are assigned to equal-angle slices across the
        /// configured capture FOV — unit i of n gets azimuth
        /// -FOV/2 + (i + 0.5)·(FOV/n). The LightCast2 FOV is used when set,
        /// else the Immersion FOV, else 176°. Rotation resets to 0.
        /// </summary>
        public bool AutoAlignPlacementsToScreens(Func<double, double[]> screenHit = null)
        {
            // Returns false and changes nothing unless the plugin holds the hardware and there is
            // at least one region and one unit key.
            if (!SimuLight.IsTakenOver) return false;
            var regions = SimuLight.GetRegions();
            if (regions.Count == 0) return false;

            // Filled by UnitKeysOf with a fallback azimuth for every key that has no saved
            // placement yet. Keys are compared case-insensitively.
            var defaultAz = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var unitKeys = UnitKeysOf(regions, defaultAz);
            if (unitKeys.Count == 0) return false;

            // Slice order = angular position, so keys keep their physical
            // left→right order.
            var keys = unitKeys.OrderBy(key =>
            {
                var pl = Settings.Placements.FirstOrDefault(p =>
                    string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
                return pl == null
                    ? defaultAz[key]
                    : Math.Atan2(pl.X, -pl.Y) * 180.0 / Math.PI + pl.Rotation;
            }).ToList();

            // Uses the first FOV that is present: LightCast2, then Immersion, then 176°.
            double fov = Settings?.LightCast2?.Fov
                ?? Settings?.Immersion?.Fov
                ?? 176.0;
            // Example: FOV 176° with 4 keys gives 44° slices, so the keys land at −66°, −22°, 22°
            // and 66°.
            double slice = fov / keys.Count;

            for (int i = 0; i < keys.Count; i++)
            {
                string key = keys[i];
                double az = -fov / 2.0 + (i + 0.5) * slice;
                PhysicalPlacement pl = Settings.Placements.FirstOrDefault(p =>
                    string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
                // A key with no saved placement gets a new one appended to the settings, so
                // auto-align can add placements as well as move them.
                if (pl == null)
                {
                    pl = new PhysicalPlacement { Key = key };
                    Settings.Placements.Add(pl);
                }
                // Screen snap: when a screen hit is available, place the light
                // on the point the sampler reads for this azimuth.
                double[] hit = screenHit?.Invoke(az);
                // Only a two-element result is taken as a screen point. A null or any other length
                // falls back to the radius placement.
                if (hit != null && hit.Length == 2)
                {
                    pl.X = hit[0];
                    pl.Y = hit[1];
                }
                else
                {
                    // No screen context: keep the current radius (or 0.6 when
                    // the placement is near the origin) and move it to az.
                    double adoptRadius = 0.6;
                    double cur = Math.Sqrt(pl.X * pl.X + pl.Y * pl.Y);
                    // A placement whose radius is at most DeckStep is treated as being at the
                    // origin and takes the 0.6 default.
                    if (cur > DeckStep) adoptRadius = cur;
                    double az_rad = az * Math.PI / 180.0;
                    // Example: radius 0.6 at −66° gives X ≈ 0.6 × −0.914 = −0.548 and Y ≈ −0.6 ×
                    // 0.407 = −0.244, so azimuth 0 points along −Y.
                    pl.X = adoptRadius * Math.Sin(az_rad);
                    pl.Y = -adoptRadius * Math.Cos(az_rad);
                }
                // Rotation is cleared because the ordering azimuth above adds it in. A non-zero
                // value would skew the next auto-align.
                pl.Rotation = 0.0;
            }

            // Pin the bar fan to the slice width too.
            if (Settings.Immersion != null) Settings.Immersion.BarFan = slice;

            // Persists the new placements and rebuilds the layout before the log line is written.
            PersistPlacements();
            SimHub.Logging.Current.Info(string.Format(
                "[BrilaZo] Auto-align: {0} lights × {1:F1}° slices (FOV {2:F1}°), bar fan={3:F1}°",
                keys.Count, slice, fov, slice));
            return true;
        }

        /// <summary>Keys accepted by Group placements: physical target ids,
        /// plus virtual unit keys for grouped lights.</summary>
        public List<string> PlacementUnitKeys()
        {
            // Returns an empty list without the takeover, since region data is only read while the
            // plugin drives the lights.
            if (!SimuLight.IsTakenOver) return new List<string>();
            return UnitKeysOf(SimuLight.GetRegions(), null);
        }

        /// <summary>Unit key list built from captured regions. Grouped members
        /// share the group id; members of expanded groups keep their physical id.</summary>
        private List<string> UnitKeysOf(
            IReadOnlyList<RegionInfo> regions,
            Dictionary<string, double> defaultAz)
        {
            var keys = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null region list is treated as empty. Regions are walked in EffectIndex order, so
            // keys come out in effect order.
            var order = (regions ?? new List<RegionInfo>()).OrderBy(r => r.EffectIndex).ToList();
            int n = order.Count;
            for (int i = 0; i < n; i++)
            {
                var r = order[i];
                // The first group listing the target (case-insensitive) decides its key. A target
                // in no group keeps its own id.
                var grp = Settings.Groups.FirstOrDefault(g =>
                    g.Members != null &&
                    g.Members.Any(m => string.Equals(m, r.TargetId, StringComparison.OrdinalIgnoreCase)));
                // Members of a non-expanded group collapse into one unit keyed by the group id.
                // Expanded groups keep one unit per physical target.
                string key = grp != null && grp.Expanded ? r.TargetId : (grp?.Id ?? r.TargetId);
                // A duplicate key, such as a second member of the same collapsed group, is
                // dropped, and the first occurrence keeps its fallback azimuth.
                if (!seen.Add(key)) continue;
                keys.Add(key);
                if (defaultAz != null)
                {
                    // frac spreads over all regions, not over the kept keys. So 3 regions give 0,
                    // 0.5 and 1 even if two of them share a key, and a single region gets 0.5.
                    double frac = n <= 1 ? 0.5 : (double)i / (n - 1);
                    defaultAz[key] = -60.0 + 120.0 * frac;
                }
            }
            return keys;
        }

        /// <summary>Persist sim-colour settings.</summary>
        public void PersistColor()
        {
            // Like every Persist method here, this writes the entire settings object, not only the
            // section its name refers to.
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        /// <summary>Persist immersion settings.</summary>
        public void PersistImmersion()
        {
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        /// <summary>Persist classic (legacy SegmentMapping) settings.</summary>
        public void PersistClassic()
        {
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        /// <summary>
        /// Persist the LightCast settings.
        /// </summary>
        public void PersistLightCast()
        {
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        /// <summary>Persist saved vehicle profiles.</summary>
        public void PersistVehicleProfiles()
        {
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        /// <summary>
        /// One-shot: masks authored on the old 128×72 grid are resampled onto
        /// the current grid and written back silently.
        /// </summary>
        private void MigrateMaskResolution()
        {
            // When SimuLight is null both sizes default to 128×72, so the migration returns
            // without doing anything.
            int newCols = SimuLight?.GlassGridCols ?? 128;
            int newRows = SimuLight?.GlassGridRows ?? 72;
            // Nothing to do when the grid is still 128×72 or there are no profiles. The && binds
            // before ||, so either condition alone returns.
            if (newCols == 128 && newRows == 72 || Settings?.VehicleProfiles == null) return;
            bool any = false;
            foreach (var p in Settings.VehicleProfiles)
            {
                if (p == null) continue;
                // 9216 = 128 × 72, so only masks still at the old size are resampled. Masks of any
                // other length are left as they are, which lets this run on every load without
                // resizing twice.
                if (p.GlassMask != null && p.GlassMask.Length == 9216)
                { p.GlassMask = RendaTro.Interop.MaskCompositor.ResampleNearest(p.GlassMask, 128, 72, newCols, newRows); any = true; }
                if (p.GlassBase != null && p.GlassBase.Length == 9216)
                { p.GlassBase = RendaTro.Interop.MaskCompositor.ResampleNearest(p.GlassBase, 128, 72, newCols, newRows); any = true; }
                if (p.InteriorMask != null && p.InteriorMask.Length == 9216)
                { p.InteriorMask = RendaTro.Interop.MaskCompositor.ResampleNearest(p.InteriorMask, 128, 72, newCols, newRows); any = true; }
                if (p.InteriorBase != null && p.InteriorBase.Length == 9216)
                { p.InteriorBase = RendaTro.Interop.MaskCompositor.ResampleNearest(p.InteriorBase, 128, 72, newCols, newRows); any = true; }
            }
            // Settings are saved and logged only when at least one mask was actually resampled.
            if (any)
            {
                SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(
                    this, "GeneralSettings", Settings);
                SimHub.Logging.Current.Info(string.Format(
                    "[BrilaZo] Settings upgraded to v5: masks upscaled {0}x{1} -> {2}x{3}",
                    128, 72,
                    newCols, newRows));
            }
        }

        /// <summary>
        /// If a profile has an Interior mask but no Glass mask, copy the
        /// interior framing to glass.
        /// </summary>
        private void MigrateInteriorMaskToGlass()
        {
            if (Settings?.VehicleProfiles == null) return;
            bool changed = false;
            foreach (var p in Settings.VehicleProfiles)
            {
                if (p == null) continue;
                // A profile counts as having glass when it has at least one zone or at least one
                // true cell in its mask. An all-false mask counts as none.
                bool hasGlass = (p.GlassZones != null && p.GlassZones.Count > 0)
                                || (p.GlassMask != null && System.Array.IndexOf(p.GlassMask, true) >= 0);
                bool hasInterior = (p.InteriorZones != null && p.InteriorZones.Count > 0)
                                   || (p.InteriorMask != null && System.Array.IndexOf(p.InteriorMask, true) >= 0);
                if (!hasGlass && hasInterior)
                {
                    // Zones, base and mask are cloned, so later edits to the glass copy do not
                    // change the interior data.
                    p.GlassZones = MaskCompositor.CloneZones(p.InteriorZones);
                    if (p.InteriorBase != null) p.GlassBase = (bool[])p.InteriorBase.Clone();
                    if (p.InteriorMask != null) p.GlassMask = (bool[])p.InteriorMask.Clone();
                    changed = true;
                }
            }
            if (changed)
                SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        /// <summary>
        /// Normalises a saved glass-profile name: trimmed, empty/blank → "Default".
        /// </summary>
        public static string NormProfileName(string name)
        {
            // Surrounding whitespace is removed, and a null, empty or blank name becomes
            // DefaultProfileName.
            return string.IsNullOrWhiteSpace(name) ? DefaultProfileName : name.Trim();
        }

        /// <summary>All glass profiles for a game+car pair, most-recently-applied FIRST
        /// (descending LastUsedTicks). Returns an empty list when none exist.</summary>
        public List<VehicleProfile> ProfilesFor(string game, string car)
        {
            // An empty or null car always yields no profiles. A null game matches only profiles
            // whose Game is also null.
            if (Settings?.VehicleProfiles == null || string.IsNullOrEmpty(car))
                return new List<VehicleProfile>();
            // Null entries are skipped. Profiles with equal LastUsedTicks keep their list order
            // because OrderByDescending is stable.
            return Settings.VehicleProfiles
                .Where(p => p != null
                    && string.Equals(p.Game, game, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Car, car, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.LastUsedTicks)
                .ToList();
        }

        /// <summary>Look up a specific named profile for a game+car pair.
        /// Returns null when not found. Name matching is case-insensitive and
        /// blank/null names are treated as "Default", matching NormProfileName.</summary>
        public VehicleProfile FindProfile(string game, string car, string name)
        {
            string n = NormProfileName(name);
            // Both sides go through NormProfileName, so a stored blank name and a requested null
            // name both match "Default".
            return ProfilesFor(game, car).FirstOrDefault(
                p => string.Equals(NormProfileName(p.Name), n, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The most-recently-applied glass profile for game+car, or null.</summary>
        public VehicleProfile FindGlassProfile(string game, string car)
        {
            // Every per-car apply and save method below goes through this, so they all act on the
            // most recently used profile for the car.
            return ProfilesFor(game, car).FirstOrDefault();
        }

        /// <summary>Applies the car's glass mask (null when no profile exists).
        /// Never writes settings on this path.</summary>
        public void ApplyGlassProfile(string game, string car)
        {
            var p = FindGlassProfile(game, car);
            // With no profile, null is passed to SetGlassMask.
            SimuLight?.SetGlassMask(p?.GlassMask);
        }

        /// <summary>Explicit learn save: stores an auto-learned glass mask for the
        /// car. Returns false (nothing saved) when the mask has fewer than 64
        /// lit blocks.</summary>
        public bool SaveAutoGlassProfile(string game, string car, bool[] mask)
        {
            // Returns false without touching the settings or AutoGlassStatus when the car or mask
            // is missing.
            if (string.IsNullOrEmpty(car) || mask == null) return false;
            int onCount = 0;
            for (int i = 0; i < mask.Length; i++) if (mask[i]) onCount++;
            // A nearly-empty mask means nothing usable was captured; refuse it.
            if (onCount < 64)
            {
                AutoGlassStatus = "Couldn't read the screen to map the windshield — is Live capture on and the game on track?";
                SimHub.Logging.Current.Info("[BrilaZo] AutoGlass: learn produced almost nothing for '" + car + "' (" + onCount + " blocks) — capture likely not running");
                return false;
            }
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            // Updates the car's most recent profile in place, and creates one only when none
            // exists.
            var p = FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(p);
            }
            // A learned mask replaces any hand-made glass: base and zones are cleared and
            // GlassAuto is set. Bumping LastUsedTicks keeps this profile first in ProfilesFor.
            p.GlassMask = mask;
            p.GlassBase = null;
            p.GlassZones = null;
            p.GlassAuto = true;
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            // The mask is applied to the hardware only when this car is the live one.
            // _lastGlassKey is set to "game::car", with "?" for a null game.
            if (IsLiveVehicle(game, car))
            {
                SimuLight?.SetGlassMask(mask);
                _lastGlassKey = (game ?? "?") + "::" + car;
            }
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
            // The revision counter rises atomically after the save, as a change signal for code
            // that reads it from another thread.
            System.Threading.Interlocked.Increment(ref _glassProfileRevision);
            AutoGlassStatus = string.Format("Windshield learned ✓ — saved ({0} blocks). Shown below; tweak or re-Save to keep.", onCount);
            SimHub.Logging.Current.Info(string.Format("[BrilaZo] AutoGlass: SAVED learned glass for '{0}' — {1}/{2} lit blocks", car, onCount, mask.Length));
            return true;
        }

        /// <summary>Applies the profile's interior mask to the interior mapper.</summary>
        public void ApplyInteriorProfile(string game, string car)
        {
            var p = FindGlassProfile(game, car);
            SimuLight?.SetInteriorMask(p?.InteriorMask);
        }

        /// <summary>Immersion: the cockpit weight map for this car.
        /// Null when there is no profile or the mask is stale.</summary>
        public void ApplyCockpitProfile(string game, string car)
        {
            var p = FindGlassProfile(game, car);
            SimuLight?.SetCockpitWeights(IsCockpitMaskStale(p) ? null : p?.CockpitWeights);
        }

        /// <summary>Unified interior colour profile: pin, source, learned colour
        /// and held state, all for ONE car.</summary>
        public void ApplyInteriorColorProfile(string game, string car)
        {
            var p = FindGlassProfile(game, car);
            SimuLight?.SetInteriorPin(p?.InteriorPin);
            // A profile or source that is missing falls back to DefaultProfileName as the interior
            // source, and a missing learned count seeds with 0.
            SimuLight?.SetInteriorSource(p?.InteriorSource ?? DefaultProfileName);
            SimuLight?.SeedInteriorColor(p?.InteriorLearned, p?.InteriorLearnedN ?? 0);
            SimuLight?.SetInteriorLearnHeld(p?.InteriorLearnedHeld ?? false);
        }

        /// <summary>User set the interior colour by hand: store it in the
        /// profile, normalised so its brightest channel is 160, and hold it.</summary>
        public bool SetLearnedInteriorColorForCar(string game, string car, string hex)
        {
            // Null or empty car or colour text returns false before anything is parsed.
            if (string.IsNullOrEmpty(car) || string.IsNullOrEmpty(hex)) return false;
            System.Windows.Media.Color c;
            try
            {
                // Parsing uses the WPF ColorConverter, so any string it accepts works and anything
                // it rejects returns false. Alpha is ignored.
                c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }
            catch { return false; }
            byte mx = Math.Max(c.R, Math.Max(c.G, c.B));
            // Colours whose brightest channel is below 6 are refused, so near-black cannot be
            // scaled up into a bright colour.
            if (mx < 6) return false;
            // Scales so the brightest channel becomes 160, either up or down. For example, #402010
            // has a peak of 64, so s = 2.5 and the stored value is #A05028.
            double s = 160.0 / mx;
            string norm = string.Format("#{0:X2}{1:X2}{2:X2}",
                (int)Math.Round(c.R * s), (int)Math.Round(c.G * s), (int)Math.Round(c.B * s));
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            var prof = FindGlassProfile(game, car);
            if (prof == null)
            {
                prof = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(prof);
            }
            prof.InteriorLearned = norm;
            // Raises the learned sample count to at least 300 and never lowers it, so a
            // hand-picked colour counts as a well-settled reading.
            prof.InteriorLearnedN = Math.Max(prof.InteriorLearnedN, 300);
            // A colour the user picked: switch to Learned and hold it.
            prof.InteriorLearnedHeld = true;
            prof.InteriorSource = "Learned";
            prof.InteriorAutoPromoted = true;
            prof.LastUsedTicks = DateTime.UtcNow.Ticks;
            // The live device is updated only for the current car. Other cars take the change when
            // their profile is next applied.
            if (IsLiveVehicle(game, car) && SimuLight != null)
            {
                SimuLight.SetInteriorLearnHeld(true);
                SimuLight.SeedInteriorColor(prof.InteriorLearned, prof.InteriorLearnedN);
                SimuLight.SetInteriorSource("Learned");
            }
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(
                this, "GeneralSettings", Settings);
            SimHub.Logging.Current.Info("[BrilaZo] Learned interior colour SET BY USER for '" + car
                + "': picked " + hex + " -> stored " + norm + " (held)");
            return true;
        }

        /// <summary>User pressed "unlock & learn again": release the held reading
        /// so the interior colour may be learned again.</summary>
        public void ResumeInteriorLearning(string game, string car)
        {
            var prof = FindGlassProfile(game, car);
            // Does nothing, not even a save, when the car has no profile or its colour is not
            // held.
            if (prof == null || !prof.InteriorLearnedHeld) return;
            prof.InteriorLearnedHeld = false;
            if (IsLiveVehicle(game, car)) SimuLight?.SetInteriorLearnHeld(false);
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(
                this, "GeneralSettings", Settings);
            SimHub.Logging.Current.Info("[BrilaZo] Learned interior colour released for '" + car + "' — learning resumed");
        }

        /// <summary>Store + (live) apply the interior colour source for a car.</summary>
        public void SetInteriorSourceForCar(string game, string car, string source)
        {
            if (string.IsNullOrEmpty(car)) return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new System.Collections.Generic.List<VehicleProfile>();
            var p = FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(p);
            }
            p.InteriorSource = source;
            p.LastUsedTicks = System.DateTime.UtcNow.Ticks;
            // The source is always stored. The device is only updated when this is the live
            // vehicle.
            if (IsLiveVehicle(game, car)) SimuLight?.SetInteriorSource(source);
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        /// <summary>Interior learn commit. Only a sustained reading
        /// (N ≥ AfxShotSettleTicks) may overwrite what's stored.</summary>
        public void SaveInteriorColorLearned(string game, string car)
        {
            if (string.IsNullOrEmpty(car) || SimuLight == null) return;
            string hex; int n;
            // Nothing is stored unless a learned colour exists and has at least AfxShotSettleTicks
            // samples, so a brief reading never overwrites a saved one.
            if (!SimuLight.TryGetLearnedInteriorColor(out hex, out n)
                || n < AfxShotSettleTicks) return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new System.Collections.Generic.List<VehicleProfile>();
            var p = FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(p);
            }
            // Only the colour and its sample count are written. Source, held state and
            // LastUsedTicks are left unchanged.
            p.InteriorLearned = hex;
            p.InteriorLearnedN = n;
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        public void SaveSettings()
        {
            SimHub.Plugins.IPluginExtensions.SaveCommonSettings<RendaTroSettings>(this, "GeneralSettings", Settings);
        }

        /// <summary>
        /// Count of the car's saved cockpit weight blocks above 24. Zero means no usable
        /// mask for the UI prompt.
        /// </summary>
        public int CockpitMaskBlockCount(string game, string car)
        {
            var p = FindGlassProfile(game, car);
            // A missing profile or missing weights gives 0.
            var w = p?.CockpitWeights;
            if (w == null) return 0;
            int n = 0;
            // Only weights strictly above 24 count, so a weight of exactly 24 is not a block.
            for (int i = 0; i < w.Length; i++) if (w[i] > 24) n++;
            return n;
        }
    }
}
