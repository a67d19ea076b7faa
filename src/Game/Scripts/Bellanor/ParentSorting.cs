/*
 * Sets a child object's local z from SortingOffset so it sits at a fixed small depth relative to
 * its parent, and records the first parent it sees as sortingParent.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class ParentSorting : MonoBehaviour 
	{
		public GameObject sortingParent;
		public int SortingOffset = 1;

		void Start()
		{
			// Start reruns the enable logic, then resets the renderer's sortingOrder to 0.
			OnEnable();
			if(GetComponent<Renderer>() != null)
			{
				GetComponent<Renderer>().sortingOrder = 0;
			}
		}

		void OnDestroy()
		{
			sortingParent = null;
		}

		public void UpdateSorting()
		{
			// Each offset unit is half a layer step: SortingOffset 1 gives 0.005, and -2 gives
			// -0.01.
			float zPos = (SortingOffset * IsoSorting.Z_LAYER_OFFSET)/ 2;
			transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, zPos);
		}

		void OnTransformParentChanged()
		{
			// An existing sortingParent is kept, so only the first parent is recorded.
			if(sortingParent == null && transform.parent != null) 
			{
				sortingParent = transform.parent.gameObject;
			}
			UpdateSorting();
		}

		void OnEnable()
		{
			OnTransformParentChanged();
		}
	}
}
