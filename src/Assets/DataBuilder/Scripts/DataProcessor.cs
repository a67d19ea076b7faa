/*
 * Abstract base asset for every data processor, holding the custom output package, the root bundle
 * directory and a package name.
 */
namespace Bellanor
{
	using UnityEngine;

	public abstract class DataProcessor : ScriptableObject
	{
	    [Tooltip("Custom Data Package")]
        public DataPackage CustomDataPackage;
		[Tooltip("Root Bundle Directory")]
		public string rootDirectory = "Assets/Bundles/__Your_Assets_Dir__/";
		[Tooltip("Package Name")]
		public string packageName = string.Empty;
	}
}
