/*
 * Stores one saved per-car profile keyed by game and car text, with its own light-cast parameter
 * blocks, boolean masks, zone lists, weights, stored JPEG bytes and learning counters. It is plain
 * data. Unlike the settings class nothing here has an initializer, so on a new instance every
 * array, list, parameter block and string is null and every number or flag is zero or false, which
 * code reading a profile has to handle.
 */
using System.Collections.Generic;

namespace RendaTro
{
    public class VehicleProfile
    {
        public string Game { get; set; }
        public string Car { get; set; }
        public string Name { get; set; }
        public long LastUsedTicks { get; set; }
        public bool[] GlassMask { get; set; }
        public bool GlassAuto { get; set; }
        public RendaTro.Interop.LightCastParams LightCast { get; set; }
        public RendaTro.Interop.LightCast2Params LightCast2 { get; set; }
        public bool[] InteriorMask { get; set; }
        public byte[] CockpitWeights { get; set; }
        public bool[] GlassBase { get; set; }
        public List<RendaTro.Interop.MaskZone> GlassZones { get; set; }
        public bool[] InteriorBase { get; set; }
        public List<RendaTro.Interop.MaskZone> InteriorZones { get; set; }
        public byte[] ReferenceJpeg { get; set; }
        public string InteriorPin { get; set; }
        public string InteriorSource { get; set; }
        public bool InteriorAutoPromoted { get; set; }
        public string InteriorLearned { get; set; }
        public int InteriorLearnedN { get; set; }
        public bool InteriorLearnedHeld { get; set; }
        public byte[] AfxShotJpeg { get; set; }
        public long AfxShotTicks { get; set; }
        public long CockpitLearnedTicks { get; set; }
        public double CockpitAspect { get; set; }
        public string CockpitScreens { get; set; }
        public string AfxShotScreens { get; set; }
    }
}
