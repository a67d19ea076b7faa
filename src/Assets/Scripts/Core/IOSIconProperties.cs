/*
 * Serializable data for iOS icons: each entry's name and pixel size, plus a default master icon
 * path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	[System.Serializable]
	public class IOSIcon
	{
		public string name;
		public int width;
		public int height;
	}

	[System.Serializable]
	public class IOSIconProperties
	{
        public List<IOSIcon> icons;
		public string masterIconDefaultPath = string.Empty;
	}
}
