namespace Bellanor
{
	// Which of the character's two skeletons (facing front or back) is shown.
	public enum eSkeletonType
	{
		/// <summary>
		/// No skeleton chosen; the -1 keeps eFront at 0 and eBack at 1.
		/// </summary>
		eInvalid = -1,
		eFront,
		eBack,
	}
}
