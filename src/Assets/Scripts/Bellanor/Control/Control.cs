using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Bellanor
{
	/// <summary>
	/// Base of every UI control. A control is cloned from a prefab with Control.Clone, placed with SetParent/AddChild,
	/// and removed with Control.Destroy. Initialize runs once the clone exists (all its Awakes done), Shutdown when it goes away.
	/// </summary>
	public class Control : UIBehaviour
	{
		/// <summary>
		/// When enabled, controls cloned with willDestroyLoader are kept in a pool on Destroy and reused by the next Clone of the same prefab.
		/// </summary>
		public static bool ControlPoolEnabled = false;

		static readonly Dictionary<int, Stack<Control>> _pool = new Dictionary<int, Stack<Control>>();
		static Transform _poolRoot;

		[System.NonSerialized]
		bool _initialized;
		[System.NonSerialized]
		int _poolKey;

		public RectTransform rectTransform
		{
			get { return transform as RectTransform; }
		}

		/// <summary>
		/// Instantiates the control prefab (unparented; callers place it with SetParent or a window stack) and initializes it.
		/// </summary>
		public static T Clone<T>(T prefab, bool willDestroyLoader = false) where T : Control
		{
			if (prefab == null)
			{
				return null;
			}

			int key = prefab.GetInstanceID();
			if (willDestroyLoader && ControlPoolEnabled)
			{
				Stack<Control> stack;
				if (_pool.TryGetValue(key, out stack))
				{
					while (stack.Count > 0)
					{
						T pooled = stack.Pop() as T;
						if (pooled != null)
						{
							pooled.transform.SetParent(null, false);
							pooled.gameObject.SetActive(true);
							Control[] parts = pooled.GetComponentsInChildren<Control>(true);
							for (int i = parts.Length - 1; i >= 0; i--)
							{
								parts[i].InitializeOnce();
							}
							return pooled;
						}
					}
				}
			}

			T clone = Instantiate(prefab);
			clone.name = prefab.name;
			clone._poolKey = willDestroyLoader ? key : 0;
			if (!clone.gameObject.activeSelf)
			{
				clone.gameObject.SetActive(true);
			}

			// children built into the prefab first, then the control itself
			Control[] controls = clone.GetComponentsInChildren<Control>(true);
			for (int i = controls.Length - 1; i >= 0; i--)
			{
				controls[i].InitializeOnce();
			}
			clone.InitializeOnce();
			return clone;
		}

		/// <summary>
		/// Shuts the control down and destroys its GameObject (or keeps it in the pool).
		/// </summary>
		public static void Destroy(Control control)
		{
			if (control == null)
			{
				return;
			}

			// the controls built into it first (they may still read their owner), then the control itself
			Control[] controls = control.GetComponentsInChildren<Control>(true);
			for (int i = controls.Length - 1; i >= 0; i--)
			{
				controls[i].ShutdownOnce();
			}

			if (ControlPoolEnabled && control._poolKey != 0)
			{
				if (_poolRoot == null)
				{
					GameObject root = new GameObject("ControlPool");
					root.SetActive(false);
					_poolRoot = root.transform;
				}

				Stack<Control> stack;
				if (!_pool.TryGetValue(control._poolKey, out stack))
				{
					stack = new Stack<Control>();
					_pool.Add(control._poolKey, stack);
				}
				control.transform.SetParent(_poolRoot, false);
				stack.Push(control);
				return;
			}

			Game.Destroy(control.gameObject);
		}

		/// <summary>
		/// Places a child RectTransform under a parent, keeping its local layout.
		/// </summary>
		public static void SetParent(RectTransform child, Transform parent)
		{
			if (child != null)
			{
				child.SetParent(parent, false);
			}
		}

		public void SetParent(Transform parent)
		{
			transform.SetParent(parent, false);
		}

		public void SetParent(Control parent)
		{
			transform.SetParent(parent != null ? parent.transform : null, false);
		}

		/// <summary>
		/// Places the control at a position (of its pivot) in its parent and gives it a size.
		/// </summary>
		public void SetRect(Vector2 position, Vector2 size)
		{
			RectTransform rt = rectTransform;
			if (rt != null)
			{
				rt.anchoredPosition = position;
				rt.sizeDelta = size;
			}
		}

		public void AddChild(Control child)
		{
			if (child != null)
			{
				child.SetParent(this);
			}
		}

		void InitializeOnce()
		{
			if (!_initialized)
			{
				_initialized = true;
				Initialize();
			}
		}

		void ShutdownOnce()
		{
			if (_initialized)
			{
				_initialized = false;
				Shutdown();
			}
		}

		protected override void Start()
		{
			base.Start();
			// a control that was not cloned (part of a scene or of a parent prefab) starts here
			InitializeOnce();
		}

		protected override void OnDestroy()
		{
			ShutdownOnce();
			base.OnDestroy();
		}

		/// <summary>
		/// Called once the control exists (after Clone, or before its first frame).
		/// </summary>
		protected virtual void Initialize()
		{
		}

		/// <summary>
		/// Called when the control is destroyed or returns to the pool.
		/// </summary>
		protected virtual void Shutdown()
		{
		}

		/// <summary>
		/// Hooks the control to its data and listeners once its owner has set it up.
		/// </summary>
		public virtual void Attach()
		{
		}

		public virtual void Detach()
		{
		}

		/// <summary>
		/// Whether the back button may close this control's window.
		/// </summary>
		public virtual bool CanGoBack()
		{
			return true;
		}
	}
}
