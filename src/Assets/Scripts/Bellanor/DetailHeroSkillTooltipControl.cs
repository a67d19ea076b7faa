using TMPro;

namespace Bellanor
{
	/// <summary>
	/// One power of a hero in its description: icon and text.
	/// </summary>
	public class DetailHeroSkillTooltipControl : Control
	{
		public ImageLoader image;
		public TextMeshProUGUI descriptionText;

		public string tooltipDescription
		{
			set
			{
				if (descriptionText != null)
				{
					descriptionText.text = value;
				}
			}
		}
	}
}
