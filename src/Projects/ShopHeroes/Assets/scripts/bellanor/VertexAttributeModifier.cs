/*
 * Declares an empty component with no fields or methods.
 */
using UnityEngine;

namespace Bellanor
{
	public class VertexAttributeModifier : MonoBehaviour
	{
	}
}
