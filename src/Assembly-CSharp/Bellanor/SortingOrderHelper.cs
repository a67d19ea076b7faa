/*
 * Keeps the attached Renderer's sortingOrder equal to the inspector value, setting it on Start and
 * putting it back each frame whenever something else changes it.
 */
using UnityEngine;

namespace Bellanor
{
	[RequireComponent(typeof(Renderer))]
	public class SortingOrderHelper : MonoBehaviour
	{
		public int sortingOrder;

		private void Start()
		{
			base.GetComponent<Renderer>().sortingOrder = this.sortingOrder;
		}

		private void Update()
		{
			if (base.GetComponent<Renderer>().sortingOrder != this.sortingOrder)
			{
				base.GetComponent<Renderer>().sortingOrder = this.sortingOrder;
			}
		}
	}
}
