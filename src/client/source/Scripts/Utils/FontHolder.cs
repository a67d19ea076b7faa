/*
 * Holds a single Font reference on a GameObject, set in the inspector.
 */
using UnityEngine;

namespace Bellanor
{
	internal class FontHolder : MonoBehaviour
	{
		public Font asianFont;
	}
}
