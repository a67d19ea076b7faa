/*
 * Releasing a click on grass clears the current module selection.
 */
using UnityEngine;

namespace Bellanor
{
	public class Grass : InputBehaviour 
	{
		void Update () 
		{
		}

		protected override void OnInputMouseUpAsButton()
		{
			GameModule.UnselectCurrent(true);
		}
	}
}
