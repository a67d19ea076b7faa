namespace Bellanor
{
	// Placement kind of a module; FloorTile.CurrentModule holds one module of each placed kind,
	// indexed by this value (0 to 3).
	public enum eModuleType
	{
		/// <summary>
		/// -1 keeps the invalid kind out of the index range, since placed kinds count up from 0.
		/// </summary>
		eInvalid = -1,
		eFloor,
		eWall,
		eObject,
		eExterior,
		eTable,
	}
}
