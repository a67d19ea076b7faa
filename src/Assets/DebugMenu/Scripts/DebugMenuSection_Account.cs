/*
 * Debug menu section titled "Account Settings" that draws through the base scroll view.
 */
namespace Bellanor
{
	using UnityEngine;

	public class DebugMenuSection_Account : DebugMenuSection
	{
		public override string SectionName
		{
			get
			{
				return "Account Settings";
			}
		}

		public override void DrawMainGUI()
		{
			base.DrawMainGUI();
		}
	}
}
