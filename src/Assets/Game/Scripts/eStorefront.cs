namespace Bellanor
{
	// Store the build is published on (BuildSettings.storefront); 0 is none.
	public enum eStorefront
	{
		Default = 0,
		Steam = 1,
		Huawei = 2,
	}
}
