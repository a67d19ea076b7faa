/*
 * Network-synced promotion counters with a string-name lookup. GetField maps a name to its field.
 */
using System;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Promotions : NetworkObject
	{
		[NetworkObjectAttributeAlias("starter")]
		public Field<Int64> starter;

		[NetworkObjectAttributeAlias("classic")]
		public Field<Int64> classic;

		[NetworkObjectAttributeAlias("starter_b")]
		public Field<Int64> starter_b;

		[NetworkObjectAttributeAlias("starter_c")]
		public Field<Int64> starter_c;

		[NetworkObjectAttributeAlias("starter_d")]
		public Field<Int64> starter_d;

		[NetworkObjectAttributeAlias("starter_e")]
		public Field<Int64> starter_e;

		[NetworkObjectAttributeAlias("starter_f")]
		public Field<Int64> starter_f;
		
		[NetworkObjectAttributeAlias("jack")]
		public Field<Int64> jack;

		[NetworkObjectAttributeAlias("advancedshopfare")]
		public Field<Int64> advancedshopfare;
		
		[NetworkObjectAttributeAlias("firstGems")]
		public Int64 firstGems;

		public Object GetField(String name)
		{
			// firstGems is a plain Int64 and is returned boxed, while the other names return their
			// Field objects. Callers must handle both shapes.
			if (name == "starter") return starter;
			if (name == "classic") return classic;
			if (name == "firstGems") return firstGems;
			if (name == "starter_b") return starter_b;
			if (name == "starter_c") return starter_c;
			if (name == "starter_d") return starter_d;
			if (name == "starter_e") return starter_e;
			if (name == "starter_f") return starter_f;
			if (name == "jack") return jack;
			if (name == "advancedshopfare") return advancedshopfare;
			// Any name not listed here, including null, gives null. A new field needs its own line
			// to become reachable by name.
			return null;
		}
	}
}
