/*
 * Holds the workshop, shop, top panel, navigation and tutorial views of one layout.
 */
namespace Bellanor {
	public class LayoutWorkshop : ViewLayout
	{
		public ViewWorkshop Workshop;
		public ViewShop ViewShop;
		public ViewTopPanel Inventory;
		public ViewNavigation Navigation;
		public ViewTutorial Tutorials;
	}
}
