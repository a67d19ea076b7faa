/*
 * Processor settings asset for static sprites read from a drive folder, optionally searched
 * recursively, with a scale ratio that has no 0..1 limit and the adjustPixelsToUnit flag.
 */
namespace Bellanor
{
	using UnityEngine;

	[CreateAssetMenu(fileName = "DataProcessorStaticSprite", menuName = "DataBuilder/DataProcessorStaticSprite", order = 7)]
	public class DataProcessorStaticSprite : DataProcessor 
	{
		[Tooltip("Google Drive Relative Directory")]
		public string rawDataRelativeDirectory = "your_google_drive_sprite_foler/";
		[Tooltip("Recurive Get Sprite From Google Drive Dir")]
		public bool recursive = true;
		[Tooltip("Sprite Scale Ratio")]
		public float spriteScale = 0.75f;
        public bool adjustPixelsToUnit = true;
    }
}
