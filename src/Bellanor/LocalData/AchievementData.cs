/*
 * Holds one achievement record and fills it from a binary stream, reading each field in a fixed
 * order that must match how the stream was written.
 */
using UnityEngine;
namespace Bellanor
{
	public class AchievementData
	{
		public string uid;
		public string parent;
		public string family;
		public int level;
		public bool hidden;
		public string unlock;
		public int threshold;
		public string reward;
		public string hash;
		public string googlePlayId;

		public void DeSerialize(System.IO.BinaryReader reader)
		{
			uid = reader.ReadString();
			parent = reader.ReadString();
			family = reader.ReadString();
			level = reader.ReadByte();
			// Level is one unsigned byte (0 to 255), and any nonzero byte here counts as hidden.
			hidden = reader.ReadByte() == 0? false: true ;
			unlock = reader.ReadString();
			threshold = reader.ReadInt32();
			reward = reader.ReadString();
			hash = reader.ReadString();
			googlePlayId = reader.ReadString();
		}
	}

}
