/*
 * Processor settings asset for module images, naming the missing-module template folder, the
 * raw-data folder and a scale per quality.
 */
namespace Bellanor
{
	using UnityEngine;

	[CreateAssetMenu(fileName = "DataProcessorModules", menuName = "DataBuilder/DataProcessorModules", order = 4)]
	public class DataProcessorModules : DataProcessor 
	{
		[Tooltip("template when items is missing")]
		public string MissingModuleTemplateDir = "Assets/Bundles/Template/Modules/";
		[Tooltip("Google drive relative directory")]
		public string RawDataDirectoryName = "Modules/";

		/// <summary>
		/// Range limits the inspector slider to 0..1; the defaults are 0.75 for high quality and
		/// 0.5 for low quality.
		/// </summary>
		[Tooltip("Scale high quality items")]
		[Range(0.0f, 1.0f)]
		public float HighQualityScale = 0.75f;

		[Tooltip("Scale low quality items")]
		[Range(0.0f, 1.0f)]
		public float LowQualityScale = 0.5f;
	}
}
