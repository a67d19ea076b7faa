/*
 * Holds a tile's sprite renderer and whether placement there is valid.
 */
using UnityEngine;

namespace Bellanor
{
	public class PlacementTile : MonoBehaviour 
	{
		public SpriteRenderer spriteRenderer;
		public bool validPlacement;
	}
}
