/*
 * Reads one curve record from binary: two 64-bit integers, then a double, in that order.
 */
using UnityEngine;
namespace Bellanor
{
	public class CurveData
	{
		public long value;
		public long target;
		public double unit;

		public void DeSerialize(System.IO.BinaryReader reader)
		{
			value = reader.ReadInt64();
			target = reader.ReadInt64();
			unit = reader.ReadDouble();
		}
	}

}
