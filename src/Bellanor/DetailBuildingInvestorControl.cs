/*
 * Holds references to three text labels, an image and two materials for one row, with no behaviour
 * of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using TMPro;

namespace Bellanor
{
	public class DetailBuildingInvestorControl : Control
	{
		public TextMeshProUGUI rank;
		public TextMeshProUGUI username;
		public TextMeshProUGUI amount;
		public Image mayorImage;
		public Material cityMember;
		public Material cityPlayer;
	}
}
