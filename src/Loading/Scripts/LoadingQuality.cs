namespace Bellanor
{
	// Asset quality: names the bundle folder (bundles/<target>/<quality>/...).
	public enum LoadingQuality
	{
		high,
	}
}
