using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	/// <summary>
	/// One cell of the PvP power target grid: the hero's own cell or a targeted ally/enemy cell.
	/// </summary>
	public class DetailHeroPvpSkillGridBlockControl : Control
	{
		public Image blockImage;
		public Image heroImage;
		public Color allyColor = Color.green;
		public Color enemyColor = Color.red;
		public Color disabledColor = Color.gray;

		public bool isAlly { get; set; }
		public bool isHero { get; set; }
		public bool disableHero { get; set; }

		public void UpdateBlock()
		{
			if (heroImage != null)
			{
				heroImage.gameObject.SetActive(isHero);
			}

			if (blockImage != null)
			{
				blockImage.color = isHero && disableHero ? disabledColor : (isAlly ? allyColor : enemyColor);
			}
		}
	}
}
