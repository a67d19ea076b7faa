/*
 * Switches its own GameObject between active and inactive on each Toggle call.
 */
using UnityEngine;

namespace Bellanor
{
	public class ToggleActive : MonoBehaviour
	{
		public void Toggle()
		{
			gameObject.SetActive(!gameObject.activeSelf);
		}
	}
}
