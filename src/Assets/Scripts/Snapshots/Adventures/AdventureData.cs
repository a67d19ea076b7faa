/*
 * Holds one adventure record loaded from a binary stream. DeSerialize fills the fields in one
 * fixed order, and the display name is looked up through the game's text service on each read
 * rather than stored.
 */
using System.IO;

namespace Bellanor
{
	public class AdventureData
	{
		public string uid;
		public string parent;
		public int difficulty;
		public int duration;
		public int lootGems;
		public string reward;
		public int required;
		public string q0;
		public string q1;
		public string q2;
		public string q3;
		public string q4;
		public string q5;
		public int ex1;
		public int ex2;
		public int ex3;
		public int ex4;
		public int ex5;
		public int tier;
		public string hash;

		public string name { get { return Game.instance.text.GetAdventuresText(this); } }

		/// <summary>
		/// Reads the fields in declaration order. Strings use BinaryReader's length-prefixed format
		/// and ints take four bytes each, so the stream must be written in exactly this sequence. A
		/// stream that ends early throws partway through and leaves the earlier fields already set.
		/// </summary>
		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			parent = reader.ReadString();
			difficulty = reader.ReadInt32();
			duration = reader.ReadInt32();
			lootGems = reader.ReadInt32();
			reward = reader.ReadString();
			required = reader.ReadInt32();
			q0 = reader.ReadString();
			q1 = reader.ReadString();
			q2 = reader.ReadString();
			q3 = reader.ReadString();
			q4 = reader.ReadString();
			q5 = reader.ReadString();
			ex1 = reader.ReadInt32();
			ex2 = reader.ReadInt32();
			ex3 = reader.ReadInt32();
			ex4 = reader.ReadInt32();
			ex5 = reader.ReadInt32();
			tier = reader.ReadInt32();
			hash = reader.ReadString();
		}
	}
}
