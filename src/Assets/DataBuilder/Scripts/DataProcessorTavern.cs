/*
 * Processor settings asset for tavern sprites, with the same fields as the shop processor but its
 * own source folder and an unlock tavern level defaulting to 1.
 */
namespace Bellanor
{
	using UnityEngine;

	[CreateAssetMenu(fileName = "DataProcessorTavern", menuName = "DataBuilder/DataProcessorTavern", order = 9)]
	public class DataProcessorTavern : DataProcessor 
	{
		[Tooltip("Google Drive Sprite Directory")]
		public string googleSpriteDirectory = "Tavern/";

		[Tooltip("Game Sprite Directory")]
		public string gameSpriteDirectory = "Raw/Sprite";
		
		[Tooltip("Sprite Scales")]
		[Range (0.0f, 1.0f)]
		public float spriteScale = 0.3f;
        
        public int UnlockTavernLevel = 1;
    }
}
