/*
 * Component that only holds a public reference to a shadow GameObject.
 */
using UnityEngine;

namespace Bellanor
{
	public class WallShadow : MonoBehaviour
	{
		public GameObject shadow;
	}

}
