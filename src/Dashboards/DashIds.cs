/*
 * Turns a design id into a fixed GUID. DeviceId puts "dash:" in front of the id and passes it to
 * NameBased. NameBased hashes the namespace bytes and then the name with SHA-1, keeps 16 bytes and
 * stamps the version and variant bits. SwapByteOrder runs before hashing and again after stamping,
 * so .NET's Guid byte layout meets the big-endian order the formation works in.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RendaTro.Dashboards
{
	// DeviceId is what pins a design to one device: a name can be typed or duplicated, a
	// GUID is the same dashboard whatever it's called. NameBased is RFC 4122 name-based
	// formation - SHA-1 of the namespace GUID in network byte order, then the UTF-8 name.
	// Namespace and formation are committed: a different one names a different device.
	internal static class DashIds
	{
		// e70eca5c-42cf-424f-be1d-3bbb35a529c7. Fixed forever.
		public static readonly Guid Namespace = new Guid("e70eca5c-42cf-424f-be1d-3bbb35a529c7");

		public static Guid DeviceId(string designId)
		{
			if (string.IsNullOrWhiteSpace(designId)) throw new ArgumentException("a design id is required", "designId");
			// The "dash:" prefix is part of the hashed name, so changing it would give every
			// design a different device.
			return NameBased(Namespace, "dash:" + designId);
		}

		internal static Guid NameBased(Guid ns, string name)
		{
			byte[] nb = ns.ToByteArray();
			SwapByteOrder(nb);                                   // network byte order for the hash input
			byte[] data = Encoding.UTF8.GetBytes(name);
			byte[] hash;
			using (SHA1 sha = SHA1.Create())
			{
				sha.TransformBlock(nb, 0, nb.Length, null, 0);
				sha.TransformFinalBlock(data, 0, data.Length);
				hash = sha.Hash;
			}
			byte[] g = new byte[16];
			// SHA-1 yields 20 bytes; only the first 16 become the GUID.
			Array.Copy(hash, 0, g, 0, 16);
			// Keeps the low nibble and sets the high nibble to 5, e.g. a hash byte 0xA3 becomes
			// 0x53.
			g[6] = (byte)((g[6] & 0x0F) | 0x50);   // version 5
			// Keeps the low six bits and sets the top two to 10, e.g. 0xF1 becomes 0xB1.
			g[8] = (byte)((g[8] & 0x3F) | 0x80);   // RFC 4122 variant
			SwapByteOrder(g);                                    // and back into .NET's Guid layout
			return new Guid(g);
		}

		// GUIDs are little-endian in their first three fields; RFC 4122's formation works in
		// network (big-endian) order.
		private static void SwapByteOrder(byte[] g)
		{
			// Reverses the 4-byte first field and both 2-byte fields; applying it twice restores
			// the input.
			Swap(g, 0, 3); Swap(g, 1, 2); Swap(g, 4, 5); Swap(g, 6, 7);
		}
		private static void Swap(byte[] b, int i, int j) { byte t = b[i]; b[i] = b[j]; b[j] = t; }
	}
}
