/*
 * Debug menu section titled "Items", holding a public search string.
 */
namespace Bellanor
{
	using UnityEngine;

	public class DebugMenuSection_Items : DebugMenuSection
	{
		public string Search = string.Empty;

		public override string SectionName
		{
			get
			{
				return "Items";
			}
		}

		public override void DrawMainGUI()
		{
		}
	}
}
