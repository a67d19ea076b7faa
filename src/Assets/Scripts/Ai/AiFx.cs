using UnityEngine;

namespace Bellanor
{
	// Effects carried by a character skeleton: particlesFx is shown while the character works.
	public class AiFx : MonoBehaviour
	{
		public GameObject particlesFx;
	}
}
