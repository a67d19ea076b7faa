/*
 * Extends a city member with a networked city name field.
 */
namespace Bellanor
{
	[NetworkObjectMetaData]
	public class WorldMember : CityMember
	{
		[NetworkObjectAttributeAlias("cityName")]
		public string cityName;
	}
}
