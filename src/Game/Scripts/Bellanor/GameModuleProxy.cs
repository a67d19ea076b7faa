/*
 * Stands in for a module until it should appear. Once autoLoad is set, the autoLoadTimer has
 * elapsed, or a camera is about to render it a second time, it passes moduleToLoad to onVisible
 * and destroys its own game object.
 */
using UnityEngine;

namespace Bellanor
{
	public class GameModuleProxy : MonoBehaviour 
	{
		public Module moduleToLoad;
		public System.Action<Module> onVisible;
		public bool autoLoad = false;
		public float autoLoadTimer = 0;

		private int _renderCount = 0;
		private bool _created = false;
		private float _spawnTimer;

		private void Update()
		{
			_spawnTimer += Time.deltaTime;
			// With autoLoadTimer 2, the module spawns on the first frame after 2 seconds of
			// accumulated time; a timer of 0 switches this path off.
			if (autoLoad || (autoLoadTimer > 0 && _spawnTimer > autoLoadTimer))
			{
				SpawnModule();
			}
		}

		void OnWillRenderObject()
		{
			_renderCount++;
			// The first render callback is skipped, so spawning needs _renderCount of at least 2.
			if (_renderCount > 1 && !_created)
			{
				SpawnModule();
			}
		}

		void SpawnModule()
		{
			if (onVisible != null)
			{
				onVisible(moduleToLoad);
			}
			Game.instance.DestroyObject(gameObject);
			_created = true;
		}
	}
}
