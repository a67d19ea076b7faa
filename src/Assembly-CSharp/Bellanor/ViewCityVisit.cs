/*
 * Variant of ViewCity that returns false for both poolView and canClick.
 */
namespace Bellanor
{
	public class ViewCityVisit : ViewCity
	{
		override public bool poolView
		{
			get { return false; }
		}
		
		override public bool canClick
		{
			get { return false; }
		}
	}
}
