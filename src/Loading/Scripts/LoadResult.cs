namespace Bellanor
{
	// Outcome of an asynchronous asset load. The loader reports Loaded, LoadError or InvalidAsset;
	// Success, SUCCESS, Ok, Succeeded and CUSTOM_ASSET_OK are other names of Loaded used by callers.
	public enum LoadResult
	{
		Loaded,
		LoadError,
		InvalidAsset,
		Success = Loaded,
		SUCCESS = Loaded,
		Ok = Loaded,
		Succeeded = Loaded,
		CUSTOM_ASSET_OK = Loaded,
	}
}
