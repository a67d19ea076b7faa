namespace Bellanor
{
	// Result of checking a module position on the floor.
	public enum eValidateTileId
	{
		eValid,
		eInvalid,
		eOutOfBounds,
	}
}
