/*
 * Holds references to a roulette banner's title, free-spin and timer texts and its hourglass
 * image, with no behaviour of its own.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
	public class RouletteBannerControl : Control 
	{
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI freeSpinText;
        public TextMeshProUGUI timerText;
        public Image hourglassImage;
	}
}
