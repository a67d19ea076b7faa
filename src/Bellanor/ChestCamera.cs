using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// The camera that films the chest being opened (ViewChest hands it to ChestControl).
	/// </summary>
	public class ChestCamera : MonoBehaviour
	{
	}
}
