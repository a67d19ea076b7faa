/*
 * Holds a serialized layer value that other code sets through SetLayer, also in edit mode.
 */
using Spine.Unity;
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class ZLayerHelper : MonoBehaviour
	{
		private Transform _skeletonParent;
		[SerializeField] private int _layer;

		public void SetLayer(int layer) { _layer = layer; }
	}
}
