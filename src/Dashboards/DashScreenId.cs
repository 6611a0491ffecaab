/*
 * Builds and reads the string ids stored for screen choices. Of turns a screen into an id made of
 * a one-letter kind, a colon and the rest, and IsScreen recognises that shape. Resolve finds a
 * stored id by recomputing Of for each attached screen, and NameIn recovers the name for a screen
 * that is gone. Auto and Default are the only other values a choice can take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RendaTro.Interop;

namespace RendaTro.Dashboards
{
    /// <summary>
    /// Screen identity that outlives a re-enumeration of the display adapters.
    /// The EDID serial is what survives: matched together with the device name,
    /// falling back to the device location, and finally to the screen's bounds.
    /// Ids are ASCII, safe in a settings string.
    /// </summary>
    internal static class DashScreenId
    {
        /// <summary>The two non-screen ids a driver can pick.</summary>
        public const string Auto = "auto";
        /// <summary>
        /// IsScreen rejects both of these, because neither has a colon as its second character.
        /// </summary>
        public const string Default = "default";

        /// <summary>The stable id for a screen: its name plus a short SHA-256 hash of its
        /// EDID serial, else its name plus its location (`l:`), else its bounds (`b:`).</summary>
        public static string Of(MonitorInfo screen)
        {
            // Serial comes before location, which comes before bounds. A screen whose serial
            // reading appears or disappears therefore gets a different id.
            if (screen == null) return null;
            string name = (screen.Name ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(screen.Serial))
                return "s:" + name + "|" + Hash(screen.Serial.Trim());
            if (!string.IsNullOrWhiteSpace(screen.Location))
                return "l:" + name + "|" + screen.Location.Trim();
            // For example, a screen at 0,0 of 1920 by 1080 with no serial or location gives
            // "b:0,0,1920x1080", which changes whenever the screen moves.
            return "b:" + screen.X + "," + screen.Y + "," + screen.Width + "x" + screen.Height;
        }

        public static bool IsScreen(string choice)
        {
            // Only the prefix is checked, so any s:, l: or b: string longer than two characters
            // passes, while "auto", "default" and null fail.
            return choice != null && choice.Length > 2 && choice[1] == ':'
                && (choice[0] == 's' || choice[0] == 'l' || choice[0] == 'b');
        }

        /// <summary>The attached screen a stored id names, or null — `auto` and `default`
        /// name no screen, and anything unmatched is null.</summary>
        public static MonitorInfo Resolve(string id, IEnumerable<MonitorInfo> screens)
        {
            if (!IsScreen(id) || screens == null) return null;
            // The comparison is ordinal and Of runs once for each screen, so a match needs the
            // exact same name, hash and casing.
            return screens.FirstOrDefault(s => s != null && s.Attached
                && string.Equals(Of(s), id, StringComparison.Ordinal));
        }

        private static string Hash(string serial)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(serial));
                var sb = new StringBuilder(12);
                // Keeps the first six bytes of the hash as lowercase hex, which is 12 characters.
                for (int i = 0; i < 6; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>A screen's size and, when known, where it sits.</summary>
        public static string Describe(MonitorInfo screen)
        {
            if (screen == null) return "screen";
            string position = string.IsNullOrEmpty(screen.Position) ? string.Empty
                : " (" + screen.Position.ToLowerInvariant() + ")";
            return screen.Width + "×" + screen.Height + position;
        }

        /// <summary>A screen's own name, without where it sits — for a missing
        /// screen, phrased as what the driver picked rather than an id.</summary>
        public static string NameIn(string id)
        {
            // A bounds id carries no name. For s: and l: ids the name is the text between the
            // colon and the first "|", so "l:Left panel|…" gives "Left panel", and an empty name
            // falls back to "screen".
            if (!IsScreen(id) || id[0] == 'b') return "screen";
            int split = id.IndexOf('|');
            string name = split > 2 ? id.Substring(2, split - 2) : string.Empty;
            return string.IsNullOrWhiteSpace(name) ? "screen" : name;
        }
    }
}
