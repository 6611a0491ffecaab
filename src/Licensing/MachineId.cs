using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace RendaTro.Licensing
{
    // Stable machine identifier: HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid (set by
    // Windows at install), falling back to machine name + the user's SID. Hashed before
    // leaving the PC so the raw GUID is never sent.
    internal static class MachineId
    {
        // Fixed domain-separation salt.
        private const string Salt = "|SAFX-mid-v1";

        public static string Compute(out string source)
        {
            string guid = null;
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = key?.GetValue("MachineGuid") as string;
            }
            catch { guid = null; }

            if (string.IsNullOrWhiteSpace(guid))
            {
                source = "fallback";
                string sid = null;
                try { sid = WindowsIdentity.GetCurrent().User?.Value; } catch { }
                guid = Environment.MachineName + "|" + (sid ?? "nosid");
            }
            else source = "MachineGuid";

            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(guid.Trim() + Salt));
                var sb = new StringBuilder(64);
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
