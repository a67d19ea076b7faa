/*
 * Tracks the selected shop floor and wall and the unlocked ones as networked strings; Reset clears
 * both selections but keeps the unlocked lists.
 */
namespace Bellanor
{
	[NetworkObjectMetaData]
	public class ShopCustomizations : NetworkObject
	{
		[NetworkObjectAttributeAlias("floor")]
		public Field<string> Floor;
		[NetworkObjectAttributeAlias("floorUnlk")]
		public Field<string> UnlockedFloors;

		[NetworkObjectAttributeAlias("wall")]
		public Field<string> Wall;
		[NetworkObjectAttributeAlias("wallUnlk")]
		public Field<string> UnlockedWalls;

		public bool IsUnlocked(ShopCustomizationData cData)
		{
			if (cData.type == ShopCustomizationData.Type.Floor)
			{
				// A substring test on the unlocked string; any non-floor type is checked against
				// walls.
				return UnlockedFloors.value.Contains(cData.identifier);
			}
			else
			{
				return UnlockedWalls.value.Contains(cData.identifier);
			}
		}

		public void Reset()
		{
			Floor.value = string.Empty;
			Wall.value = string.Empty;
		}
	}
}
