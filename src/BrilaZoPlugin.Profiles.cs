/*
 * Keeps the per-car profiles in Settings.VehicleProfiles and pushes them into the running light
 * engine (SimuLight). Most public methods follow one sequence: make sure the profile list exists,
 * find the car's profile or create one keyed by game and car, change its fields, send the same
 * values to SimuLight only when IsLiveVehicle says the car is the one being driven, and then save
 * the whole Settings object under "GeneralSettings". Reference frames for the windshield learn and
 * the FX Mapping cell are kept in two small mailboxes, each behind its own lock. Each mailbox has
 * a sequence counter so a consumer can tell when a new frame has arrived. Presets are looked up by
 * name and applied to the live colour, immersion and AutoFx settings; a manual choice holds the
 * day/night auto-switch until ResumeDayNightAuto releases it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SimHub.Plugins;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        // In-game per-car reset, driven from the header context menu (the drift-box
        // pattern). Learned cockpit weights and learned interior colour are dropped
        // from BOTH the live vehicle and this car's saved profile; the mask re-learns
        // (timed dark/light phases) and the colour drifts back to the home hue.
        public void ResetCockpitLearning(string game, string car)
        {
            // An empty car name returns at once, so neither the saved profile, the live engine nor
            // the auto-arming state changes.
            if (string.IsNullOrEmpty(car)) return;
            // The profile is whichever one FindGlassProfile resolves for this car; when none
            // exists, the saved-side reset is skipped but the live reset and the re-arm below
            // still run.
            var p = FindGlassProfile(game, car);
            if (p != null)
            {
                // The weights are cleared together with their learned time, aspect and screen
                // selection, so no capture metadata is left pointing at a map that no longer
                // exists.
                p.CockpitWeights = null;
                p.CockpitLearnedTicks = 0;
                p.CockpitAspect = 0;
                p.CockpitScreens = null;
                // Snapshot too — Interior Pin's Current is the most prominent
                // source tile, so a Reset must clear it (an orphaned snippet
                // must surface as drift, never as a quiet source).
                p.AfxShotJpeg = null;
                p.AfxShotScreens = null;
                p.AfxShotTicks = 0;
                // The learned colour, its sample count and its held flag are cleared as a set, so
                // no half-learned colour stays in the profile.
                p.InteriorLearned = null;
                p.InteriorLearnedN = 0;
                p.InteriorLearnedHeld = false;
                p.InteriorAutoPromoted = false;
                // Back to the Default tile (as after a fresh install) unless a
                // user-built Custom pin must survive the mask reset.
                if (!string.Equals(p.InteriorSource, "Custom",
                        StringComparison.OrdinalIgnoreCase))
                    p.InteriorSource = DefaultProfileName;
                // A single save covers every field cleared above, and it runs only when a profile
                // was found.
                this.SaveCommonSettings("GeneralSettings", Settings);
            }
            // Only the car being driven gets live changes; for any other car the cleared profile
            // is all that changes.
            if (IsLiveVehicle(game, car) && SimuLight != null)
            {
                // Null weights drop the live cockpit map, ResetCabinHue restarts the colour, and
                // releasing the learn hold lets it move again.
                SimuLight.SetCockpitWeights(null);
                SimuLight.ResetCabinHue();
                SimuLight.SetInteriorLearnHeld(false);
                // When no profile exists (p is null) or its source is null, the live source falls
                // back to DefaultProfileName. This matches what a saved profile would now hold
                // unless it was pinned to Custom.
                SimuLight.SetInteriorSource(p?.InteriorSource
                    ?? DefaultProfileName);
            }
            // Re-arm the session auto-enable + re-learn immediately: Reset must mean
            // "re-learn now" (timed mask learn / adaptive colour from the NEXT frames),
            // not merely "drop saved state that re-learns whenever telemetry happens to
            // change". Without this a same-car Reset could visually do nothing.
            _autoCockpitKey = null;           // lets the arming block run again
            _autoCockpitArmed = false;
            _autoCockpitRefreshing = false;   // a stale in-flight result must not resave
            // The learn key is cleared and the last learn time is set to MinValue, so any
            // elapsed-time check against it sees a huge gap and passes on the next evaluation.
            _autoCockpitLearnKey = null;
            _lastCockpitLearnUtc = DateTime.MinValue;
            // Take a fresh In Car View reference for the grid cell too.
            RetakeAutoFxScreenshot();
            SimHub.Logging.Current.Info(
                $"[BrilaZo] Cockpit learning RESET for '{car}' — mask and interior colour will re-learn");
        }

        /// <summary>Manually pins the car's Interior Pin target colour (hex without
        /// '#'), or clears it (null/empty). Drives the accept-preview swatch's
        /// Pin / Roam toggle and the preview options' "Pin this car" item — so a
        /// model whose display reads differently from spot (a cream cockpit view
        /// off the bright dash main source) can be held.</summary>
        public void SetInteriorPinForCar(string game, string car, string hexOrNull)
        {
            // An empty car name is ignored; no profile is created for it.
            if (string.IsNullOrEmpty(car)) return;
            // The list is created on demand, so the find-or-create below also works on the very
            // first profile ever saved.
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            var p = FindGlassProfile(game, car);
            // Pinning a car that has no profile creates a bare one keyed only by game and car, so
            // the pin is stored even before any mask exists.
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(p);
            }
            p.InteriorPin = hexOrNull;   // null = explicit Roam (still a declared source)
            // LastUsedTicks is stamped with UTC ticks on every pin change, Roam included.
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            // SimuLight may be null; the null-conditional then skips the live push, but the pin is
            // still persisted below.
            if (IsLiveVehicle(game, car)) SimuLight?.SetInteriorPin(hexOrNull);
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Persists a cockpit weight map learned elsewhere (the standalone Cockpit
        /// learning tab) into this car's profile, keyed to the CURRENT capture
        /// selection + aspect, and applies it live when that car is driving.
        /// Reversible with Reset Learning — the map is the explicit opt-in.
        /// </summary>
        public void SaveCockpitProfile(string game, string car, byte[] weights,
                                       string name = null)
        {
            // Null weights are rejected rather than treated as a clear; clearing is done by
            // ResetCockpitLearning.
            if (string.IsNullOrEmpty(car) || weights == null) return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            // With a name, the exact named profile is the target; without one, the car's current
            // glass profile is. A profile created here stores its name through NormProfileName.
            var p = name != null ? FindProfile(game, car, name) : FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car,
                    Name = NormProfileName(name) };
                Settings.VehicleProfiles.Add(p);
            }
            // The learned time, aspect and screen selection are written together with the map, so
            // the profile records the capture layout it was learned under.
            p.CockpitWeights = weights;
            p.CockpitLearnedTicks = DateTime.UtcNow.Ticks;
            // CaptureAspect and CaptureScreens are read at save time, so the stored aspect and
            // screens describe the current capture selection, not the one active when the map was
            // learned.
            p.CockpitAspect = CaptureAspect;
            p.CockpitScreens = CaptureScreens;
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            // The new map goes live only for the driven car; for any other car it is only
            // persisted.
            if (IsLiveVehicle(game, car)) SimuLight?.SetCockpitWeights(weights);
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>Persists the auto-captured reference frame (the FX Mapping grid cell's
        /// screenshot) as this car's JPEG — one per car session, updatable via Retake.</summary>
        private void PersistAutoFxShot(byte[] bgra, int w, int h, string game, string car)
        {
            // A null buffer, a non-positive width or height, or an empty car returns before any
            // bitmap work, leaving the profile as it was.
            if (bgra == null || w <= 0 || h <= 0 || string.IsNullOrEmpty(car)) return;
            try
            {
                byte[] jpeg = null;
                // The bitmap uses 32bpp ARGB, whose in-memory byte order on little-endian Windows
                // is B, G, R, A, so the BGRA bytes can be copied in without swizzling.
                using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                                            ImageLockMode.WriteOnly, bmp.PixelFormat);
                    try
                    {
                        // Source rows are packed at w*4 bytes, but the bitmap's Stride may be
                        // padded, so each row is copied to its own Scan0 offset instead of one
                        // block copy. For example, w=1280 gives 5120-byte rows.
                        int row = w * 4;
                        for (int y = 0; y < h; y++)
                            Marshal.Copy(bgra, y * row, IntPtr.Add(data.Scan0, y * data.Stride), row);
                    }
                    finally { bmp.UnlockBits(data); }

                    // Downsample for storage.
                    Bitmap sized = w > 640
                        ? new Bitmap(bmp, 640, Math.Max(1, (int)Math.Round(h * (640.0 / w))))
                        : bmp;
                    // sized is either a scaled copy or bmp itself. Frames wider than 640 are
                    // scaled to 640 wide, keeping the aspect: 1920x1080 becomes 640 by
                    // round(1080*640/1920) = 360. Math.Max keeps very wide strips at least one
                    // pixel tall.
                    try
                    {
                        // The JPEG encoder is found by its format GUID; if none is installed, jpeg
                        // stays null and the method returns without touching the profile.
                        var enc = ImageCodecInfo.GetImageEncoders()
                                                .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        if (enc != null)
                        {
                            using (var ep = new EncoderParameters(1))
                            using (var ms = new MemoryStream())
                            {
                                // Quality 75 is passed as a long because the Quality encoder
                                // parameter takes a 64-bit value.
                                ep.Param[0] = new EncoderParameter(Encoder.Quality, 75L);
                                sized.Save(ms, enc, ep);
                                jpeg = ms.ToArray();
                            }
                        }
                    }
                    finally { if (!ReferenceEquals(sized, bmp)) sized.Dispose(); }
                }
                // A failed encode leaves jpeg null, so nothing is stored or saved.
                if (jpeg == null) return;

                if (Settings.VehicleProfiles == null)
                    Settings.VehicleProfiles = new List<VehicleProfile>();
                // Find-or-create, so the shot is kept even for a car that has no masks yet.
                var p = FindGlassProfile(game, car);
                if (p == null)
                {
                    p = new VehicleProfile { Game = game, Car = car };
                    Settings.VehicleProfiles.Add(p);
                }
                // The shot, its time and the screen layout it was taken under are stored together,
                // so later code can tell which layout the picture belongs to.
                p.AfxShotJpeg = jpeg;
                p.AfxShotTicks = DateTime.UtcNow.Ticks;
                p.AfxShotScreens = CaptureScreens;
                // Deliberately does NOT clear ReferenceJpeg.
                this.SaveCommonSettings("GeneralSettings", Settings);
            }
            catch (Exception ex)
            {
                // Any failure in building, scaling or encoding the bitmap is logged as a warning
                // and swallowed, so the caller never sees an exception from here.
                SimHub.Logging.Current.Warn($"[BrilaZo] Auto FX snapshot persist failed: {ex.Message}");
            }
        }

        /// <summary>In-game copy for a car that already learned: clones the FULL
        /// learning (cockpit mask + interior colour) from one car's profile to
        /// another's, persists it, and applies live if the target is driving.</summary>
        public bool CopyLearningToCar(string srcGame, string srcCar,
                                      string dstGame, string dstCar)
        {
            // The source must exist and carry at least one of four things: cockpit weights, a
            // learned interior colour, an Interior Pin or a reference shot. Otherwise the method
            // returns false and changes nothing, and an empty destination car name is also refused.
            var src = FindGlassProfile(srcGame, srcCar);
            if (src == null || string.IsNullOrEmpty(dstCar)
                || (src.CockpitWeights == null && string.IsNullOrEmpty(src.InteriorLearned)
                    && string.IsNullOrEmpty(src.InteriorPin) && src.AfxShotJpeg == null)) return false;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new List<VehicleProfile>();
            // The destination is found or created, so learning can be copied onto a car that has
            // never been profiled.
            var p = FindGlassProfile(dstGame, dstCar);
            if (p == null)
            {
                p = new VehicleProfile { Game = dstGame, Car = dstCar };
                Settings.VehicleProfiles.Add(p);
            }
            // Every piece can be absent: a profile may carry only an interior
            // colour (+ maybe hand-set Interior Pin) and no cockpit mask.
            p.CockpitWeights = src.CockpitWeights == null ? null
                : (byte[])src.CockpitWeights.Clone();
            // The weight array is cloned, so the two cars do not share one array. When the source
            // has no weights, the destination's map, time, aspect and screens are cleared rather
            // than kept, so a copy replaces the destination's cockpit learning entirely.
            p.CockpitLearnedTicks = src.CockpitWeights == null ? 0 : DateTime.UtcNow.Ticks;
            p.CockpitAspect = src.CockpitWeights == null ? 0 : src.CockpitAspect;
            p.CockpitScreens = src.CockpitWeights == null ? null : src.CockpitScreens;
            // The interior fields are copied as they are, nulls included, so the destination's own
            // learned colour, source and pin are overwritten even when the source lacks them.
            p.InteriorLearned = src.InteriorLearned;
            p.InteriorLearnedN = src.InteriorLearnedN;
            p.InteriorLearnedHeld = src.InteriorLearnedHeld;
            p.InteriorSource = src.InteriorSource;
            p.InteriorPin = src.InteriorPin;
            p.InteriorAutoPromoted = src.InteriorAutoPromoted;
            if (src.AfxShotJpeg != null)
            {
                p.AfxShotJpeg = (byte[])src.AfxShotJpeg.Clone();
                p.AfxShotScreens = src.AfxShotScreens;
                p.AfxShotTicks = src.AfxShotTicks;
            }
            // LastUsedTicks is the copy time, not the source's.
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            // For the driven car, the live engine gets the weights, the hold flag, the seeded
            // colour with its sample count, the source (defaulted when null) and the pin, in that
            // order.
            if (IsLiveVehicle(dstGame, dstCar) && SimuLight != null)
            {
                SimuLight.SetCockpitWeights(p.CockpitWeights);
                SimuLight.SetInteriorLearnHeld(p.InteriorLearnedHeld);
                SimuLight.SeedInteriorColor(p.InteriorLearned, p.InteriorLearnedN);
                SimuLight.SetInteriorSource(p.InteriorSource
                    ?? DefaultProfileName);
                SimuLight.SetInteriorPin(p.InteriorPin);
            }
            this.SaveCommonSettings("GeneralSettings", Settings);
            SimHub.Logging.Current.Info(
                $"[BrilaZo] Learning copied: '{srcCar}' ({srcGame}) -> '{dstCar}' ({dstGame})");
            // Returns true after saving; false is returned only by the source check at the top.
            return true;
        }

        /// <summary>Profiles carrying copy-able learning (cockpit mask, interior
        /// colour and/or a reference shot) — the per-car copy menu's source list.</summary>
        public List<VehicleProfile> LearnedProfiles()
        {
            // A new list is built on each call, and a missing Settings or profile list yields an
            // empty list, never null.
            var list = new List<VehicleProfile>();
            var profiles = Settings?.VehicleProfiles;
            if (profiles == null) return list;
            // Null entries and profiles without a car are skipped. A profile qualifies with
            // cockpit weights, a learned colour or a stored reference shot; any one of these is
            // enough.
            foreach (var p in profiles)
                if (p != null && !string.IsNullOrEmpty(p.Car)
                    && (p.CockpitWeights != null || !string.IsNullOrEmpty(p.InteriorLearned)
                        || p.AfxShotJpeg != null))
                    list.Add(p);
            return list;
        }

        /// <summary>Persists a learned or edited interior exclusion mask for a specific car
        /// AND applies it live if that car is the one currently in the cockpit. Pass null
        /// for <paramref name="mask"/> to clear. Optional reference JPEG
        /// gets attached as the visual marker for the Edit panel.
        /// <paramref name="name"/> targets a profile by name; creates it if absent
        /// (the FX Mapping cell's profile creator).</summary>
        public void SaveInteriorProfile(string game, string car, bool[] mask, byte[] referenceJpeg = null,
                                        string name = null,
                                        bool[] baseLayer = null,
                                        System.Collections.Generic.List<RendaTro.Interop.MaskZone> zones = null)
        {
            // An empty car name is ignored; no profile is created for it.
            if (string.IsNullOrEmpty(car)) return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new System.Collections.Generic.List<VehicleProfile>();
            // A named call targets or creates that named profile; an unnamed call uses the car's
            // current glass profile.
            var p = name != null ? FindProfile(game, car, name) : FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car,
                    Name = NormProfileName(name) };
                Settings.VehicleProfiles.Add(p);
            }
            p.InteriorMask = mask;      // composite alias (== union of the two layers)
            p.InteriorBase = baseLayer; // the manual layer — kept independently
            p.InteriorZones = zones;    // named layered zones — the source of truth
            // A null reference photo keeps the existing ReferenceJpeg rather than clearing it, so
            // a mask-only save keeps the Edit panel's picture.
            if (referenceJpeg != null) p.ReferenceJpeg = referenceJpeg;
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            // Only the composite mask goes to the live engine; the base layer and zones are only
            // persisted.
            if (IsLiveVehicle(game, car))
                SimuLight?.SetInteriorMask(mask);
            // Saves even when the car is not live, so the edit is kept for the next time that car
            // is driven.
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Saves the whole Settings object and nothing else; the caller has already changed the
        /// settings it wants kept.
        /// </summary>
        public void PersistLightCast2()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }
        /// <summary>
        /// Also a save of the whole Settings object; it changes no values itself.
        /// </summary>
        public void PersistIdle()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Copies the car's stored tuning into global Settings.LightCast and bumps
        /// _lightCastRevision. Unlike the mask setters, it does not check IsLiveVehicle: it
        /// rewrites the global tuning for whichever car is asked.
        /// </summary>
        public void ApplyVehicleLightCast(string game, string car)
        {
            var p = FindGlassProfile(game, car);
            var lc = p?.LightCast;
            // A car with no profile, or a profile without stored tuning, leaves the global tuning
            // and its revision unchanged.
            if (lc == null) return;                 // no profile → keep current tuning
            // A clone is installed, not the profile's own instance, so later edits to the global
            // tuning work on a separate object.
            Settings.LightCast = lc.Clone();
            SimuLight?.SetLightCastParams(Settings.LightCast);
            // The revision counter is bumped with Interlocked, so the increment is atomic even if
            // another thread reads or bumps it at the same time.
            System.Threading.Interlocked.Increment(ref _lightCastRevision);
        }

        /// <summary>
        /// Only stores a clone of the tuning in the profile and saves; it does not change the
        /// global tuning, push it live or bump the revision.
        /// </summary>
        public void SaveVehicleLightCast(string game, string car, RendaTro.Interop.LightCastParams tuning)
        {
            if (string.IsNullOrEmpty(car) || tuning == null) return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new System.Collections.Generic.List<VehicleProfile>();
            var p = FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(p);
            }
            p.LightCast = tuning.Clone();
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// When the profile or its stored tuning is absent, the method returns without saving.
        /// </summary>
        public void ClearVehicleLightCast(string game, string car)
        {
            var p = FindGlassProfile(game, car);
            if (p?.LightCast == null) return;
            p.LightCast = null;
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// True only when the car's resolved profile exists and stores its own LightCast tuning.
        /// </summary>
        public bool HasVehicleLightCast(string game, string car) =>
            FindGlassProfile(game, car)?.LightCast != null;

        /// <summary>
        /// Same flow as ApplyVehicleLightCast for the second tuning set, with its own global field
        /// and its own revision counter.
        /// </summary>
        public void ApplyVehicleLightCast2(string game, string car)
        {
            var lc = FindGlassProfile(game, car)?.LightCast2;
            if (lc == null) return;
            Settings.LightCast2 = lc.Clone();
            SimuLight?.SetLightCast2Params(Settings.LightCast2);
            System.Threading.Interlocked.Increment(ref _lightCast2Revision);
        }

        /// <summary>
        /// Stores a clone of the second tuning set in the car's profile (created if missing); the
        /// live settings are not touched.
        /// </summary>
        public void SaveVehicleLightCast2(string game, string car, RendaTro.Interop.LightCast2Params tuning)
        {
            if (string.IsNullOrEmpty(car) || tuning == null) return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new System.Collections.Generic.List<VehicleProfile>();
            var p = FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(p);
            }
            p.LightCast2 = tuning.Clone();
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Removes only the profile's LightCast2 and saves; with nothing stored, no save happens.
        /// </summary>
        public void ClearVehicleLightCast2(string game, string car)
        {
            var p = FindGlassProfile(game, car);
            if (p?.LightCast2 == null) return;
            p.LightCast2 = null;
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// True only when the car's resolved profile stores its own LightCast2 tuning.
        /// </summary>
        public bool HasVehicleLightCast2(string game, string car) =>
            FindGlassProfile(game, car)?.LightCast2 != null;

        /// <summary>
        /// Same find-or-create and save flow as SaveInteriorProfile, but it writes the glass mask,
        /// its base layer and its zones.
        /// </summary>
        public void SaveGlassProfile(string game, string car, bool[] mask, byte[] referenceJpeg = null,
                                     string name = null,
                                     bool[] baseLayer = null,
                                     System.Collections.Generic.List<RendaTro.Interop.MaskZone> zones = null)
        {
            if (string.IsNullOrEmpty(car)) return;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new System.Collections.Generic.List<VehicleProfile>();
            var p = name != null ? FindProfile(game, car, name) : FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car,
                    Name = NormProfileName(name) };
                Settings.VehicleProfiles.Add(p);
            }
            p.GlassMask = mask;
            p.GlassBase = baseLayer;
            p.GlassZones = zones;
            p.GlassAuto = false;   // a saved mask is final; only Learn sets it back to true
            // As with interior masks, a null reference photo keeps the stored one.
            if (referenceJpeg != null) p.ReferenceJpeg = referenceJpeg;
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            if (IsLiveVehicle(game, car))
            {
                SimuLight?.SetGlassMask(mask);
                // The live key is "game::car", with "?" for a null game; for example, game "AC"
                // and car "bmw" give "AC::bmw". CreateProfile and ApplyProfileToLive build it the
                // same way.
                _lastGlassKey = $"{game ?? "?"}::{car}";
            }
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // Rename flips a profile's Name field; the view's _selected identity
        // is (Game, Car, Name) so the caller must re-anchor after this returns.
        // Returns false on missing/duplicate target so the dialog can flag it
        // without needing to know what FindProfile knows.
        public bool RenameProfile(string game, string car, string oldName, string newName)
        {
            // The old name must resolve for this game and car, or false is returned before
            // anything changes.
            var p = FindProfile(game, car, oldName);
            if (p == null) return false;
            // The new name is normalised before the duplicate check and storage, so the check and
            // the stored name use the same form.
            string norm = NormProfileName(newName);
            var dup = FindProfile(game, car, norm);
            // A match that is the same profile is allowed, so renaming a profile to its own
            // normalised name succeeds and simply saves again.
            if (dup != null && !ReferenceEquals(dup, p)) return false;
            p.Name = norm;
            this.SaveCommonSettings("GeneralSettings", Settings);
            return true;
        }

        // Creates a NEW profile for (game, car) from the grid editor's current
        // mask. Returns false on duplicate name.
        public bool CreateProfile(string game, string car, string name, bool interiorTarget,
                                  bool[] composite, bool[] baseLayer,
                                  System.Collections.Generic.List<RendaTro.Interop.MaskZone> zones,
                                  byte[] referenceJpeg)
        {
            // Both the car and a non-blank name are required; otherwise false is returned and
            // nothing is created.
            if (string.IsNullOrEmpty(car) || string.IsNullOrWhiteSpace(name)) return false;
            string norm = NormProfileName(name);
            // A duplicate name returns false before the list is touched.
            if (FindProfile(game, car, norm) != null) return false;
            if (Settings.VehicleProfiles == null)
                Settings.VehicleProfiles = new System.Collections.Generic.List<VehicleProfile>();

            // Seed the new profile from the OTHER target's current state so the
            // grid editor's "Save New" carries the inactive sibling's mask along
            // (the common case is: tweak interior, save new — the cockpit mask
            // must come along, not vanish from the new profile).
            var src = FindGlassProfile(game, car);
            var p = new VehicleProfile { Game = game, Car = car, Name = norm };
            // interiorTarget picks which side gets the editor's arrays. When true, the interior
            // fields take composite, baseLayer and zones, and the glass fields are cloned from the
            // car's current profile; when false it is the other way round. A missing source leaves
            // the cloned side null.
            p.GlassMask = interiorTarget ? (bool[])src?.GlassMask?.Clone() : composite;
            p.GlassBase = interiorTarget ? (bool[])src?.GlassBase?.Clone() : baseLayer;
            p.GlassZones = interiorTarget
                ? RendaTro.Interop.MaskCompositor.CloneZones(src?.GlassZones)
                : zones;
            // GlassAuto is inherited only when the editor worked on the interior. A glass edit
            // produces a fixed mask, so the flag is false, as in SaveGlassProfile.
            p.GlassAuto = interiorTarget && (src?.GlassAuto ?? false);
            p.InteriorMask = interiorTarget ? composite : (bool[])src?.InteriorMask?.Clone();
            p.InteriorBase = interiorTarget ? baseLayer : (bool[])src?.InteriorBase?.Clone();
            p.InteriorZones = interiorTarget
                ? zones
                : RendaTro.Interop.MaskCompositor.CloneZones(src?.InteriorZones);
            // Without a new reference photo, the current profile's photo is carried over, if there
            // is one.
            p.ReferenceJpeg = referenceJpeg ?? src?.ReferenceJpeg;
            // Per-car tuning, seeded from the CURRENT params — a new profile inherits the
            // look the driver already has rather than jumping to defaults (which would
            // visibly shift the lighting on the very Save New click).
            p.LightCast = (Settings.LightCast ?? RendaTro.Interop.LightCastParams.CreateDefault()).Clone();
            p.LightCast2 = (Settings.LightCast2 ?? RendaTro.Interop.LightCast2Params.CreateDefault()).Clone();
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            // The profile is added only after every field is set, and the name check above keeps
            // (game, car, name) unique at creation.
            Settings.VehicleProfiles.Add(p);
            // For the driven car, both masks go live at once, so the new profile takes over from
            // whichever one was showing.
            if (IsLiveVehicle(game, car))
            {
                SimuLight?.SetGlassMask(p.GlassMask);
                SimuLight?.SetInteriorMask(p.InteriorMask);
                _lastGlassKey = $"{game ?? "?"}::{car}";
            }
            this.SaveCommonSettings("GeneralSettings", Settings);
            return true;
        }

        // Applies a specific named profile (the picker's Apply) to the live car,
        // so the panel can let the driver play with the live effect without leaving.
        public void ApplyProfileToLive(string game, string car, string name)
        {
            // Does nothing unless the car is being driven and the named profile resolves; nothing
            // is saved in that case.
            if (!IsLiveVehicle(game, car)) return;
            var p = FindProfile(game, car, name);
            if (p == null) return;
            // The chosen profile is stamped as last used before its masks go live; a null mask is
            // passed through as null.
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            SimuLight?.SetGlassMask(p.GlassMask);
            SimuLight?.SetInteriorMask(p.InteriorMask);
            // Per-car look: apply the profile's own tuning when it stores one, so
            // swapping to this profile re-tunes the ambience for the car directly.
            if (p.LightCast != null)
            {
                Settings.LightCast = p.LightCast.Clone();
                SimuLight?.SetLightCastParams(Settings.LightCast);
                System.Threading.Interlocked.Increment(ref _lightCastRevision);   // reselect base
            }
            if (p.LightCast2 != null)
            {
                Settings.LightCast2 = p.LightCast2.Clone();
                SimuLight?.SetLightCast2Params(Settings.LightCast2);
                System.Threading.Interlocked.Increment(ref _lightCast2Revision);  // reselect base
            }
            // The live key is recorded in the same "game::car" form as the save paths.
            _lastGlassKey = $"{game ?? "?"}::{car}";
            // The save keeps the new LastUsedTicks and any tuning copied into the global settings.
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // Deletes the named profile, or the car's current one when no name is given.
        public void DeleteGlassProfile(string game, string car, string name = null)
        {
            // With a name, exactly that profile is deleted; without one, FindGlassProfile's choice
            // is.
            var p = name != null ? FindProfile(game, car, name) : FindGlassProfile(game, car);
            if (p == null || Settings?.VehicleProfiles == null) return;
            Settings.VehicleProfiles.Remove(p);
            // If the deleted profile was driving the live mask, fall back to whatever's next.
            if (IsLiveVehicle(game, car))
            {
                // After removal, FindGlassProfile resolves again. If no profile is left for the
                // car, null masks are sent and the live masks are cleared.
                var fallback = FindGlassProfile(game, car);
                SimuLight?.SetGlassMask(fallback?.GlassMask);
                SimuLight?.SetInteriorMask(fallback?.InteriorMask);
            }
            // Saves only after a profile was actually found and removed.
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Game and car are both compared case-insensitively with the current session; a null game
        /// matches only while CurrentGame is also null.
        /// </summary>
        private bool IsLiveVehicle(string game, string car) =>
            string.Equals(game, CurrentGame, StringComparison.OrdinalIgnoreCase)
            && string.Equals(car, CurrentCar, StringComparison.OrdinalIgnoreCase);

        // ---- Windshield learn: reference-frame mailbox -------------------------

        /// <summary>Deposits the current window-scaled BGRA preview frame where
        /// the driver can grab it for the windshield master-mask learn. Grabbed
        /// straight from the running preview engine — the exact same producer the
        /// lone View preview and the multi-screen composite draw — so the learn's inputs
        /// match the dash the driver sees, for either capture selection. Driven
        /// only from the learn button's click handler: zero per-tick cost.</summary>
        public void CaptureWindshieldFrame()
        {
            // When no engine exists or no preview frame can be copied, the mailbox keeps its
            // previous frame and sequence; only the log line differs.
            if (SimuLight != null && SimuLight.TryCopyPreviewFrame(1280, out var bgra, out var w, out var h))
            {
                // Buffer, size and sequence are replaced together under _capLock, so a reader
                // never sees a new buffer with old dimensions.
                lock (_capLock)
                {
                    _capBgra = bgra;
                    _capW = w;
                    _capH = h;
                    // The sequence rises once per successful capture; consumers compare it with
                    // the last value they sampled.
                    _capSeq++;
                }
                SimHub.Logging.Current.Info(
                    $"[BrilaZo] Windshield frame captured ({w}x{h}) via action.");
            }
            else
            {
                SimHub.Logging.Current.Info(
                    "[BrilaZo] Windshield capture action: no frame available yet.");
            }
        }

        /// <summary>Increment fires each time a fresh reference frame lands, so the
        /// consuming window can latch onto frames it hasn't sampled yet.</summary>
        public int CapturedFrameSeq { get { lock (_capLock) return _capSeq; } }
        /// <summary>
        /// Same read-under-lock pattern as CapturedFrameSeq, but for the FX Mapping snapshot, under
        /// _afxShotLock.
        /// </summary>
        public int AutoFxShotSeq { get { lock (_afxShotLock) return _afxShotSeq; } }

        /// <summary>Latest captured reference frame, cloned out for the consumer
        /// thread. Returns false (and clears out-params) when no frame has been
        /// captured yet — the Learn button is the sole producer.</summary>
        public bool TryGetCapturedFrame(out byte[] bgra, out int w, out int h)
        {
            // The buffer is cloned while the lock is held, so the consumer gets its own copy; the
            // capture method always stores a new array rather than writing into the old one.
            lock (_capLock)
            {
                // All three out-parameters are set on the failure path too, as C# requires before
                // returning.
                if (_capBgra == null) { bgra = null; w = 0; h = 0; return false; }
                bgra = (byte[])_capBgra.Clone();
                w = _capW;
                h = _capH;
                return true;
            }
        }

        // Game id + car of the CAPTURED frame (set by the engine preview thread's
        // auto-screenshot).
        /// <summary>Latest auto-captured FX-mapping frame; false when no snapshot exists yet
        /// or it was captured under a different display layout.</summary>
        public bool TryGetAutoFxShot(out byte[] bgra, out int w, out int h,
                                     out string game, out string car)
        {
            // CaptureScreens is read before the lock is taken, and the snapshot counts only if it
            // was taken under the same screen selection. Otherwise false is returned with every
            // out-parameter cleared.
            string screens = CaptureScreens;
            lock (_afxShotLock)
            {
                if (_afxShotBgra == null || !SameCaptureScreens(_afxShotScreens, screens))
                { bgra = null; w = h = 0; game = null; car = null; return false; }
                // The pixels are cloned and returned together with the game and car they were
                // captured for, all read under one lock.
                bgra = (byte[])_afxShotBgra.Clone();
                w = _afxShotW; h = _afxShotH;
                game = _afxShotGame; car = _afxShotCar;
                return true;
            }
        }

        // Cell's "Retake Reference" hook: forget the current car's one-per-car guard so
        // the next In Car View frame re-learns (manual recovery for individual cars
        // whose first snapshot predates the shot store).
        public void RetakeAutoFxScreenshot()
        {
            // The key is cleared under _afxShotLock, so it cannot race a snapshot writer; the arm
            // ticks are reset outside the lock.
            lock (_afxShotLock) { _afxShotKey = null; }
            _afxShotArmTicks = 0;
        }

        // ---- Persisted FOV calculator (Mapping-tab card) -----------------------

        public void PersistFovCalc()
        {
            // Saves the whole Settings object; the calculator's values are already in Settings
            // when this is called.
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public void PersistPresets()
        {
            // Saves the whole Settings object, including CustomPresets and the active and
            // day/night preset names.
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>Looks up a preset by name (case-insensitive): built-ins first,
        /// then the user's saved custom presets. Returns null when nothing matches.</summary>
        public RendaTro.Interop.Preset FindPresetByName(string name)
        {
            // A null, empty or whitespace name returns null without searching.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var builtins = RendaTro.Interop.Preset.BuiltIns();
            var builtin = builtins.FirstOrDefault(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // Built-ins are checked first, so a custom preset with the same name as a built-in can
            // never be found through this lookup.
            if (builtin != null) return builtin;
            var customs = Settings?.CustomPresets;
            // A missing custom list gives null rather than an exception.
            return customs?.FirstOrDefault(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Applies a preset by name to the LIVE Color + Immersion params (the
        /// exact assignment the panel's dropdown SelectionChanged does) and records it
        /// as the active preset. Used by manual UI selection + day/night auto-switch.
        /// Returns false when the name doesn't resolve.</summary>
        public bool ApplyPresetByName(string name, string reason)
        {
            // An unknown name returns false before any live setting changes.
            var p = FindPresetByName(name);
            if (p == null) return false;
            // A preset without Color or Immersion values falls back to defaults. Clones are
            // installed, so live edits do not alter the preset itself.
            Settings.Color = (p.Color ?? RendaTro.Interop.ColorParams.CreateDefault()).Clone();
            Settings.Immersion = (p.Immersion ?? RendaTro.Interop.ImmersionParams.CreateDefault()).Clone();
            SimuLight?.SetColorParams(Settings.Color);
            SimuLight?.SetImmersionParams(Settings.Immersion);
            ApplyLayoutFov();   // custom Game-FOV presets carry the field per-preset
            // Presets also carry their In Car View look.
            ApplyAutoFxLook(p.AutoFx);
            // The active name is stored with the preset's own casing, not the caller's.
            Settings.ActivePresetName = p.Name;
            this.SaveCommonSettings("GeneralSettings", Settings);
            SimHub.Logging.Current.Info($"[BrilaZo] Preset '{p.Name}' applied ({reason})");
            // Calls whose reason starts with "day/night auto-switch" (ordinal, case-sensitive) set
            // no manual hold. Every other reason goes to NoteManualPreset, which holds only when
            // day/night presets are enabled.
            if (!reason.StartsWith("day/night auto-switch", StringComparison.Ordinal))
                NoteManualPreset(p.Name, reason);
            return true;
        }

        /// <summary>Pushes the global Interior Lamps targets to the live lamps.</summary>
        public void ApplyInteriorLamps()
        {
            // Sends the global targets (or null when Settings is missing) to the live lamps;
            // nothing is saved here.
            SimuLight?.SetInteriorLampTargets(Settings?.InteriorLampTargets);
        }

        /// <summary>Renames a saved custom preset, keeping list order. Built-in
        /// presets are not renamable (returns false). Renaming a custom that is
        /// referenced by name in ActivePresetName / DayPresetName / NightPresetName
        /// also updates those references — otherwise the rename would silently
        /// break active selection and day/night auto-switch. Returns false when
        /// <paramref name="oldName"/> doesn't resolve to a custom or
        /// <paramref name="newName"/> is empty.</summary>
        public bool RenamePreset(string oldName, string newName)
        {
            // The new name is trimmed and a null becomes empty, which returns false. For example,
            // renaming "Evening" to " Dusk " stores "Dusk".
            newName = (newName ?? string.Empty).Trim();
            var match = Settings.CustomPresets?.FirstOrDefault(p =>
                string.Equals(p.Name, oldName, StringComparison.OrdinalIgnoreCase));
            // Only custom presets are searched, so a built-in name never matches and the method
            // returns false.
            if (match == null || newName.Length == 0) return false;
            match.Name = newName;
            // Each reference is compared case-insensitively with the old name. With "Evening"
            // renamed to "Dusk", an active name of "evening" also becomes "Dusk".
            if (string.Equals(Settings.ActivePresetName, oldName, StringComparison.OrdinalIgnoreCase))
                Settings.ActivePresetName = newName;
            if (string.Equals(Settings.DayPresetName, oldName, StringComparison.OrdinalIgnoreCase))
                Settings.DayPresetName = newName;
            if (string.Equals(Settings.NightPresetName, oldName, StringComparison.OrdinalIgnoreCase))
                Settings.NightPresetName = newName;
            this.SaveCommonSettings("GeneralSettings", Settings);
            SimHub.Logging.Current.Info(
                $"[BrilaZo] Preset renamed '{oldName}' -> '{newName}' (name references updated)");
            return true;
        }

        /// <summary>Applies a preset's ambient screenshot-processing look to the live
        /// global settings: ON/OFF switch, its strength, vibrance, Idle Brightness and
        /// Reactivity. Everything else in the global AutoFx settings is left untouched.</summary>
        public void ApplyAutoFxLook(RendaTro.Interop.AutoFxParams look)
        {
            // A null look leaves the global AutoFx settings unchanged.
            if (look == null) return;
            // When no global AutoFx settings exist, defaults are created and stored first, so the
            // five copied fields always have a target.
            var target = Settings.AutoFx ?? (Settings.AutoFx = RendaTro.Interop.AutoFxParams.CreateDefault());
            target.CabinHueEnabled = look.CabinHueEnabled;
            target.CabinHueStrength = look.CabinHueStrength;
            target.CabinVibrance = look.CabinVibrance;
            target.IdleBrightness = look.IdleBrightness;
            target.Reactivity = look.Reactivity;
            SimuLight?.SetAutoFxParams(target);   // picks up ON/OFF *and* strength
        }

        /// <summary>
        /// Side codes: 2 means night, 1 means day, and any other value, including 0, is undecided.
        /// </summary>
        private static string DayNightSideName(int side)
        {
            if (side == 2) return "night";
            if (side == 1) return "day";
            return "undecided";
        }

        // Manual preset selection (the ComboBox in the General tab) pins the
        // auto-switch until the driver's session changes — otherwise picking
        // Day/Racing while the sun is up would be stomped by the very next
        // flip/evaluation and the dropdown would look like it did nothing.
        // Only seeds _dnSide when the manual pick lands on one of THIS
        // session's day/night presets (a random third preset mid-session
        // leaves the undecided seed untouched).
        public void NoteManualPreset(string name, string reason)
        {
            // Nothing is held when Settings is missing or day/night presets are disabled.
            var s = Settings;
            if (s == null || !s.DayNightPresetsEnabled) return;
            _dnManualHold = true;
            _dnManualWhat = name + " (" + reason + ")";
            // The pending side is reset to 0, so no pending value remains once the manual hold
            // starts.
            _dnPendingSide = 0;
            // Night is checked first, so if the day and night presets share a name, a manual pick
            // sets side 2.
            if (string.Equals(name, s.NightPresetName, StringComparison.OrdinalIgnoreCase))
                _dnSide = 2;
            else if (string.Equals(name, s.DayPresetName, StringComparison.OrdinalIgnoreCase))
                _dnSide = 1;
            // The status line shows the held preset until the hold is released.
            DayNightStatus = $"Manual — {name} until the session changes";
        }

        // Releases a manual preset hold so the day/night auto-switch resumes.
        // Idempotent — does nothing when no hold is active.
        public void ResumeDayNightAuto(string why)
        {
            if (!_dnManualHold) return;
            _dnManualHold = false;
            // The held preset's description is cleared with the flag, so no stale text stays
            // behind once auto-switch resumes.
            _dnManualWhat = null;
            SimHub.Logging.Current.Info("[BrilaZo] day/night: manual hold released (" + why + ")");
        }

    }
}
