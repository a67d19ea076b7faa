/*
 * Holds the city, city map, top panel, navigation and tutorial views of one layout.
 */
namespace Bellanor {
	public class LayoutCity : ViewLayout
	{
		public ViewCity City;
		public ViewCityMap CityMap;
		public ViewTopPanel TopPanel;
		public ViewNavigation Navigation;
		public ViewTutorial Tutorials;
	}
}
