/*
 * Holds the shop-visit, visit, tutorial and navigation views of one layout.
 */
namespace Bellanor {
	public class LayoutVisit : ViewLayout
	{
		public ViewShopVisit ViewShopVisit;
		public ViewVisit ViewVisit;
		public ViewTutorial Tutorials;
		public ViewNavigation Navigation;
	}
}
