/*
 * Loads a named prefab asynchronously when Load is called. On success it instantiates the prefab
 * as a child of this object and asks the SortingManager to refresh static sorting. Unload destroys
 * that instance.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class AsyncGameobjectLoader : MonoBehaviour {

		public string gameObjectName;

		private GameObject _gameObject;
		private LoadingReference _goLoadingRef = new LoadingReference();

		private void Start() {

			if(string.IsNullOrEmpty(gameObjectName)) {
				return;
			}
		}
		
		/// <summary>
		/// This runs when the loading reference reports a result. On failure it returns early and
		/// stays subscribed, so only a successful load detaches it.
		/// </summary>
		private void OnGameobjectLoaded(LoadResult result) {
			if (result != LoadResult.Success) {

				return;
			}

			_goLoadingRef.OnAsyncResult -= OnGameobjectLoaded;
			_gameObject = _goLoadingRef.Instanciate<GameObject>();
			// Passing false keeps the prefab's local position, rotation and scale relative to this
			// parent rather than preserving its world placement.
			_gameObject.transform.SetParent(transform, false);
			var sm = Bootstrap.instance.GetSingleObject(Bootstrap.ObjectCacheType.SortingManager) as SortingManager;
			if(sm != null) sm.UpdateStaticSorting();				
		}

		public void Load()
		{
			_goLoadingRef.OnAsyncResult += OnGameobjectLoaded;
			_goLoadingRef.LoadAsync(gameObjectName, typeof(GameObject));
		}

		public void Unload()
		{
			Game.instance.DestroyObject(_gameObject);
			_gameObject = null;
		}
	}
}
