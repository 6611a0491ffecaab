/*
 * Drives the lighting output and keeps per-car profiles for it. A background loop runs about every
 * 33 ms. Each tick it runs the housekeeping ticks and, while the plugin is enabled and holds the
 * lights, picks one source by a fixed priority: held test colour, sweep, idle preview, tests, idle
 * wash, then the live mode. Overlays go on last. SetEnabled sets the takeover and _liveActive
 * flags that the loop reads. The Persist methods save the whole Settings object under
 * "GeneralSettings". Profile setters find or create the car's most recently used profile, update
 * SimuLight only when that car is live, then save.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using GameReaderCommon;
using RendaTro.Interop;
using RendaTro.Licensing;
using SimHub.Plugins;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        /// <summary>
        /// Runs until _captureRunning goes false. CheckRigHealth, UpdateFxZones and LicenceGateTick
        /// run every tick whether or not output is enabled. The if/else chain below is ordered by
        /// priority, so a held test colour beats a sweep, and a sweep beats everything after it.
        /// Only one branch drives the lights each tick.
        /// </summary>
        private void CaptureLoop()
        {
            // Counts ticks that produced output. It is reset to 0 whenever nothing is driven, so
            // the next live tick logs at once, because 0 % 30 == 0.
            int diagCounter = 0;
            while (_captureRunning)
            {
                try
                {
                    CheckRigHealth();
                    UpdateFxZones();
                    LicenceGateTick();
                    // Output needs both the enabled setting and the takeover. If either is
                    // missing, nothing is pushed and the diagnostic counter restarts.
                    if (Settings.Enabled && SimuLight.IsTakenOver)
                    {
                        CheckLightRoster();
                        TryFirstRunAutoSetup();
                        int hold = _testHoldArgb; // lock: Clear writes it — never read it twice

                        // Zero means no held test colour. Any nonzero value is pinned to every
                        // light, and every later branch is skipped.
                        if (hold != 0)
                        {
                            // Only the low three bytes are used and the alpha byte is ignored. For
                            // example, 0xFF3366CC sends R=0x33 (51), G=0x66 (102) and B=0xCC
                            // (204).
                            SimuLight.PushColorToAll(
                                (byte)((hold >> 16) & 0xFF),
                                (byte)((hold >> 8) & 0xFF),
                                (byte)(hold & 0xFF));
                            diagCounter++;
                        }
                        else if (_testSweepOn)
                        {
                            // Diagnostic sweep: a diretional, chase-free pin (PushTestSweep) that
                            // HOLDS the rotating colour — SendTo's chase would smear exactly one
                            // device per frame, and the pin is what tells a bad device apart from
                            // a bad port or a dead wall.
                            PushTestSweep();
                            diagCounter++;
                        }
                        else if (_idlePreviewFrames > 0)
                        {
                            // Counts down one per tick, so setting it to 30 shows the idle colour
                            // for roughly one second, then falls through to the lower branches.
                            _idlePreviewFrames--;
                            ApplyIdleColor();
                            diagCounter++;
                        }
                        else if (SimuLight.LightCast2TestActive)
                        {
                            // The LightCast2 test outranks the generic test pattern and every live
                            // mode while it is active.
                            SimuLight.UpdateRegionsFromLightCast2Test();
                            diagCounter++;
                        }
                        else if (_testPatternActive)
                        {
                            SimuLight.UpdateRegionsFromTestPattern();
                            diagCounter++;
                        }
                        else if (_liveActive && Settings.Idle != null && Settings.Idle.Enabled
                                 && !_gameLive && !TuningPreviewActive)
                        {
                            // The idle wash replaces live output only when there is no live game,
                            // idle is configured and enabled, and no tuning preview is running.
                            ApplyIdleColor();
                            diagCounter++;
                        }
                        else if (_liveActive)
                        {
                            // Mode names compare case-insensitively. Any value that matches none
                            // of the named modes falls through to UpdateRegionsFromFrame.
                            if (string.Equals(_outputMode, "Immersion", System.StringComparison.OrdinalIgnoreCase))
                                SimuLight.UpdateRegionsFromImmersion();
                            else if (string.Equals(_outputMode, "LightCast", System.StringComparison.OrdinalIgnoreCase))
                            {
                                // LightCast is powered SOLELY by its mask (LightCastEngine.LoadMask):
                                // there is no colour model to fall back to. "Ready" now means a mask
                                // exists — drawing LightCast's defaulted colours anyway would strobe
                                // garbage straight at the glass. Mask empty -> idle/dark wash.
                                if (SimuLight.GlassMaskEmpty)
                                    ApplyIdleColor();
                                else
                                    SimuLight.UpdateRegionsFromLightCast();
                            }
                            else if (string.Equals(_outputMode, "LightCast2", System.StringComparison.OrdinalIgnoreCase))
                                SimuLight.UpdateRegionsFromLightCast2();
                            else if (string.Equals(_outputMode, "AutoFX", System.StringComparison.OrdinalIgnoreCase))
                                SimuLight.UpdateRegionsFromAutoCockpit();
                            else
                                SimuLight.UpdateRegionsFromFrame();
                                
                            // Log captures diagnostics once per second (30fps)
                            if (diagCounter % 30 == 0)
                            {
                                // The counter is shared with the test branches, so the log lands
                                // on every 30th output tick overall rather than every 30th live
                                // tick.
                                SimHub.Logging.Current.Info($"[BrilaZo] Live ({_outputMode}): " + SimuLight.CaptureDiag);
                            }
                            diagCounter++;
                        }
                        else
                        {
                            // Enabled and taken over but not live and in no test state, so nothing
                            // is pushed and the counter restarts.
                            diagCounter = 0;
                        }
                        // Overlays last so they beat whatever the active mode produced —
                        // pit-limiter DEEPRED first, then the low-priority flag overlay which
                        // never overrides the limiter (enforced inside ApplyFlagOverlay).
                        SimuLight.ApplyPitLimiterOverlay();
                        // These overlays run on every enabled tick, including test and idle
                        // branches, so a held colour or sweep can still be overwritten by them.
                        SimuLight.ApplyFlagOverlay();
                        // Identify whichever light the Settings window has selected;
                        // no-op while no light is selected.
                        SimuLight.ApplyIdentify();
                    }
                    else
                    {
                        diagCounter = 0;
                    }
                }
                catch (System.Exception ex)
                {
                    // Only the message is logged. The loop carries on to the sleep and tries again
                    // on the next tick.
                    SimHub.Logging.Current.Warn("[BrilaZo] Capture loop error: " + ex.Message);
                }
                // The sleep comes after the work, so one tick takes 33 ms plus the work time,
                // which gives about 30 ticks per second at most.
                System.Threading.Thread.Sleep(33);
            }
        }
        /// <summary>
        /// A refused switch-on returns before Settings.Enabled, the takeover or _liveActive are
        /// touched. Switching on takes over the lights first, then rebuilds the layout and groups.
        /// Switching off clears _liveActive, blacks out all lights and only then gives up the
        /// takeover.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            // L4 guard: enabling while the licence layer refuses is impossible.
            // Revert the model and notify every subscriber so the bound Enabled=true
            // trigger round-trips to false — the toggle shows OFF, no takeover, no loop start.
            if (enabled && !CanEnable)
            {
                // The ?. chain keeps the log line working when no licence object or snapshot
                // exists. The state then prints as empty.
                SimHub.Logging.Current.Info($"[BrilaZo] [Licence] L4 switch-on refused: {_licence?.Snapshot?.State}");
                // The off-notification fires on every guarded off path, so the bound
                // trigger re-forces the model back off.
                EnabledChanged?.Invoke(this, false);
                // Raised after the false notification, so listeners see the toggle back at off
                // before they learn why.
                LicenceBlocked?.Invoke(this, System.EventArgs.Empty);
                return;
            }

            _licenceReleased = false;   // a manual On wins over L4's auto-release

            Settings.Enabled = enabled;
            if (enabled)
            {
                SimuLight.SetTakeover(true);
                UpdateImmersionLayout(true);
                UpdateUniformGroups();
                UpdateInteriorGroups();
                // While a test pattern runs, _liveActive keeps its current value, so live output
                // does not start under it.
                if (!_testPatternActive) _liveActive = true;
            }
            else
            {
                _liveActive = false;
                // Black is pushed while the takeover is still held, so the lights are left dark
                // rather than frozen on the last colour.
                SimuLight.PushColorToAll(0, 0, 0);
                SimuLight.SetTakeover(false);
            }
            EnabledChanged?.Invoke(this, enabled);
            SimHub.Logging.Current.Info($"[BrilaZo] Enabled = {enabled}");
        }
        /// <summary>
        /// Fires whenever plugin code changes Settings.Enabled, including a refused
        /// switch-on (reported as false) so bound toggles can refresh.
        /// </summary>
        public event System.EventHandler<bool> EnabledChanged;

        /// <summary>
        /// Only TargetId and the RX/RY/RW/RH rectangle are copied into new RegionMapping objects
        /// for Settings. The full live region objects, with any session flags, are handed back to
        /// SimuLight as the saved set.
        /// </summary>
        public void PersistRegions()
        {
            var inLive = SimuLight.GetRegions();
            Settings.Regions = inLive.Select(r => new RegionMapping
            {
                TargetId = r.TargetId,
                RX = r.RX, RY = r.RY, RW = r.RW, RH = r.RH
            }).ToList();
            // Keep the session tweaks (live-locked flag) across a custom-zones save.
            SimuLight.SetSavedRegions(inLive);
            // Saved after SimuLight has the regions, so the file and the running state agree.
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // Persist Settings + rebuild interaction copies (after a group/offset change).
        public void PersistGroups()
        {
            // Saves first, then rebuilds the immersion layout, uniform groups and interior groups
            // from the saved Settings, the same rebuild SetEnabled does on switch-on.
            this.SaveCommonSettings("GeneralSettings", Settings);
            UpdateImmersionLayout(true);
            UpdateUniformGroups();
            UpdateInteriorGroups();
        }

        // Grouped zones that share one colour -> move the whole group together.
        public void UpdateUniformGroups()
        {
            // Only groups flagged Uniform with at least one member count. Each becomes its own
            // list copy, so later edits to the group do not change what SimuLight holds.
            var uniform = Settings.Groups.Where(g => g.Uniform && g.Members != null && g.Members.Count > 0)
                .Select(g => (IReadOnlyList<string>)g.Members.ToList()).ToList();
            SimuLight.SetUniformGroups(uniform);
        }

        // Groups routed to the car guide (interior detail) — their zones travel with the cockpit.
        public void UpdateInteriorGroups()
        {
            // All interior groups' members are flattened into one list. A target listed in two
            // interior groups appears twice, and a group with an empty member list adds nothing.
            var interior = Settings.Groups
                .Where(g => g.Interior && g.Members != null)
                .SelectMany(g => g.Members).ToList();
            SimuLight.SetInteriorTargets(interior);
        }

        // Save the physical-placement spread (a one-off action, like the mask save).
        public void PersistPlacements()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
            // Placement changes must reach SimuLight while Immersion runs.
            UpdateImmersionLayout(true);
        }

        // One-click alignment: every placement key (a collapsed group or a single/expanded-group
        // target) gets an even slice of the field of view, ordered by its current azimuth.
        // A screenHit callback, when given, supplies the exact X/Y for a slice's centre angle.
        public bool AutoAlignPlacementsToScreens(System.Func<double, double[]> screenHit = null)
        {
            // Returns false without changing anything if the lights are not taken over or there
            // are no regions. Otherwise it writes placements, saves and returns true.
            if (!SimuLight.IsTakenOver)
                return false;
            var regions = SimuLight.GetRegions();
            if (regions.Count == 0)
                return false;

            // Regions are walked in EffectIndex order. A target in a collapsed group maps to the
            // group Id, so the whole group gets one slice. A target in an expanded group, or in no
            // group, keeps its own TargetId. The first group listing the target wins.
            var ordered = regions.OrderBy(r => r.EffectIndex).ToList();
            int count = ordered.Count;
            var keys = new List<string>();
            var defaultAz = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < count; i++)
            {
                var region = ordered[i];
                var group = Settings.Groups.FirstOrDefault(g => g.Members != null
                    && g.Members.Any(m => string.Equals(m, region.TargetId, System.StringComparison.OrdinalIgnoreCase)));
                string key = (group != null && group.Expanded) ? region.TargetId : (group?.Id ?? region.TargetId);
                if (!defaultAz.ContainsKey(key))
                {
                    keys.Add(key);
                    // The fallback azimuth spreads regions over -60°..+60° by their position among
                    // all regions, not among keys. With 5 regions, i=0 gives -60°, i=2 gives 0°
                    // and i=4 gives +60°. A lone region sits at 0°. A group key takes the value of
                    // its first member.
                    double frac = count <= 1 ? 0.5 : (double)i / (count - 1);
                    defaultAz[key] = -60.0 + 120.0 * frac;
                }
            }
            if (keys.Count == 0)
                return false;

            // Keys are ordered by their current angle. atan2(X, -Y) makes straight ahead (0, -1)
            // equal 0° and (1, 0) equal 90°, and Rotation is added on top. Keys without a
            // placement use the fallback azimuth.
            var sorted = keys.OrderBy(key =>
            {
                var existing = Settings.Placements.FirstOrDefault(p =>
                    string.Equals(p.Key, key, System.StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                    return defaultAz[key];
                return System.Math.Atan2(existing.X, -existing.Y) * 180.0 / System.Math.PI + existing.Rotation;
            }).ToList();

            // The first configured FOV wins: LightCast2, then Immersion, then 176°.
            double fov = Settings?.LightCast2?.Fov ?? Settings?.Immersion?.Fov ?? 176.0;
            double slice = fov / sorted.Count;
            for (int t = 0; t < sorted.Count; t++)
            {
                string key = sorted[t];
                // Each key gets the centre of an equal slice. With 176° and 4 keys, the slice is
                // 44° and the angles are -66°, -22°, 22° and 66°.
                double angle = -fov / 2.0 + (t + 0.5) * slice;
                var placement = Settings.Placements.FirstOrDefault(p =>
                    string.Equals(p.Key, key, System.StringComparison.OrdinalIgnoreCase));
                if (placement == null)
                {
                    placement = new PhysicalPlacement { Key = key };
                    Settings.Placements.Add(placement);
                }
                // The callback's answer is used only when it returns exactly two values. A null or
                // other-length result falls back to the polar placement.
                double[] hit = screenHit != null ? screenHit(angle) : null;
                if (hit != null && hit.Length == 2)
                {
                    placement.X = hit[0];
                    placement.Y = hit[1];
                }
                else
                {
                    // Keep the light's current distance (unless it is effectively at the origin).
                    double radius = 0.6;
                    // An existing placement at (0.3, -0.4) has radius 0.5. At -22° it becomes X ≈
                    // -0.187 and Y ≈ -0.464. A placement within 0.05 of the origin gets radius 0.6
                    // instead.
                    double current = System.Math.Sqrt(placement.X * placement.X + placement.Y * placement.Y);
                    if (current > 0.05)
                        radius = current;
                    double rad = angle * System.Math.PI / 180.0;
                    placement.X = radius * System.Math.Sin(rad);
                    placement.Y = -radius * System.Math.Cos(rad);
                }
                // Rotation is cleared so the angle read back by the sort on the next run is
                // exactly the azimuth written here.
                placement.Rotation = 0.0;
            }
            if (Settings.Immersion != null)
                Settings.Immersion.BarFan = slice;
            // Also rebuilds the immersion layout, so SimuLight gets the new placements straight
            // away.
            PersistPlacements();
            SimHub.Logging.Current.Info(string.Format(
                "[BrilaZo] Auto-align: {0} lights × {1:F1}° slices (FOV {2:F1}°), bar fan={3:F1}°",
                sorted.Count, slice, fov, slice));
            return true;
        }

        /// <summary>
        /// PersistColor, PersistImmersion, PersistClassic, PersistLightCast and
        /// PersistVehicleProfiles each save the whole Settings object. None of them pushes anything
        /// to SimuLight.
        /// </summary>
        public void PersistColor()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public void PersistImmersion()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public void PersistClassic()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public void PersistLightCast()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public void PersistVehicleProfiles()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // Masks saved at the old 128x72 grid are resampled to the current glass grid.
        private void MigrateMaskResolution()
        {
            // When SimuLight is null, both sizes fall back to the old grid, so the method returns
            // without changing anything.
            const int OldCols = 128;
            const int OldRows = 72;
            int cols = SimuLight?.GlassGridCols ?? OldCols;
            int rows = SimuLight?.GlassGridRows ?? OldRows;
            // Nothing to do when the current grid is still 128x72 or there are no profiles.
            if ((cols == OldCols && rows == OldRows) || Settings?.VehicleProfiles == null)
                return;

            bool changed = false;
            foreach (VehicleProfile profile in Settings.VehicleProfiles)
            {
                if (profile == null)
                    continue;
                // Only arrays of exactly 128*72 = 9216 cells are resampled, so a second run finds
                // nothing of that size and saves nothing. Each of the four masks is checked on its
                // own.
                if (profile.GlassMask != null && profile.GlassMask.Length == OldCols * OldRows)
                {
                    profile.GlassMask = MaskCompositor.ResampleNearest(profile.GlassMask, OldCols, OldRows, cols, rows);
                    changed = true;
                }
                if (profile.GlassBase != null && profile.GlassBase.Length == OldCols * OldRows)
                {
                    profile.GlassBase = MaskCompositor.ResampleNearest(profile.GlassBase, OldCols, OldRows, cols, rows);
                    changed = true;
                }
                if (profile.InteriorMask != null && profile.InteriorMask.Length == OldCols * OldRows)
                {
                    profile.InteriorMask = MaskCompositor.ResampleNearest(profile.InteriorMask, OldCols, OldRows, cols, rows);
                    changed = true;
                }
                if (profile.InteriorBase != null && profile.InteriorBase.Length == OldCols * OldRows)
                {
                    profile.InteriorBase = MaskCompositor.ResampleNearest(profile.InteriorBase, OldCols, OldRows, cols, rows);
                    changed = true;
                }
            }
            // The file is written only if at least one mask was resampled.
            if (changed)
            {
                this.SaveCommonSettings("GeneralSettings", Settings);
                SimHub.Logging.Current.Info(string.Format(
                    "[BrilaZo] Settings upgraded to v5: masks upscaled {0}x{1} -> {2}x{3}",
                    OldCols, OldRows, cols, rows));
            }
        }

        // A profile with only an interior mask/zones gets them copied over as its glass mask.
        private void MigrateInteriorMaskToGlass()
        {
            // Runs per profile. A mask counts as present only if it has at least one true cell, so
            // an all-false array is treated like a missing one.
            if (Settings?.VehicleProfiles == null)
                return;

            bool changed = false;
            foreach (VehicleProfile profile in Settings.VehicleProfiles)
            {
                if (profile == null)
                    continue;
                bool hasGlassZones = profile.GlassZones != null && profile.GlassZones.Count > 0;
                bool hasGlassMask = profile.GlassMask != null && System.Array.IndexOf(profile.GlassMask, true) >= 0;
                bool hasInteriorZones = profile.InteriorZones != null && profile.InteriorZones.Count > 0;
                bool hasInteriorMask = profile.InteriorMask != null && System.Array.IndexOf(profile.InteriorMask, true) >= 0;
                // Copies only when the glass side has neither zones nor a lit mask and the
                // interior side has one of them. Profiles with any glass data are left alone.
                if (!hasGlassZones && !hasGlassMask && (hasInteriorZones || hasInteriorMask))
                {
                    profile.GlassZones = MaskCompositor.CloneZones(profile.InteriorZones);
                    if (profile.InteriorBase != null)
                        profile.GlassBase = (bool[])profile.InteriorBase.Clone();
                    if (profile.InteriorMask != null)
                        profile.GlassMask = (bool[])profile.InteriorMask.Clone();
                    changed = true;
                }
            }
            if (changed)
                this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public static string NormProfileName(string name)
        {
            // Null or blank names become DefaultProfileName, and others are trimmed, so "  Race "
            // and "Race" refer to the same profile.
            return string.IsNullOrWhiteSpace(name) ? DefaultProfileName : name.Trim();
        }

        // All profiles of one car, most recently used first.
        public List<VehicleProfile> ProfilesFor(string game, string car)
        {
            // An empty car gives an empty list. The game compares case-insensitively, and a null
            // game matches only profiles whose Game is also null.
            if (Settings?.VehicleProfiles == null || string.IsNullOrEmpty(car))
                return new List<VehicleProfile>();
            return Settings.VehicleProfiles
                .Where(p => p != null
                    && string.Equals(p.Game, game, System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Car, car, System.StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.LastUsedTicks)
                .ToList();
        }

        public VehicleProfile FindProfile(string game, string car, string name)
        {
            string wanted = NormProfileName(name);
            // Both sides are normalised before the case-insensitive match, so an unnamed profile
            // is found by the default name.
            return ProfilesFor(game, car).FirstOrDefault(p =>
                string.Equals(NormProfileName(p.Name), wanted, System.StringComparison.OrdinalIgnoreCase));
        }

        public VehicleProfile FindGlassProfile(string game, string car)
        {
            // The most recently used profile for the car, whatever its name. Every per-car setter
            // below writes to this one and refreshes its LastUsedTicks, which keeps it first.
            return ProfilesFor(game, car).FirstOrDefault();
        }

        public void ApplyGlassProfile(string game, string car)
        {
            // With no profile, null is passed as the mask.
            SimuLight?.SetGlassMask(FindGlassProfile(game, car)?.GlassMask);
        }

        public bool SaveAutoGlassProfile(string game, string car, bool[] mask)
        {
            if (string.IsNullOrEmpty(car) || mask == null)
                return false;

            // Counts lit cells. Fewer than 64 is taken as a capture that saw nothing, and the
            // status text and log say so.
            int lit = 0;
            for (int i = 0; i < mask.Length; i++)
                if (mask[i]) lit++;

            if (lit < 64)
            {
                AutoGlassStatus = "Couldn't read the screen to map the windshield — is Live capture on and the game on track?";
                SimHub.Logging.Current.Info(string.Format(
                    "[BrilaZo] AutoGlass: learn produced almost nothing for '{0}' ({1} blocks) — capture likely not running",
                    car, lit));
                return false;
            }

            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            // The learned mask replaces the most recent profile's mask. The hand-drawn base and
            // zones are cleared, and the profile is flagged as auto.
            var profile = FindGlassProfile(game, car);
            if (profile == null)
            {
                profile = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(profile);
            }
            profile.GlassMask = mask;
            profile.GlassBase = null;
            profile.GlassZones = null;
            profile.GlassAuto = true;
            profile.LastUsedTicks = System.DateTime.UtcNow.Ticks;
            // Pushed to SimuLight and recorded as the last glass key "game::car" only when this
            // car is live. A null game is written as "?".
            if (IsLiveVehicle(game, car))
            {
                SimuLight?.SetGlassMask(mask);
                _lastGlassKey = (game ?? "?") + "::" + car;
            }
            this.SaveCommonSettings("GeneralSettings", Settings);
            // Bumped atomically after the save, so anything comparing revisions sees the change
            // once the profile is on disk.
            System.Threading.Interlocked.Increment(ref _glassProfileRevision);
            AutoGlassStatus = string.Format("Windshield learned ✓ — saved ({0} blocks). Shown below; tweak or re-Save to keep.", lit);
            SimHub.Logging.Current.Info(string.Format(
                "[BrilaZo] AutoGlass: SAVED learned glass for '{0}' — {1}/{2} lit blocks",
                car, lit, mask.Length));
            return true;
        }

        public void ApplyInteriorProfile(string game, string car)
        {
            SimuLight?.SetInteriorMask(FindGlassProfile(game, car)?.InteriorMask);
        }

        public void ApplyCockpitProfile(string game, string car)
        {
            SimuLight?.SetCockpitWeights(FindGlassProfile(game, car)?.CockpitWeights);
        }

        public void ApplyInteriorColorProfile(string game, string car)
        {
            var profile = FindGlassProfile(game, car);
            SimuLight?.SetInteriorPin(profile?.InteriorPin);
            // Without a profile these fall back to source "Default", no learned colour, 0 samples
            // and not held.
            SimuLight?.SetInteriorSource(profile?.InteriorSource ?? "Default");
            SimuLight?.SeedInteriorColor(profile?.InteriorLearned, profile?.InteriorLearnedN ?? 0);
            SimuLight?.SetInteriorLearnHeld(profile?.InteriorLearnedHeld ?? false);
        }

        // User-picked interior colour: normalised to a peak channel of 160 and held.
        public bool SetLearnedInteriorColorForCar(string game, string car, string hex)
        {
            if (string.IsNullOrEmpty(car) || string.IsNullOrEmpty(hex))
                return false;

            Color picked;
            try
            {
                picked = (Color)ColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return false;
            }

            // Scales the colour so its brightest channel is 160. For #402010 the peak is 64 and
            // the scale 2.5, giving #A05028. Colours whose peak is below 6 are rejected, and so
            // are strings ColorConverter cannot parse.
            byte peak = System.Math.Max(picked.R, System.Math.Max(picked.G, picked.B));
            if (peak < 6)
                return false;
            double scale = 160.0 / peak;
            string stored = string.Format("#{0:X2}{1:X2}{2:X2}",
                (int)System.Math.Round(picked.R * scale),
                (int)System.Math.Round(picked.G * scale),
                (int)System.Math.Round(picked.B * scale));

            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            var profile = FindGlassProfile(game, car);
            if (profile == null)
            {
                profile = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(profile);
            }
            profile.InteriorLearned = stored;
            // The sample count is raised to at least 300, and the colour is held and the source
            // switched to Learned. A user pick therefore outweighs and is not replaced by ongoing
            // learning.
            profile.InteriorLearnedN = System.Math.Max(profile.InteriorLearnedN, 300);
            profile.InteriorLearnedHeld = true;
            profile.InteriorSource = "Learned";
            profile.InteriorAutoPromoted = true;
            profile.LastUsedTicks = System.DateTime.UtcNow.Ticks;
            // For the live car, the hold is set before the colour is seeded, and the source is
            // switched last.
            if (IsLiveVehicle(game, car) && SimuLight != null)
            {
                SimuLight.SetInteriorLearnHeld(true);
                SimuLight.SeedInteriorColor(profile.InteriorLearned, profile.InteriorLearnedN);
                SimuLight.SetInteriorSource("Learned");
            }
            this.SaveCommonSettings("GeneralSettings", Settings);
            SimHub.Logging.Current.Info("[BrilaZo] Learned interior colour SET BY USER for '" + car + "': picked " + hex + " -> stored " + stored + " (held)");
            return true;
        }

        public void ResumeInteriorLearning(string game, string car)
        {
            var profile = FindGlassProfile(game, car);
            // Does nothing, and saves nothing, when there is no profile or its colour is not held.
            if (profile == null || !profile.InteriorLearnedHeld)
                return;
            profile.InteriorLearnedHeld = false;
            if (IsLiveVehicle(game, car))
                SimuLight?.SetInteriorLearnHeld(false);
            this.SaveCommonSettings("GeneralSettings", Settings);
            SimHub.Logging.Current.Info("[BrilaZo] Learned interior colour released for '" + car + "' — learning resumed");
        }

        public void SetInteriorSourceForCar(string game, string car, string source)
        {
            if (string.IsNullOrEmpty(car))
                return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            var profile = FindGlassProfile(game, car);
            if (profile == null)
            {
                profile = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(profile);
            }
            // The source string is stored and forwarded as given.
            profile.InteriorSource = source;
            profile.LastUsedTicks = System.DateTime.UtcNow.Ticks;
            if (IsLiveVehicle(game, car))
                SimuLight?.SetInteriorSource(source);
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // Stores the running learned interior colour once enough samples have accumulated.
        public void SaveInteriorColorLearned(string game, string car)
        {
            string learned;
            int samples;
            // Needs a learned colour from SimuLight with at least 60 samples. It does not change
            // held, source or LastUsedTicks.
            if (string.IsNullOrEmpty(car) || SimuLight == null
                || !SimuLight.TryGetLearnedInteriorColor(out learned, out samples) || samples < 60)
                return;

            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            var profile = FindGlassProfile(game, car);
            if (profile == null)
            {
                profile = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(profile);
            }
            profile.InteriorLearned = learned;
            profile.InteriorLearnedN = samples;
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public void SaveSettings()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // Number of cockpit blocks whose learned weight is clearly set.
        public int CockpitMaskBlockCount(string game, string car)
        {
            byte[] weights = FindGlassProfile(game, car)?.CockpitWeights;
            if (weights == null)
                return 0;
            int blocks = 0;
            // Only weights above 24 (of 255) count, so faint learned weights are left out.
            foreach (byte w in weights)
                if (w > 24) blocks++;
            return blocks;
        }

        /// <summary>
        /// Clears the cockpit weights, screenshot and learned interior colour. A "Custom" interior
        /// source is kept and anything else goes back to "Default". SimuLight is reset for the live
        /// car even when no profile exists. The auto-cockpit state is then cleared so learning
        /// starts over, and a fresh screenshot is taken.
        /// </summary>
        public void ResetCockpitLearning(string game, string car)
        {
            if (string.IsNullOrEmpty(car))
                return;

            var profile = FindGlassProfile(game, car);
            if (profile != null)
            {
                profile.CockpitWeights = null;
                profile.CockpitLearnedTicks = 0L;
                profile.AfxShotJpeg = null;
                profile.AfxShotTicks = 0L;
                profile.InteriorLearned = null;
                profile.InteriorLearnedN = 0;
                profile.InteriorLearnedHeld = false;
                profile.InteriorAutoPromoted = false;
                if (!string.Equals(profile.InteriorSource, "Custom", System.StringComparison.OrdinalIgnoreCase))
                    profile.InteriorSource = "Default";
                this.SaveCommonSettings("GeneralSettings", Settings);
            }
            if (IsLiveVehicle(game, car) && SimuLight != null)
            {
                SimuLight.SetCockpitWeights(null);
                SimuLight.ResetCabinHue();
                SimuLight.SetInteriorLearnHeld(false);
                SimuLight.SetInteriorSource(profile?.InteriorSource ?? "Default");
            }
            _autoCockpitKey = null;
            _autoCockpitArmed = false;
            _autoCockpitRefreshing = false;
            _autoCockpitLearnKey = null;
            _lastCockpitLearnUtc = default(System.DateTime);
            RetakeAutoFxScreenshot();
            SimHub.Logging.Current.Info("[BrilaZo] Cockpit learning RESET for '" + car + "' — mask and interior colour will re-learn");
        }

        public void SetInteriorPinForCar(string game, string car, string hexOrNull)
        {
            if (string.IsNullOrEmpty(car))
                return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            var profile = FindGlassProfile(game, car);
            if (profile == null)
            {
                profile = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(profile);
            }
            // Null clears the pin. The value is passed to SimuLight as it is.
            profile.InteriorPin = hexOrNull;
            profile.LastUsedTicks = System.DateTime.UtcNow.Ticks;
            if (IsLiveVehicle(game, car))
                SimuLight?.SetInteriorPin(hexOrNull);
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// With a name, the named profile is used, or created under the normalised name. Without
        /// one, the most recent profile is used, or a new one under the default name.
        /// </summary>
        public void SaveCockpitProfile(string game, string car, byte[] weights, string name = null)
        {
            if (string.IsNullOrEmpty(car) || weights == null)
                return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            var profile = name != null ? FindProfile(game, car, name) : FindGlassProfile(game, car);
            if (profile == null)
            {
                profile = new VehicleProfile { Game = game, Car = car, Name = NormProfileName(name) };
                Settings.VehicleProfiles.Add(profile);
            }
            profile.CockpitWeights = weights;
            profile.CockpitLearnedTicks = System.DateTime.UtcNow.Ticks;
            profile.LastUsedTicks = System.DateTime.UtcNow.Ticks;
            if (IsLiveVehicle(game, car))
                SimuLight?.SetCockpitWeights(weights);
            this.SaveCommonSettings("GeneralSettings", Settings);
        }
    }
}
