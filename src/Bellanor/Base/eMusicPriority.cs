namespace Bellanor
{
	// A music only replaces one of lower or equal priority (SoundManager.PlayMusicWithPriority).
	public enum eMusicPriority
	{
		/// <summary>
		/// Declared from lowest to highest; low is 0, the default value.
		/// </summary>
		low,
		medium,
		high,
	}
}
