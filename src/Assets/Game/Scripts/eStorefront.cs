namespace Bellanor
{
	// Store the build is published on (BuildSettings.storefront); 0 is none.
	public enum eStorefront
	{
		Steam = 1,
	}
}
