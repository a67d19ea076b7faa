namespace Bellanor
{
	// Wall on a floor tile; a tile without a wall keeps the default value 0.
	public enum eWallType
	{
		/// <summary>
		/// Explicit 1, so no member shares the default 0 used for no wall.
		/// </summary>
		eWall = 1,
	}
}
