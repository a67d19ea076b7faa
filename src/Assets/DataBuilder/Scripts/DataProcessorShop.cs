/*
 * Processor settings asset for shop sprites: source and game sprite folders, a 0..1 sprite scale
 * and an unlock tavern level, which defaults to zero here.
 */
namespace Bellanor
{
	using UnityEngine;

	[CreateAssetMenu(fileName = "DataProcessorShop", menuName = "DataBuilder/DataProcessorShop", order = 3)]
	public class DataProcessorShop : DataProcessor 
	{
		[Tooltip("Google Drive Sprite Directory")]
		public string googleSpriteDirectory = "Shop/";

		[Tooltip("Game Sprite Directory")]
		public string gameSpriteDirectory = "Raw/Sprite";
		
		[Tooltip("Sprite Scales")]
		[Range (0.0f, 1.0f)]
		public float spriteScale = 0.3f;
        
        public int UnlockTavernLevel;
    }
}
