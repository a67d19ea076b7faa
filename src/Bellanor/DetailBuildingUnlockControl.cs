/*
 * Holds references to three text labels, an image loader, another label and a checkmark image,
 * with no logic.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class DetailBuildingUnlockControl : Control
	{
		public TextMeshProUGUI level;
		public TextMeshProUGUI description;
		public ImageLoader image;
		public TextMeshProUGUI imageDescription;
		public Image checkmark;
	}
}
