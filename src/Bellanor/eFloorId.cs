namespace Bellanor
{
	// Kind of a floor tile / nav mesh node. The ids below eFloor are outside the shop floor (not walkable
	// floor); eCount ends the list (Floor loops from eGrass to eCount).
	public enum eFloorId
	{
		eGrass,
		eExterior,
		eFloor,
		eShop,
		eShopCounter,
		eWorkshop,
		eTavern,
		eBarMan,
		eCount,
	}
}
