using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// A set of views shown together (the shop, the city, the tavern...). Each public field of a View type is one view
	/// of the layout; ViewManager.SetLayout creates the layout and fills those fields.
	/// </summary>
	public class ViewLayout : MonoBehaviour
	{
	}
}
