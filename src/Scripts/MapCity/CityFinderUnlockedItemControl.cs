/*
 * List item widget that only exposes an image loader.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class CityFinderUnlockedItemControl : Control
	{
		public ImageLoader image;
	}
}
