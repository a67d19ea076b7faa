/*
 * Root of a placed module's visuals. StoreModule passes its sprite to the fx manager, or failing
 * that its mesh transform and texture, and then destroys the root. PlayUpgradeFx forwards to the
 * child GameModule.
 */
using UnityEngine;

namespace Bellanor
{
	public class GameModuleRoot : MonoBehaviour
	{
		public ModuleUpgradeControl upgradePrefab;
		public ModuleUpgradeControl fusionPrefab;

		public void StoreModule()
		{
			var renderer = GetComponentInChildren<SpriteRenderer>();
			if(renderer != null)
			{
				Game.instance.fxManager.StoreModule(renderer);
			}
			else
			{
				// A mesh is only handed over when its material has a main texture; otherwise the
				// root is still destroyed, with no fx.
				var rendererMesh = GetComponentInChildren<MeshRenderer>();
				if(rendererMesh != null && rendererMesh.material.mainTexture != null)
				{
					Game.instance.fxManager.StoreModule(transform, rendererMesh.material.mainTexture);
				}
			}
			Game.instance.DestroyObject(gameObject);
		}

		public void PlayUpgradeFx()
		{
			GetComponentInChildren<GameModule>().PlayUpgradeFx();
		}
	}
}
