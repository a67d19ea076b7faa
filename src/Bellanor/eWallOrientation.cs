namespace Bellanor
{
	// Direction of the wall of a floor tile.
	public enum eWallOrientation
	{
		eInvalid,
		eNoWall,
		eX,
		eY,
	}
}
