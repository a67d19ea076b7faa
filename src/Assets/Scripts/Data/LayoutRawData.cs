/*
 * Reads a layout of six lists of lists of small ints, b, f, t, d, s and e, and then a
 * string-to-int map named origin, all from one binary stream in that fixed order. Each outer list,
 * inner list and the map starts with a 2-byte little-endian count, so none can hold more than
 * 65535 entries. Every stored value is a single byte widened to an int, so it ranges from 0 to
 * 255.
 */
using System.IO;
using System.Collections.Generic;

namespace Bellanor
{
	public class LayoutRawData
	{
		public List<List<int>> b;
		public List<List<int>> f;
		public List<List<int>> t;
		public List<List<int>> d;
		public List<List<int>> s;
		public List<List<int>> e;
		public Dictionary<string, int> origin;

		public void DeSerialize (BinaryReader reader)
		{
			{
				// For example, the bytes 02 00, 03 00, 05 07 09, 00 00 give b = [[5, 7, 9], []],
				// and the next block starts right after them.
				ushort length = reader.ReadUInt16 ();
				b = new List<List<int>> (length);
				// Capacity equals the count passed to the constructor, so it works as the read
				// count here and in the inner loop, and a count of zero reads nothing.
				for (int i = 0; i < b.Capacity; i++) {
					List<int> inner = new List<int> (reader.ReadUInt16 ());
					for (int j = 0; j < inner.Capacity; j++) {
						int moduleType = (int)reader.ReadByte ();
						inner.Add (moduleType);
					}
					b.Add (inner);
				}
			}

			{
				ushort length = reader.ReadUInt16 ();
				f = new List<List<int>> (length);
				for (int i = 0; i < f.Capacity; i++) {
					List<int> inner = new List<int> (reader.ReadUInt16 ());
					for (int j = 0; j < inner.Capacity; j++) {
						int moduleType = (int)reader.ReadByte ();
						inner.Add (moduleType);
					}
					f.Add (inner);
				}
			}

			{
				ushort length = reader.ReadUInt16 ();
				t = new List<List<int>> (length);
				for (int i = 0; i < t.Capacity; i++) {
					List<int> inner = new List<int> (reader.ReadUInt16 ());
					for (int j = 0; j < inner.Capacity; j++) {
						int moduleType = (int)reader.ReadByte ();
						inner.Add (moduleType);
					}
					t.Add (inner);
				}
			}

			{
				ushort length = reader.ReadUInt16 ();
				d = new List<List<int>> (length);
				for (int i = 0; i < d.Capacity; i++) {
					List<int> inner = new List<int> (reader.ReadUInt16 ());
					for (int j = 0; j < inner.Capacity; j++) {
						int moduleType = (int)reader.ReadByte ();
						inner.Add (moduleType);
					}
					d.Add (inner);
				}
			}

			{
				ushort length = reader.ReadUInt16 ();
				s = new List<List<int>> (length);
				for (int i = 0; i < s.Capacity; i++) {
					List<int> inner = new List<int> (reader.ReadUInt16 ());
					for (int j = 0; j < inner.Capacity; j++) {
						int moduleType = (int)reader.ReadByte ();
						inner.Add (moduleType);
					}
					s.Add (inner);
				}
			}

			{
				ushort length = reader.ReadUInt16 ();
				e = new List<List<int>> (length);
				for (int i = 0; i < e.Capacity; i++) {
					List<int> inner = new List<int> (reader.ReadUInt16 ());
					for (int j = 0; j < inner.Capacity; j++) {
						int moduleType = (int)reader.ReadByte ();
						inner.Add (moduleType);
					}
					e.Add (inner);
				}
			}

			{
				ushort length = reader.ReadUInt16();
				origin = new Dictionary<string, int>(length);
				// Each key is a length-prefixed string followed by a one-byte value; a repeated
				// key makes Dictionary.Add throw, which stops the read partway.
				for (int i = 0; i < length; i++) {
					string str = reader.ReadString();
					int val = (int)reader.ReadByte();
					origin.Add(str, val);
				}
			}
		}
	}
}
