/*
 * Declares an empty component with no fields or methods of its own.
 */
namespace Bellanor
{
	public class SubModulePart : UnityEngine.MonoBehaviour
	{
	}
}
