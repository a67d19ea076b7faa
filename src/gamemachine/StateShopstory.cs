using UnityEngine;

namespace Bellanor
{
	// Base of the states in which the player is in the game world (shop, city, tavern...).
	public class StateShopstory : State {
	}
}
