/*
 * Processor settings asset for item images: output and template paths, the raw-data folder under
 * the drive root, and pixel sizes per quality.
 */
namespace Bellanor
{
	using UnityEngine;

	[CreateAssetMenu(fileName = "DataProcessorItems", menuName = "DataBuilder/DataProcessorItems", order = 6)]
	public class DataProcessorItems : DataProcessor 
	{
		[Tooltip("Output items icon assets directory")]
		public string assetIconDirectory = "Assets/Bundles/ItemsIcon/";
        [Tooltip("template when items is missing")]
		public string MissingItemTemplate = "Assets/Bundles/Template/ItemMissing.png";
        [Tooltip("Google drive relative directory")]
		public string RawDataDirectoryName = "Items/";

		/// <summary>
		/// The defaults make each icon a quarter of its item size: 256 to 64 for high quality and
		/// 128 to 32 for low quality.
		/// </summary>
		[Tooltip("size of high quality items")]
		public int HighQualitySize = 256;
		
		[Tooltip("size ofhigh quality items icon")]
		public int HighQualityIconSize = 64;

		[Tooltip("size of low quality items")]
		public int LowQualitySize = 128;

		[Tooltip("size of low quality items icons")]
		public int LowQualityIconSize = 32;
	}
}
