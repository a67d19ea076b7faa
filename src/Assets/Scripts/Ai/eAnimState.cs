namespace Bellanor
{
	// Animation state of a character (BaseAI).
	public enum eAnimState
	{
		eIdle,
		eWalking,
		/// <summary>
		/// Any state that is neither idle nor walking.
		/// </summary>
		eOther,
	}
}
