/*
 * Defines a PvP data processor asset, created from the DataBuilder create menu, holding sprite
 * directory and scale settings.
 */
namespace Bellanor
{
	using UnityEngine;

	[CreateAssetMenu(fileName = "DataProcessorPvP", menuName = "DataBuilder/DataProcessorPvP", order = 10)]
	public class DataProcessorPvP : DataProcessor 
	{
		[Tooltip("Google Drive Sprite Directory")]
		public string googleSpriteDirectory = "PvP/";

		[Tooltip("Game Sprite Directory")]
		public string gameSpriteDirectory = "Raw/Sprite";
		
		[Tooltip("Sprite Scales")]
		[Range (0.0f, 1.0f)]
		public float spriteScale = 0.3f;

        /// <summary>
        /// Has no initializer, so it stays 0 until set in the Inspector.
        /// </summary>
        public int UnlockPvPLevel;
    }
}
