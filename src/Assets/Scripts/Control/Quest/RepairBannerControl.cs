/*
 * Sets the top label to the game's "repair" text after base Control startup runs.
 */
using UnityEngine.UI;

namespace Bellanor
{
    public class RepairBannerControl : Control
    {
        public TMPro.TextMeshProUGUI topText;

        protected override void Start()
        {
            base.Start();
            topText.text = Game.instance.text.GetText("repair");
        }
    }
}
