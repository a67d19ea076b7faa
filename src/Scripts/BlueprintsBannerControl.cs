/*
 * Shows the user's blueprint fragment count, formatted, once when the control starts.
 */
using TMPro;

namespace Bellanor {

	public class BlueprintsBannerControl : Control {

		public TextMeshProUGUI text;

		#region Init/Destroy

		protected override void Start()
		{
			base.Start();
			text.text = ((long)Game.instance.user.bluePrintFragments).FormatNumber();
		}

		#endregion
	}
}
