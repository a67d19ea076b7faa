/*
 * Spawns a "shop_fountain" clone under this object on Start and destroys all of this object's
 * children on destroy.
 */
namespace Bellanor
{
	public class ShopFountainSpawner : UnityEngine.MonoBehaviour
	{
		private void Start()
		{
			UnityEngine.GameObject gameObject = Game.instance.assets.CloneGameObject("shop_fountain");
			gameObject.transform.SetParent(base.transform, false);
		}

		private void OnDestroy()
		{
			Utils.DestroyChildren(base.transform, true);
		}
	}
}
