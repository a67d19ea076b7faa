namespace Bellanor
{
	// Build target: names the bundle folder (bundles/<target>/...).
	public enum LoadingTarget
	{
		android,
		ios,
		win,
		web,
		webgl,
	}
}
