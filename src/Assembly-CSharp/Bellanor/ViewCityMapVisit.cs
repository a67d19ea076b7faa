/*
 * Variant of ViewCityMap whose poolView override always returns false.
 */
namespace Bellanor
{
	public class ViewCityMapVisit : ViewCityMap
	{
		public override bool poolView
		{
			get { return false; }
		}
	}
}
