/*
 * Component that exposes two public parameterless methods, CleanBeforeSave and ReloadInEditor, for
 * other code to call.
 */
using UnityEngine;

namespace Bellanor
{
	public class AsyncLoaderRoot : MonoBehaviour
	{
		public void CleanBeforeSave()
		{

		}
		
		public void ReloadInEditor()
		{

		}
	}
}
