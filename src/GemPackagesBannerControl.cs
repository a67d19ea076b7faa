/*
 * Sets the banner's top text to the localized store-offer string when the control starts.
 */
using UnityEngine;
using TMPro;


namespace Bellanor
{
    public class GemPackagesBannerControl:Control
    {
        public TextMeshProUGUI topText;

        protected override void Start()
        {
            base.Start();

            topText.text = Game.instance.text.GetText("offer_store");
        }
    }
}
