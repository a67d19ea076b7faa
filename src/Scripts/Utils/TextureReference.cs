/*
 * Holds a single Texture reference on a GameObject, set in the inspector.
 */
using UnityEngine;
	
namespace Bellanor
{
	public class TextureReference : MonoBehaviour
	{
		public Texture texture;
	}
}
