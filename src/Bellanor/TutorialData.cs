/*
 * Holds one tutorial step read from a binary stream in the field order DeSerialize expects.
 */
using System.IO;

namespace Bellanor
{
	public class TutorialData {
		public string uid = null;
		public long level = 0;
		public string location = null;
		public int index = 0;
		public int order = 0;
		public string ignoreObjective = null;
		public string hash = null;

		public bool hideObjectivesPanel {
			// Only the exact marker "x" hides the panel; null or other text leaves it shown.
			get { return ignoreObjective == "x"; }
		}

		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			level = reader.ReadInt64();
			location = reader.ReadString();
			// index and order are stored as single bytes, so each lies in 0 to 255.
			index = reader.ReadByte();
			order = reader.ReadByte();
			ignoreObjective = reader.ReadString();
			hash = reader.ReadString();
		}
	}
}
