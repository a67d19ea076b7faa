/*
 * Defines a generic data processor asset, created from Unity's DataBuilder create menu, whose
 * fields are set in the Inspector.
 */
namespace Bellanor
{
	using UnityEngine;

	[CreateAssetMenu(fileName = "DataProcessorGeneric", menuName = "DataBuilder/DataProcessorGeneric", order = 5)]
	public class DataProcessorGeneric : DataProcessor 
	{
        public int LoadLevel = 0;
        [Tooltip ("Sprite low quality scales")]
		[Range(0.0f, 1.0f)]
		public float LowQualityScale = 0.75f;
		public LoadingBundle.BundleType BundleType = LoadingBundle.BundleType.Static;
    }
}
