/*
 * Starts loading the city map bundle on entry and polls each update until every requested bundle
 * is loaded, then switches to the city layout once; a user flag marks the transition.
 */
using UnityEngine;

namespace Bellanor
{
	public class StateCity : StateShopstory {
	
		private bool _loaded;

		protected override void TransitionIn(State previous)
		{
			Game.instance.user.IsTransitionningToCity = true;
			LoadingManager.instance.ForceLoadAssetBundle("map_city", typeof(Sprite));
			Game.instance.KeepAlive();
		}

		protected override Result Update()
		{
			if (!_loaded && LoadingManager.instance.AllRequestedBundleLoaded())
			{
				_loaded = true;
				WindowManager.instance.DestroyAll();
				GameModule.UnselectCurrent(true);
				Game.instance.views.SetLayout<LayoutCity>();
				Game.instance.user.IsTransitionningToCity = false;
			}
			return Result.Continue;
		}

		protected override void TransitionOut(State next)
		{
			// Clears the flag here too, so leaving before loading finishes doesn't leave it set.
			Game.instance.user.IsTransitionningToCity = false;
		}
	}
}
