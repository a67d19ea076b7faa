/*
 * Layout changes run as a per-frame state machine. SetLayout only records the target type.
 * LateUpdate runs the Unload step and falls straight into Create, then Update advances Loading and
 * WaitReady. Layout views are the layout's public View-typed fields, found by reflection and
 * filled in as their prefabs arrive; a counter moves the machine on once every field is resolved.
 * Prefab requests share one cache and one table of waiting callbacks, so several requests for the
 * same name start only one asynchronous load. The singleton is created on first use and cleared
 * when that instance is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Makes the views of the game. A layout (ViewLayout) is a set of views shown together: SetLayout&lt;T&gt;() hides the
	/// views of the current layout (pooled ones are kept for later), creates T, loads each of its views from the prefab named
	/// after the view type (through LoadingManager when the bundle list has it, else Resources), shows them, and waits until
	/// every view IsReady. Views outside layouts are made with ViewCreate and live until ViewClose.
	/// </summary>
	public class ViewManager : MonoBehaviour
	{
		public class LayoutEvent : EventArgs
		{
			public ViewLayout layout { get; private set; }

			public LayoutEvent(ViewLayout layout)
			{
				this.layout = layout;
			}
		}

		/// <summary>
		/// Steps run in the order Unload, Create, Loading, WaitReady and back to None; any value
		/// other than None counts as a transition.
		/// </summary>
		enum TransitionStep
		{
			None,
			Unload,
			Create,
			Loading,
			WaitReady,
		}

		static ViewManager _instance;

		/// <summary>
		/// AddComponent runs Awake at once, so Awake and this getter both end up storing the same
		/// new component.
		/// </summary>
		public static ViewManager instance
		{
			get
			{
				if (_instance == null)
				{
					GameObject go = new GameObject("ViewManager");
					_instance = go.AddComponent<ViewManager>();
				}
				return _instance;
			}
		}

		public event EventHandler<LayoutEvent> onLayoutCreated;
		public event Action onViewLoaded;
		public event Action OnViewLayoutUnloaded;

		ViewLayout _layout;
		ViewLayout _previousLayout;
		Type _nextLayoutType;
		TransitionStep _step = TransitionStep.None;
		/// <summary>
		/// Number of view fields of the layout being built that are still unresolved;
		/// OnLayoutViewLoaded counts it down.
		/// </summary>
		int _pendingLayoutViews;
		View _overrideTransitionFadeInView;

		readonly List<View> _views = new List<View>();
		/// <summary>
		/// Holds at most one hidden view per concrete view type, kept between layouts.
		/// </summary>
		readonly Dictionary<Type, View> _pooledViews = new Dictionary<Type, View>();
		readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
		readonly Dictionary<string, LoadingReference> _prefabRefs = new Dictionary<string, LoadingReference>();
		/// <summary>
		/// A name is present while its asynchronous load is in flight, and the list collects every
		/// callback to run when it finishes; IsIdle treats a non-empty table as busy.
		/// </summary>
		readonly Dictionary<string, List<Action<GameObject>>> _loading = new Dictionary<string, List<Action<GameObject>>>();

		Transform _poolRoot;

		public ViewLayout layout
		{
			get { return _layout; }
		}

		public ViewLayout previousLayout
		{
			get { return _previousLayout; }
		}

		void Awake()
		{
			if (_instance == null)
			{
				_instance = this;
			}
		}

		void OnDestroy()
		{
			if (_instance == this)
			{
				_instance = null;
			}
		}

		// ---------------------------------------------------------------- layouts

		public void SetLayout<T>() where T : ViewLayout
		{
			// Nothing is torn down here: calling this twice before the next LateUpdate only
			// replaces the target type.
			_nextLayoutType = typeof(T);
			_step = TransitionStep.Unload;
		}

		public T GetLayout<T>() where T : ViewLayout
		{
			return _layout as T;
		}

		public bool IsInLayout<T>() where T : ViewLayout
		{
			return _layout is T;
		}

		public bool IsInReadyLayout<T>() where T : ViewLayout
		{
			return _layout is T && !IsInTransition();
		}

		public bool IsInTransition()
		{
			return _step != TransitionStep.None;
		}

		public bool IsIdle()
		{
			return !IsInTransition() && _loading.Count == 0;
		}

		/// <summary>
		/// The view of type T in the current layout, or null.
		/// </summary>
		public T GetLayoutView<T>() where T : View
		{
			if (_layout == null)
			{
				return null;
			}

			// Fields are scanned in reflection order, and the first one holding a T is returned.
			foreach (FieldInfo field in LayoutViewFields(_layout.GetType()))
			{
				T view = field.GetValue(_layout) as T;
				if (view != null)
				{
					return view;
				}
			}
			return null;
		}

		/// <summary>
		/// The view the next transition fades in place of the scene (no fade is drawn here; it is kept for the caller).
		/// </summary>
		public void SetOverrideTransitionFadeInView(View view)
		{
			_overrideTransitionFadeInView = view;
		}

		/// <summary>
		/// Starts loading the prefab of a layout view so that the layouts using it are quick to show.
		/// </summary>
		public void AsyncLoadLayoutView(Type viewType)
		{
			LoadPrefab(viewType.Name, null);
		}

		/// <summary>
		/// Hides and drops the current layout and all its views, pooled ones included.
		/// </summary>
		public void UnloadLayout()
		{
			// Clearing the step first cancels any transition in progress; pending prefab callbacks
			// then see that _layout is no longer their layout and do nothing.
			_step = TransitionStep.None;
			_nextLayoutType = null;
			DropLayout(false);

			foreach (View view in _pooledViews.Values)
			{
				if (view != null)
				{
					view.ViewClose();
				}
			}
			_pooledViews.Clear();
		}

		public void Shutdown()
		{
			UnloadLayout();

			// Iterates a copy, so changes to _views while views close cannot break the loop.
			foreach (View view in _views.ToArray())
			{
				if (view != null)
				{
					view.ViewClose();
				}
			}
			_views.Clear();

			foreach (LoadingReference lr in _prefabRefs.Values)
			{
				lr.Unload();
			}
			_prefabRefs.Clear();
			_prefabs.Clear();
			_loading.Clear();
			_overrideTransitionFadeInView = null;
		}

		void Update()
		{
			// Unload is left to LateUpdate.
			if (_step != TransitionStep.None && _step != TransitionStep.Unload)
			{
				StepTransition();
			}
		}

		// The old layout goes after the frame's Update calls: each object of it has its Update of the frame while its view
		// is still shown (a BaseAI drawn the frame before ends its loading there, which it cannot do pooled inactive).
		void LateUpdate()
		{
			if (_step == TransitionStep.Unload)
			{
				StepTransition();
			}
		}

		void StepTransition()
		{
			switch (_step)
			{
			case TransitionStep.Unload:
				DropLayout(true);
				_step = TransitionStep.Create;
				// Create runs in the same LateUpdate as Unload, so a frame never ends with no
				// layout while a new one is due.
				goto case TransitionStep.Create;

			case TransitionStep.Create:
				{
					GameObject go = new GameObject(_nextLayoutType.Name);
					go.transform.SetParent(transform, false);
					_layout = go.AddComponent(_nextLayoutType) as ViewLayout;
					_nextLayoutType = null;
					_step = TransitionStep.Loading;

					if (onLayoutCreated != null)
					{
						onLayoutCreated(this, new LayoutEvent(_layout));
					}

					if (_step != TransitionStep.Loading)
					{
						// a handler changed the layout again
						return;
					}

					ViewLayout created = _layout;
					List<FieldInfo> fields = LayoutViewFields(created.GetType());
					_pendingLayoutViews = fields.Count;
					foreach (FieldInfo field in fields)
					{
						// Copies the loop variable so that each callback captures its own field;
						// older C# compilers shared one foreach variable across iterations.
						FieldInfo f = field;
						View pooled;
						// A pooled view is reused only if it is still open, and it leaves the pool
						// so that no other layout can take it.
						if (_pooledViews.TryGetValue(f.FieldType, out pooled) && pooled != null && !pooled.isClosed)
						{
							_pooledViews.Remove(f.FieldType);
							OnLayoutViewLoaded(created, f, pooled);
							continue;
						}

						LoadPrefab(f.FieldType.Name, delegate (GameObject prefab)
						{
							// Drops the result when the layout has changed or been unloaded since
							// the request.
							if (_layout != created)
							{
								return;
							}
							OnLayoutViewLoaded(created, f, InstantiateView(prefab, f.FieldType, created.transform));
						});
					}

					// Covers a layout with no View fields: the counter starts at 0, no callback
					// runs, and the layout goes straight to WaitReady.
					if (_pendingLayoutViews <= 0 && _step == TransitionStep.Loading && _layout == created)
					{
						_step = TransitionStep.WaitReady;
					}
				}
				break;

			case TransitionStep.Loading:
				break;

			case TransitionStep.WaitReady:
				// Fields left null after a failed load do not block the transition.
				foreach (FieldInfo field in LayoutViewFields(_layout.GetType()))
				{
					View view = field.GetValue(_layout) as View;
					if (view != null && !view.IsReady())
					{
						return;
					}
				}

				_step = TransitionStep.None;
				_overrideTransitionFadeInView = null;
				if (onViewLoaded != null)
				{
					onViewLoaded();
				}
				break;
			}
		}

		void OnLayoutViewLoaded(ViewLayout owner, FieldInfo field, View view)
		{
			// A missing view still counts down, so a prefab that failed to load cannot stall the
			// transition at Loading.
			if (view != null)
			{
				view.transform.SetParent(owner.transform, false);
				field.SetValue(owner, view);
				view.ViewInit();
				view.ViewShow();
			}

			_pendingLayoutViews--;
			if (_pendingLayoutViews <= 0 && _step == TransitionStep.Loading && _layout == owner)
			{
				_step = TransitionStep.WaitReady;
			}
		}

		/// <summary>
		/// Transitions pass true to keep poolable views; UnloadLayout passes false and closes them
		/// all. previousLayout keeps a reference to the destroyed layout.
		/// </summary>
		void DropLayout(bool keepPooled)
		{
			if (_layout == null)
			{
				return;
			}

			ViewLayout old = _layout;
			_layout = null;
			_previousLayout = old;

			foreach (FieldInfo field in LayoutViewFields(old.GetType()))
			{
				View view = field.GetValue(old) as View;
				if (view == null || view.isClosed)
				{
					continue;
				}

				// Only one view per type is kept: if the pool already holds that type, this view
				// is closed instead.
				if (keepPooled && view.poolView && !_pooledViews.ContainsKey(view.GetType()))
				{
					view.ViewHide();
					view.transform.SetParent(PoolRoot(), false);
					_pooledViews[view.GetType()] = view;
				}
				else
				{
					view.ViewClose();
				}
			}

			Game.Destroy(old.gameObject);

			if (OnViewLayoutUnloaded != null)
			{
				OnViewLayoutUnloaded();
			}
		}

		Transform PoolRoot()
		{
			if (_poolRoot == null)
			{
				GameObject go = new GameObject("PooledViews");
				go.transform.SetParent(transform, false);
				_poolRoot = go.transform;
			}
			return _poolRoot;
		}

		/// <summary>
		/// Static cache keyed by layout type, so the reflection scan runs once per type.
		/// </summary>
		static readonly Dictionary<Type, List<FieldInfo>> _layoutFields = new Dictionary<Type, List<FieldInfo>>();

		static List<FieldInfo> LayoutViewFields(Type layoutType)
		{
			List<FieldInfo> fields;
			if (!_layoutFields.TryGetValue(layoutType, out fields))
			{
				fields = new List<FieldInfo>();
				foreach (FieldInfo field in layoutType.GetFields(BindingFlags.Public | BindingFlags.Instance))
				{
					if (typeof(View).IsAssignableFrom(field.FieldType))
					{
						fields.Add(field);
					}
				}
				_layoutFields.Add(layoutType, fields);
			}
			return fields;
		}

		// ---------------------------------------------------------------- views

		public T ViewCreate<T>() where T : View
		{
			return ViewCreate(typeof(T)) as T;
		}

		/// <summary>
		/// Creates a view outside the layout (initialized, not shown yet).
		/// </summary>
		public View ViewCreate(Type viewType)
		{
			GameObject prefab = LoadPrefabNow(viewType.Name);
			View view = InstantiateView(prefab, viewType, transform);
			if (view == null)
			{
				return null;
			}
			// InstantiateView left the object active, so it is switched off again here.
			view.gameObject.SetActive(false); // ViewShow shows it

			// Prunes destroyed or closed views before adding the new one.
			_views.RemoveAll(v => v == null || v.isClosed);
			_views.Add(view);
			view.ViewInit();
			return view;
		}

		/// <summary>
		/// The last open view of type T made by ViewCreate, or null.
		/// </summary>
		public T GetView<T>() where T : View
		{
			// Walking backwards returns the most recently created match and removes dead entries
			// along the way.
			for (int i = _views.Count - 1; i >= 0; i--)
			{
				View view = _views[i];
				if (view == null || view.isClosed)
				{
					_views.RemoveAt(i);
					continue;
				}

				T found = view as T;
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public void ViewDispose(View view)
		{
			if (view != null)
			{
				_views.Remove(view);
				view.ViewClose();
			}
		}

		static View InstantiateView(GameObject prefab, Type viewType, Transform parent)
		{
			if (prefab == null)
			{
				UnityEngine.Debug.LogError("ViewManager: no prefab for " + viewType.Name);
				return null;
			}

			GameObject go = Instantiate(prefab);
			// Unity appends "(Clone)" to instantiated names; restoring the prefab name keeps them
			// equal.
			go.name = prefab.name;
			go.transform.SetParent(parent, false);
			if (!go.activeSelf)
			{
				go.SetActive(true);
			}

			// A prefab without the component gets one added, so a non-null prefab always yields a
			// view.
			View view = go.GetComponent(viewType) as View;
			if (view == null)
			{
				view = go.AddComponent(viewType) as View;
			}
			return view;
		}

		// ---------------------------------------------------------------- prefabs

		static LoadingHandle FindHandle(string name)
		{
			// Returns null until LoadingManager has finished initializing, so early requests fall
			// back to Resources.
			LoadingManager lm = LoadingManager.instance;
			if (lm == null || !lm.isInitialized())
			{
				return null;
			}
			return lm.GetHandle(name, typeof(GameObject));
		}

		GameObject LoadPrefabNow(string name)
		{
			GameObject prefab;
			if (_prefabs.TryGetValue(name, out prefab) && prefab != null)
			{
				return prefab;
			}

			LoadingHandle handle = FindHandle(name);
			// Only an asset that is already loaded is used here; otherwise the lookup falls back
			// to a blocking Resources.Load.
			if (handle != null && handle.isLoaded)
			{
				prefab = handle.asset as GameObject;
			}

			if (prefab == null)
			{
				prefab = Resources.Load<GameObject>(name);
			}

			if (prefab != null)
			{
				_prefabs[name] = prefab;
			}
			return prefab;
		}

		void LoadPrefab(string name, Action<GameObject> done)
		{
			GameObject prefab;
			// A cached prefab calls back at once. A name already loading only joins the waiting
			// list. Otherwise a new load starts.
			if (_prefabs.TryGetValue(name, out prefab) && prefab != null)
			{
				if (done != null)
				{
					done(prefab);
				}
				return;
			}

			List<Action<GameObject>> waiting;
			if (_loading.TryGetValue(name, out waiting))
			{
				if (done != null)
				{
					waiting.Add(done);
				}
				return;
			}

			waiting = new List<Action<GameObject>>();
			if (done != null)
			{
				waiting.Add(done);
			}

			// Names the bundle list does not know are loaded synchronously, and their callbacks
			// run before this method returns.
			if (FindHandle(name) == null)
			{
				FinishLoad(name, waiting, LoadPrefabNow(name));
				return;
			}

			// Registered before LoadAsync, so any request for the same name made from now on joins
			// this list.
			_loading.Add(name, waiting);

			LoadingReference lr = new LoadingReference();
			// Kept so that Shutdown can unload the loaded reference.
			_prefabRefs[name] = lr;
			lr.OnAsyncResult = delegate
			{
				// Clears the handler on the first result so the callbacks run only once.
				lr.OnAsyncResult = null;
				_loading.Remove(name);
				GameObject loaded = lr.isLoaded ? lr.GetAsset<GameObject>() : null;
				if (loaded == null)
				{
					// A failed or empty bundle load still tries Resources under the same name.
					loaded = Resources.Load<GameObject>(name);
				}
				FinishLoad(name, waiting, loaded);
			};
			lr.LoadAsync(name, typeof(GameObject));
		}

		void FinishLoad(string name, List<Action<GameObject>> waiting, GameObject prefab)
		{
			// A null prefab is not cached, so the next request tries again; the waiters still
			// receive null, and InstantiateView logs it.
			if (prefab != null)
			{
				_prefabs[name] = prefab;
			}

			foreach (Action<GameObject> action in waiting)
			{
				action(prefab);
			}
		}
	}
}
