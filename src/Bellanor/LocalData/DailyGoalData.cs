/*
 * Reads one daily goal record from binary as three length-prefixed strings, in field order.
 */
using UnityEngine;
namespace Bellanor
{
	public class DailyGoalData
	{
		public string uid;
		public string type;
		public string description;

		public void DeSerialize(System.IO.BinaryReader reader)
		{
			uid = reader.ReadString();
			type = reader.ReadString();
			description = reader.ReadString();
		}
	}

}
