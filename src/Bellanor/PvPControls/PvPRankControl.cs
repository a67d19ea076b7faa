/*
 * Holds inspector references for a rank image, its label and a glow, and has no behaviour of its
 * own.
 */
using UnityEngine;

namespace Bellanor
{
	public class PvPRankControl : Control
	{
		public ImageLoader rankImage;
		public TMPro.TextMeshProUGUI rank;
		public UIGlow glow;
	}
}
