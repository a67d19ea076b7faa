/*
 * Holds the tavern, tavern HUD, top panel, navigation and tutorial views of one layout.
 */
namespace Bellanor
{
	public class LayoutTavern : ViewLayout
	{
		public ViewTavern Tavern;
		public ViewTavernHud TavernHud;
		public ViewTopPanel Inventory;
		public ViewNavigation Navigation;
		public ViewTutorial Tutorials;
	}
}
