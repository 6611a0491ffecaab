/*
 * Keeps per-vehicle profiles in Settings.VehicleProfiles: glass and interior masks, learned
 * cockpit data, light-cast tuning and auto FX screenshots. Most mutating methods first find or
 * create a profile for the game/car and edit it. When that game/car is the one currently driven,
 * they also push the change to SimuLight. Then they save the whole Settings object. Captured
 * frames and auto FX shots are held under their own locks and handed out as copies with a sequence
 * number for change polling. Presets are applied by copying their parameters into Settings and the
 * renderer. A day/night routine votes from the in-game clock, the headlights or picture
 * brightness, debounces the vote, and then applies the day or night preset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using SimHub;
using SimHub.Plugins;
using RendaTro.Interop;

namespace RendaTro
{
    public partial class BrilaZoPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        // Per-vehicle windshield screenshot, stored as a JPEG (downscaled to 640 px wide) on the vehicle profile.
        private void PersistAutoFxShot(byte[] bgra, int w, int h, string game, string car)
        {
            // A null buffer, a non-positive size or an empty car name stores nothing and creates
            // no profile.
            if (bgra == null || w <= 0 || h <= 0 || string.IsNullOrEmpty(car)) return;
            try
            {
                // Stays null if no JPEG encoder is installed, which makes the method return before
                // touching any profile.
                byte[] jpeg = null;
                using (var full = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    // Rows in the locked bitmap are Stride bytes apart, which can exceed w*4
                    // because of padding, so the copy below is done row by row instead of as one
                    // block.
                    BitmapData data = full.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, full.PixelFormat);
                    try
                    {
                        // The source rows are tightly packed, so row y starts at y*w*4; for
                        // w=1920, row 2 starts at byte 15360. In memory, Format32bppArgb stores
                        // bytes as B,G,R,A, so BGRA input maps across unchanged. A buffer shorter
                        // than w*h*4 throws here and ends up in the catch below.
                        for (int y = 0; y < h; y++)
                            Marshal.Copy(bgra, y * w * 4, IntPtr.Add(data.Scan0, y * data.Stride), w * 4);
                    }
                    finally { full.UnlockBits(data); }
                    // Keeps the aspect ratio: 1920x1080 becomes 640x360. Math.Max stops a very
                    // flat image reaching zero height, since 4000x2 rounds to 0 and is lifted to
                    // 1. Images 640 px wide or narrower are encoded as-is, with scaled pointing at
                    // full, which is why the finally only disposes a separate copy.
                    Bitmap scaled = w > 640 ? new Bitmap(full, 640, Math.Max(1, (int)Math.Round(h * (640.0 / w)))) : full;
                    try
                    {
                        // Encoders are matched by the JPEG format GUID; the first match wins.
                        ImageCodecInfo jpegCodec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        if (jpegCodec != null)
                        {
                            using (var ps = new EncoderParameters(1))
                            using (var ms = new MemoryStream())
                            {
                                // The Quality parameter is given as a long (75L), on the usual 0
                                // to 100 scale.
                                ps.Param[0] = new EncoderParameter(Encoder.Quality, 75L);
                                scaled.Save(ms, jpegCodec, ps);
                                jpeg = ms.ToArray();
                            }
                        }
                    }
                    finally { if (scaled != full) scaled.Dispose(); }
                }
                // Without an encoder there is nothing to store, so settings are left untouched.
                if (jpeg == null) return;
                if (Settings.VehicleProfiles == null) Settings.VehicleProfiles = new List<VehicleProfile>();
                // Reuses the profile FindGlassProfile returns for this game/car; otherwise an
                // unnamed profile is appended.
                VehicleProfile p = FindGlassProfile(game, car);
                if (p == null)
                {
                    p = new VehicleProfile { Game = game, Car = car };
                    Settings.VehicleProfiles.Add(p);
                }
                // Replaces any earlier shot for this profile, and the UTC ticks record when it was
                // taken.
                p.AfxShotJpeg = jpeg;
                p.AfxShotTicks = DateTime.UtcNow.Ticks;
                this.SaveCommonSettings("GeneralSettings", Settings);
            }
            catch (Exception e)
            {
                // GDI+, buffer and save failures are only logged; the caller gets no signal that
                // nothing was stored.
                Logging.Current.Warn("[BrilaZo] Auto FX snapshot persist failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false, changing nothing, when the source profile is missing, the target car name
        /// is empty, or the source has no weights, learned interior colour or pin to copy. The
        /// target may be a different game. A missing target profile is created.
        /// </summary>
        public bool CopyLearningToCar(string srcGame, string srcCar, string dstGame, string dstCar)
        {
            VehicleProfile src = FindGlassProfile(srcGame, srcCar);
            if (src == null || string.IsNullOrEmpty(dstCar) || (src.CockpitWeights == null && string.IsNullOrEmpty(src.InteriorLearned) && string.IsNullOrEmpty(src.InteriorPin)))
                return false;
            if (Settings.VehicleProfiles == null) Settings.VehicleProfiles = new List<VehicleProfile>();
            VehicleProfile dst = FindGlassProfile(dstGame, dstCar);
            if (dst == null)
            {
                dst = new VehicleProfile { Game = dstGame, Car = dstCar };
                Settings.VehicleProfiles.Add(dst);
            }
            // The weights array is cloned so the two profiles never share one buffer. The learned
            // time is the moment of copying, or 0 when there are no weights.
            dst.CockpitWeights = src.CockpitWeights == null ? null : (byte[])src.CockpitWeights.Clone();
            dst.CockpitLearnedTicks = src.CockpitWeights == null ? 0L : DateTime.UtcNow.Ticks;
            dst.InteriorLearned = src.InteriorLearned;
            dst.InteriorLearnedN = src.InteriorLearnedN;
            dst.InteriorLearnedHeld = src.InteriorLearnedHeld;
            dst.InteriorSource = src.InteriorSource;
            dst.InteriorPin = src.InteriorPin;
            dst.InteriorAutoPromoted = src.InteriorAutoPromoted;
            dst.LastUsedTicks = DateTime.UtcNow.Ticks;
            // Pushes the copied values into the renderer only when the target is the car being
            // driven now; otherwise they take effect whenever the profile is next loaded.
            if (IsLiveVehicle(dstGame, dstCar) && SimuLight != null)
            {
                SimuLight.SetCockpitWeights(dst.CockpitWeights);
                SimuLight.SetInteriorLearnHeld(dst.InteriorLearnedHeld);
                SimuLight.SeedInteriorColor(dst.InteriorLearned, dst.InteriorLearnedN);
                // A profile without an interior source falls back to DefaultProfileName.
                SimuLight.SetInteriorSource(dst.InteriorSource ?? DefaultProfileName);
                SimuLight.SetInteriorPin(dst.InteriorPin);
            }
            this.SaveCommonSettings("GeneralSettings", Settings);
            Logging.Current.Info("[BrilaZo] Learning copied: '" + srcCar + "' (" + srcGame + ") -> '" + dstCar + "' (" + dstGame + ")");
            return true;
        }

        /// <summary>
        /// Returns the profiles that have a car name and at least one of cockpit weights, a learned
        /// interior colour or a screenshot. The list is new each call, but it holds the same
        /// profile objects, so edits to them change Settings.
        /// </summary>
        public List<VehicleProfile> LearnedProfiles()
        {
            var result = new List<VehicleProfile>();
            List<VehicleProfile> all = Settings?.VehicleProfiles;
            if (all == null) return result;
            foreach (VehicleProfile p in all)
            {
                if (p == null || string.IsNullOrEmpty(p.Car)) continue;
                if (p.CockpitWeights != null || !string.IsNullOrEmpty(p.InteriorLearned) || p.AfxShotJpeg != null)
                    result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// With a name, targets that named profile; without one, targets whatever FindGlassProfile
        /// picks. A created profile gets NormProfileName(name). Mask, base and zones are always
        /// overwritten, even with null, while the reference JPEG is replaced only when one is
        /// supplied.
        /// </summary>
        public void SaveInteriorProfile(string game, string car, bool[] mask, byte[] referenceJpeg = null, string name = null, bool[] baseLayer = null, List<MaskZone> zones = null)
        {
            if (string.IsNullOrEmpty(car)) return;
            if (Settings.VehicleProfiles == null) Settings.VehicleProfiles = new List<VehicleProfile>();
            VehicleProfile p = name != null ? FindProfile(game, car, name) : FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car, Name = NormProfileName(name) };
                Settings.VehicleProfiles.Add(p);
            }
            p.InteriorMask = mask;
            p.InteriorBase = baseLayer;
            p.InteriorZones = zones;
            if (referenceJpeg != null) p.ReferenceJpeg = referenceJpeg;
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            // For any other car the mask is only stored and reaches the renderer when that car is
            // loaded.
            if (IsLiveVehicle(game, car)) SimuLight?.SetInteriorMask(mask);
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Same save as PersistIdle, PersistFovCalc and PersistPresets; callers change Settings
        /// first and then call this to write it out.
        /// </summary>
        public void PersistLightCast2()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public void PersistIdle()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Copies the car's stored tuning into the global Settings.LightCast as a clone, so later
        /// global edits leave the profile alone. It then pushes the tuning to the renderer and
        /// bumps the revision counter atomically so readers can see a change. Nothing is saved
        /// here. Without a profile or stored tuning, nothing changes.
        /// </summary>
        public void ApplyVehicleLightCast(string game, string car)
        {
            LightCastParams tuning = FindGlassProfile(game, car)?.LightCast;
            if (tuning == null) return;
            Settings.LightCast = tuning.Clone();
            SimuLight?.SetLightCastParams(Settings.LightCast);
            Interlocked.Increment(ref _lightCastRevision);
        }

        /// <summary>
        /// Stores a clone, so later edits to the caller's object do not alter the saved tuning.
        /// </summary>
        public void SaveVehicleLightCast(string game, string car, LightCastParams tuning)
        {
            if (string.IsNullOrEmpty(car) || tuning == null) return;
            if (Settings.VehicleProfiles == null) Settings.VehicleProfiles = new List<VehicleProfile>();
            VehicleProfile p = FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(p);
            }
            p.LightCast = tuning.Clone();
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Does not save when there was no stored tuning to remove.
        /// </summary>
        public void ClearVehicleLightCast(string game, string car)
        {
            VehicleProfile p = FindGlassProfile(game, car);
            if (p?.LightCast == null) return;
            p.LightCast = null;
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public bool HasVehicleLightCast(string game, string car)
        {
            return FindGlassProfile(game, car)?.LightCast != null;
        }

        /// <summary>
        /// Same flow as ApplyVehicleLightCast, for the second light-cast parameter set and its own
        /// revision counter.
        /// </summary>
        public void ApplyVehicleLightCast2(string game, string car)
        {
            LightCast2Params tuning = FindGlassProfile(game, car)?.LightCast2;
            if (tuning == null) return;
            Settings.LightCast2 = tuning.Clone();
            SimuLight?.SetLightCast2Params(Settings.LightCast2);
            Interlocked.Increment(ref _lightCast2Revision);
        }

        /// <summary>
        /// Same flow as SaveVehicleLightCast, for LightCast2.
        /// </summary>
        public void SaveVehicleLightCast2(string game, string car, LightCast2Params tuning)
        {
            if (string.IsNullOrEmpty(car) || tuning == null) return;
            if (Settings.VehicleProfiles == null) Settings.VehicleProfiles = new List<VehicleProfile>();
            VehicleProfile p = FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car };
                Settings.VehicleProfiles.Add(p);
            }
            p.LightCast2 = tuning.Clone();
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Same flow as ClearVehicleLightCast, for LightCast2.
        /// </summary>
        public void ClearVehicleLightCast2(string game, string car)
        {
            VehicleProfile p = FindGlassProfile(game, car);
            if (p?.LightCast2 == null) return;
            p.LightCast2 = null;
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        public bool HasVehicleLightCast2(string game, string car)
        {
            return FindGlassProfile(game, car)?.LightCast2 != null;
        }

        /// <summary>
        /// Same lookup and creation rules as SaveInteriorProfile, for the glass layer. It also sets
        /// GlassAuto to false whenever a mask is saved this way.
        /// </summary>
        public void SaveGlassProfile(string game, string car, bool[] mask, byte[] referenceJpeg = null, string name = null, bool[] baseLayer = null, List<MaskZone> zones = null)
        {
            if (string.IsNullOrEmpty(car)) return;
            if (Settings.VehicleProfiles == null) Settings.VehicleProfiles = new List<VehicleProfile>();
            VehicleProfile p = name != null ? FindProfile(game, car, name) : FindGlassProfile(game, car);
            if (p == null)
            {
                p = new VehicleProfile { Game = game, Car = car, Name = NormProfileName(name) };
                Settings.VehicleProfiles.Add(p);
            }
            p.GlassMask = mask;
            p.GlassBase = baseLayer;
            p.GlassZones = zones;
            p.GlassAuto = false;
            if (referenceJpeg != null) p.ReferenceJpeg = referenceJpeg;
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            if (IsLiveVehicle(game, car))
            {
                SimuLight?.SetGlassMask(mask);
                // The key is "game::car", with "?" for a null game; for example, car "x" with no
                // game gives "?::x". It is set only when the live car's mask was pushed.
                _lastGlassKey = (game ?? "?") + "::" + car;
            }
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Fails when oldName is not found or another profile of this car already has the
        /// normalised new name. Renaming to the profile's own normalised name succeeds because
        /// existing is then p itself.
        /// </summary>
        public bool RenameProfile(string game, string car, string oldName, string newName)
        {
            VehicleProfile p = FindProfile(game, car, oldName);
            if (p == null) return false;
            string norm = NormProfileName(newName);
            VehicleProfile existing = FindProfile(game, car, norm);
            if (existing != null && existing != p) return false;
            p.Name = norm;
            this.SaveCommonSettings("GeneralSettings", Settings);
            return true;
        }

        /// <summary>
        /// interiorTarget says which layer composite, baseLayer and zones belong to; the other
        /// layer is cloned from the car's current profile, or left null if there is none. For
        /// example, with interiorTarget true the interior gets the supplied arrays and the glass
        /// gets copies of the current glass arrays. Fails on an empty car, a blank name or a
        /// duplicate normalised name.
        /// </summary>
        public bool CreateProfile(string game, string car, string name, bool interiorTarget, bool[] composite, bool[] baseLayer, List<MaskZone> zones, byte[] referenceJpeg)
        {
            if (string.IsNullOrEmpty(car) || string.IsNullOrWhiteSpace(name)) return false;
            string norm = NormProfileName(name);
            if (FindProfile(game, car, norm) != null) return false;
            if (Settings.VehicleProfiles == null) Settings.VehicleProfiles = new List<VehicleProfile>();
            // The layer not being edited is copied from the car's current profile.
            VehicleProfile current = FindGlassProfile(game, car);
            var p = new VehicleProfile { Game = game, Car = car, Name = norm };
            // Copied layers are cloned so the new profile does not share arrays with the current
            // one; the supplied arrays are stored as given.
            p.GlassMask = interiorTarget ? (bool[])current?.GlassMask?.Clone() : composite;
            p.GlassBase = interiorTarget ? (bool[])current?.GlassBase?.Clone() : baseLayer;
            p.GlassZones = interiorTarget ? MaskCompositor.CloneZones(current?.GlassZones) : zones;
            // GlassAuto carries over only when the glass layer was copied; a supplied glass layer
            // counts as set by hand.
            p.GlassAuto = interiorTarget && (current?.GlassAuto ?? false);
            p.InteriorMask = interiorTarget ? composite : (bool[])current?.InteriorMask?.Clone();
            p.InteriorBase = interiorTarget ? baseLayer : (bool[])current?.InteriorBase?.Clone();
            p.InteriorZones = interiorTarget ? zones : MaskCompositor.CloneZones(current?.InteriorZones);
            // A fallback reference JPEG is the same array as the current profile's, not a copy.
            p.ReferenceJpeg = referenceJpeg ?? current?.ReferenceJpeg;
            // New profiles start from the current global light-cast tuning, or defaults when none
            // is set.
            p.LightCast = (Settings.LightCast ?? LightCastParams.CreateDefault()).Clone();
            p.LightCast2 = (Settings.LightCast2 ?? LightCast2Params.CreateDefault()).Clone();
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            Settings.VehicleProfiles.Add(p);
            if (IsLiveVehicle(game, car))
            {
                SimuLight?.SetGlassMask(p.GlassMask);
                SimuLight?.SetInteriorMask(p.InteriorMask);
                _lastGlassKey = (game ?? "?") + "::" + car;
            }
            this.SaveCommonSettings("GeneralSettings", Settings);
            return true;
        }

        /// <summary>
        /// Does nothing unless the named profile belongs to the car being driven now. Both masks
        /// are pushed even when null. Light-cast sets are replaced only when the profile has them;
        /// otherwise the current global tuning stays.
        /// </summary>
        public void ApplyProfileToLive(string game, string car, string name)
        {
            if (!IsLiveVehicle(game, car)) return;
            VehicleProfile p = FindProfile(game, car, name);
            if (p == null) return;
            p.LastUsedTicks = DateTime.UtcNow.Ticks;
            SimuLight?.SetGlassMask(p.GlassMask);
            SimuLight?.SetInteriorMask(p.InteriorMask);
            if (p.LightCast != null)
            {
                Settings.LightCast = p.LightCast.Clone();
                SimuLight?.SetLightCastParams(Settings.LightCast);
                Interlocked.Increment(ref _lightCastRevision);
            }
            if (p.LightCast2 != null)
            {
                Settings.LightCast2 = p.LightCast2.Clone();
                SimuLight?.SetLightCast2Params(Settings.LightCast2);
                Interlocked.Increment(ref _lightCast2Revision);
            }
            _lastGlassKey = (game ?? "?") + "::" + car;
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// For the live car, after removal, it pushes the masks of whatever profile
        /// FindGlassProfile now returns. If none remains, null masks are pushed.
        /// </summary>
        public void DeleteGlassProfile(string game, string car, string name = null)
        {
            VehicleProfile p = name != null ? FindProfile(game, car, name) : FindGlassProfile(game, car);
            if (p == null || Settings?.VehicleProfiles == null) return;
            Settings.VehicleProfiles.Remove(p);
            if (IsLiveVehicle(game, car))
            {
                VehicleProfile next = FindGlassProfile(game, car);
                SimuLight?.SetGlassMask(next?.GlassMask);
                SimuLight?.SetInteriorMask(next?.InteriorMask);
            }
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Case-insensitive on both names; two null names count as equal.
        /// </summary>
        private bool IsLiveVehicle(string game, string car)
        {
            return string.Equals(game, CurrentGame, StringComparison.OrdinalIgnoreCase) && string.Equals(car, CurrentCar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// On success, stores the frame under _capLock and bumps _capSeq, so pollers of
        /// CapturedFrameSeq can tell a new frame arrived. On failure, the previous frame stays.
        /// </summary>
        public void CaptureWindshieldFrame()
        {
            byte[] b; int w2, h2;
            if (SimuLight != null && SimuLight.TryCopyPreviewFrame(1280, out b, out w2, out h2))
            {
                lock (_capLock) { _capBgra = b; _capW = w2; _capH = h2; _capSeq++; }
                Logging.Current.Info(string.Format("[BrilaZo] Windshield frame captured ({0}x{1}) via action.", w2, h2));
            }
            else Logging.Current.Info("[BrilaZo] Windshield capture action: no frame available yet.");
        }
        /// <summary>Monotonic seq of the latest captured frame (the action increments it).</summary>
        public int CapturedFrameSeq { get { lock (_capLock) return _capSeq; } }
        /// <summary>Returns a copy of the latest captured frame (BGRA at preview res) if any.</summary>
        public bool TryGetCapturedFrame(out byte[] bgra, out int w, out int h)
        {
            // Hands out a clone taken under the lock, so callers cannot alter the stored frame and
            // never see it half-replaced.
            lock (_capLock) { if (_capBgra == null) { bgra = null; w = h = 0; return false; } bgra = (byte[])_capBgra.Clone(); w = _capW; h = _capH; return true; }
        }

        /// <summary>Latest auto FX screenshot: monotonic seq + copy (null bgra
        /// until one has been taken).</summary>
        public int AutoFxShotSeq { get { lock (_afxShotLock) return _afxShotSeq; } }
        /// <summary>
        /// Same pattern as TryGetCapturedFrame, also returning the game and car the shot was taken
        /// for.
        /// </summary>
        public bool TryGetAutoFxShot(out byte[] bgra, out int w, out int h, out string game, out string car)
        {
            lock (_afxShotLock)
            {
                if (_afxShotBgra == null) { bgra = null; w = h = 0; game = car = null; return false; }
                bgra = (byte[])_afxShotBgra.Clone(); w = _afxShotW; h = _afxShotH;
                game = _afxShotGame; car = _afxShotCar; return true;
            }
        }

        /// <summary>Re-take the current context's auto FX screenshot. Only the key is
        /// forgotten — the existing shot remains while the replacement is pending.</summary>
        public void RetakeAutoFxScreenshot()
        {
            lock (_afxShotLock) _afxShotKey = null;
            _afxShotArmTicks = 0; // re-arm the settle wait
        }

        public void PersistFovCalc()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // === Presets ===
        public void PersistPresets()
        {
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        /// <summary>
        /// Built-ins are searched first, so a custom preset whose name matches a built-in
        /// case-insensitively is never returned. A blank name returns null.
        /// </summary>
        public Preset FindPresetByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            Preset builtIn = Preset.BuiltIns().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (builtIn != null) return builtIn;
            List<Preset> custom = Settings?.CustomPresets;
            if (custom == null) return null;
            return custom.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Preset parameters are cloned into Settings so later edits do not change the preset;
        /// missing colour or immersion parts fall back to defaults. Returns false without changes
        /// if the name is unknown.
        /// </summary>
        public bool ApplyPresetByName(string name, string reason)
        {
            Preset preset = FindPresetByName(name);
            if (preset == null) return false;
            Settings.Color = (preset.Color ?? ColorParams.CreateDefault()).Clone();
            Settings.Immersion = (preset.Immersion ?? ImmersionParams.CreateDefault()).Clone();
            SimuLight?.SetColorParams(Settings.Color);
            SimuLight?.SetImmersionParams(Settings.Immersion);
            ApplyLayoutFov();
            ApplyAutoFxLook(preset.AutoFx);
            Settings.ActivePresetName = preset.Name;
            this.SaveCommonSettings("GeneralSettings", Settings);
            Logging.Current.Info("[BrilaZo] Preset '" + preset.Name + "' applied (" + reason + ")");
            // Any reason not starting with this prefix counts as a manual pick and holds day/night
            // switching. The auto-switch below builds its reason with this exact prefix so that it
            // does not hold itself.
            if (!reason.StartsWith("day/night auto-switch", StringComparison.Ordinal))
                NoteManualPreset(preset.Name, reason);
            return true;
        }

        public void ApplyInteriorLamps()
        {
            SimuLight?.SetInteriorLampTargets(Settings?.InteriorLampTargets);
        }

        // Renames a custom preset and updates the active/day/night references to it.
        public bool RenamePreset(string oldName, string newName)
        {
            // Only custom presets can be renamed. The clash check also covers built-in names. A
            // case-only rename passes because the clash is the preset itself. Active, day and
            // night references are matched case-insensitively.
            newName = (newName ?? string.Empty).Trim();
            Preset preset = Settings.CustomPresets?.FirstOrDefault(x => string.Equals(x.Name, oldName, StringComparison.OrdinalIgnoreCase));
            if (preset == null || newName.Length == 0) return false;
            Preset clash = FindPresetByName(newName);
            if (clash != null && clash != preset) return false;
            preset.Name = newName;
            if (string.Equals(Settings.ActivePresetName, oldName, StringComparison.OrdinalIgnoreCase)) Settings.ActivePresetName = newName;
            if (string.Equals(Settings.DayPresetName, oldName, StringComparison.OrdinalIgnoreCase)) Settings.DayPresetName = newName;
            if (string.Equals(Settings.NightPresetName, oldName, StringComparison.OrdinalIgnoreCase)) Settings.NightPresetName = newName;
            this.SaveCommonSettings("GeneralSettings", Settings);
            Logging.Current.Info("[BrilaZo] Preset renamed '" + oldName + "' -> '" + newName + "' (name references updated)");
            return true;
        }

        /// <summary>
        /// Copies only these five look fields onto the current AutoFx settings, creating defaults
        /// first if none exist; all other AutoFx fields keep their values.
        /// </summary>
        public void ApplyAutoFxLook(AutoFxParams look)
        {
            if (look == null) return;
            AutoFxParams fx = Settings.AutoFx ?? (Settings.AutoFx = AutoFxParams.CreateDefault());
            fx.CabinHueEnabled = look.CabinHueEnabled;
            fx.CabinHueStrength = look.CabinHueStrength;
            fx.CabinVibrance = look.CabinVibrance;
            fx.IdleBrightness = look.IdleBrightness;
            fx.Reactivity = look.Reactivity;
            SimuLight?.SetAutoFxParams(fx);
        }

        // === Day/night preset switching ===========================================================
        private static string DayNightSideName(int side)
        {
            // Sides are encoded as 0 undecided, 1 day and 2 night in _dnSide, _dnPendingSide and
            // every vote.
            if (side == 2) return "night";
            if (side == 1) return "day";
            return "undecided";
        }

        // If the user manually picks a preset, stop auto-switching until the next session change
        // (re-enables when the game starts again).
        public void NoteManualPreset(string name, string reason)
        {
            // Ignored while day/night switching is off. The hold blocks switching until
            // ResumeDayNightAuto, and any pending vote is dropped.
            var s = Settings;
            if (s == null || !s.DayNightPresetsEnabled) return;
            _dnManualHold = true;
            _dnManualWhat = name + " (" + reason + ")";
            _dnPendingSide = 0;
            // Sync the regime with the chosen preset.
            if (string.Equals(name, s.NightPresetName, StringComparison.OrdinalIgnoreCase)) _dnSide = 2;
            else if (string.Equals(name, s.DayPresetName, StringComparison.OrdinalIgnoreCase)) _dnSide = 1;
            DayNightStatus = "Manual — " + name + " until the session changes";
        }

        // Clear a manual hold.
        public void ResumeDayNightAuto(string why)
        {
            if (!_dnManualHold) return;
            _dnManualHold = false; _dnManualWhat = null;
            Logging.Current.Info("[BrilaZo] day/night: manual hold released (" + why + ")");
        }

        /// <summary>
        /// When switching is disabled, all regime state is reset so re-enabling starts fresh. A
        /// not-running to running transition of the game releases a manual hold. While not live,
        /// the side and pending vote are kept but no vote is taken.
        /// </summary>
        private void UpdateDayNightPreset(PluginManager pm, string game, double speedKmh, bool live, bool gameRunning)
        {
            var s = Settings;
            if (s == null || !s.DayNightPresetsEnabled)
            {
                _dnSide = 0; _dnPendingSide = 0; _dnSlow = -1; _dnSkySlow = -1; _dnManualHold = false;
                DayNightStatus = "Off"; return;
            }
            if (gameRunning && !_dnWasRunning) ResumeDayNightAuto("game started");
            _dnWasRunning = gameRunning;
            if (!live) return; // game paused / out of session: keep the regime state, skip the vote

            var now = DateTime.UtcNow;
            DiscoverDayNightProps(pm, game, now);
            PollDayNightProps(pm, now);
            // Below 5 km/h the car counts as stationary, which disables the headlight and picture
            // signals.
            bool moving = speedKmh >= 5.0;
            AdvanceDayNightPicture(moving, now);

            // Signal priority: in-game clock, then headlights (steady for a minute while driving),
            // then scene (or sky) brightness while driving.
            int clockSide = 0;
            bool twilight = false;
            // A negative clock reading means no in-game clock; the twilight flag marks a clock
            // time that gives no side.
            if (_dnClockMinutes >= 0) clockSide = DayNightClockSide(s, _dnClockMinutes, out twilight);
            int lightsSide = 0;
            // Headlights count only when the clock gave no side, the car is moving and the light
            // state has been unchanged for 60 s. On means night (2) and off means day (1).
            if (clockSide == 0 && _dnLightsOn >= 0 && moving && (now - _dnLightsSinceUtc).TotalSeconds >= 60)
                lightsSide = _dnLightsOn == 1 ? 2 : 1;
            bool skyOnly = game != null && Array.IndexOf(DayNightSkyOnlyGames, game) >= 0;
            int pictureSide = 0;
            if (clockSide == 0 && lightsSide == 0 && moving)
            {
                // For sky-only games the sky reading is used: at or below the night threshold
                // means night, at or above the day threshold means day, and in between is
                // undecided. The scene value runs the other way, where higher is darker. A
                // negative value means no reading yet.
                if (skyOnly)
                    pictureSide = _dnSkySlow < 0 ? 0 : _dnSkySlow <= DayNightSkyNightThreshold ? 2 : _dnSkySlow >= DayNightSkyDayThreshold ? 1 : 0;
                else
                    pictureSide = _dnSlow < 0 ? 0 : _dnSlow >= DayNightNightThreshold ? 2 : _dnSlow <= DayNightDayThreshold ? 1 : 0;
            }
            // Priority is clock, then headlights, then picture, and src names the winning signal
            // for the debounce and the status text.
            int vote = clockSide != 0 ? clockSide : lightsSide != 0 ? lightsSide : pictureSide;
            string src = clockSide != 0 ? "clock" : lightsSide != 0 ? "lights" : pictureSide != 0 ? (skyOnly ? "sky" : "picture") : twilight ? "twilight" : "none";
            // Confirmation time per source: 5 s for the clock, none for headlights (already stable
            // for 60 s), and 30 s for the picture.
            double confirmSec = clockSide != 0 ? 5.0 : lightsSide != 0 ? 0.0 : 30.0;
            // Minutes become hh:mm with the hour wrapped at 24: 1290.5 gives 21:30, and 1500 gives
            // 01:00.
            string clock = _dnClockMinutes >= 0 ? string.Format("{0:00}:{1:00}", (int)(_dnClockMinutes / 60) % 24, (int)_dnClockMinutes % 60) : "n/a";
            string lights = _dnLightsOn < 0 ? "n/a" : _dnLightsOn == 1 ? "on" : "off";

            // The diagnostic line is written at most once a minute.
            if ((now - _dnDiagUtc).TotalSeconds >= 60)
            {
                _dnDiagUtc = now;
                Logging.Current.Info(string.Format("[BrilaZo] day/night: src={0} clock={1}{2} lights={3} slow={4:F2} sky={5:F3} moving={6} side={7} vote={8}{9}",
                    src, clock, twilight ? "(twilight)" : "", lights, _dnSlow, _dnSkySlow, moving ? 1 : 0, DayNightSideName(_dnSide), DayNightSideName(vote), _dnManualHold ? " MANUAL" : ""));
            }

            // While held, the vote is computed only for logging and the status; no switch happens.
            if (_dnManualHold)
            {
                DayNightStatus = "Manual — " + _dnManualWhat;
                return;
            }
            DayNightStatus = src == "clock" ? "In-game clock " + clock + " → " + DayNightSideName(vote)
                : src == "lights" ? "Headlights " + lights + " → " + DayNightSideName(vote)
                : src == "sky" ? string.Format("Sky brightness {0:F3} → {1}", _dnSkySlow, DayNightSideName(vote))
                : src == "picture" ? string.Format("Scene darkness {0:F2} → {1}", _dnSlow, DayNightSideName(vote))
                : src == "twilight" ? "In-game clock " + clock + " (twilight) — waiting on headlights / the picture"
                : _dnClockMinutes < 0 && !moving ? "Waiting for the car to move"
                : "No signal yet — holding";

            // No vote, or a vote for the current side, cancels any pending change.
            if (vote == 0 || vote == _dnSide) { _dnPendingSide = 0; return; }
            // Debounce: the same vote from the same source must hold for the source's confirmation time.
            if (_dnPendingSide != vote || _dnPendingSrc != src)
            {
                // A new side or source restarts the timer, so a picture vote at t=0 switches at
                // t=30 only if each call until then keeps the same side and source. With a zero
                // confirmation time (headlights), control falls through and switches on the same
                // call.
                _dnPendingSide = vote;
                _dnPendingSrc = src;
                _dnPendingSinceUtc = now;
                if (confirmSec > 0) return;
            }
            else if ((now - _dnPendingSinceUtc).TotalSeconds < confirmSec) return;

            _dnPendingSide = 0;
            // The side is committed even when no preset is configured for it, so the same vote
            // does not keep firing.
            _dnSide = vote;
            string preset = vote == 2 ? s.NightPresetName : s.DayPresetName;
            // A blank preset name for the chosen side switches the regime without applying
            // anything.
            if (!string.IsNullOrWhiteSpace(preset))
                ApplyPresetByName(preset, string.Format("day/night auto-switch, src={0} clock={1} lights={2} slow={3:F2} sky={4:F3}", src, clock, lights, _dnSlow, _dnSkySlow));
        }
    }
}
