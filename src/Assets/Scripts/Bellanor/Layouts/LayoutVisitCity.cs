/*
 * Holds the city-map-visit, city-visit, visit, tutorial and navigation views of one layout.
 */
namespace Bellanor
{
	public class LayoutVisitCity : ViewLayout
	{
		public ViewCityMapVisit ViewCityMapVisit;
		public ViewCityVisit ViewCityVisit;
		public ViewVisit ViewVisit;
		public ViewTutorial Tutorials;
		public ViewNavigation Navigation;
	}
}
