using System;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// A screen of the game. Views are made by ViewManager (from a prefab named after the view type): either as part of a
	/// layout (ViewManager.SetLayout) or alone (ViewManager.ViewCreate, then ViewShow / ViewClose).
	/// </summary>
	public class View : MonoBehaviour
	{
		[NonSerialized]
		bool _initialized;
		[NonSerialized]
		bool _visible;
		[NonSerialized]
		bool _closed;

		/// <summary>
		/// Fired once the view is closed and disposed.
		/// </summary>
		public event EventHandler onDispose;

		/// <summary>
		/// A pooled layout view is kept (hidden) when its layout goes away and reused by the next layout that has it.
		/// </summary>
		public virtual bool poolView
		{
			get { return false; }
		}

		public bool visible
		{
			get { return _visible; }
		}

		public bool isClosed
		{
			get { return _closed; }
		}

		/// <summary>
		/// Whether the view has finished its own loading (a layout transition waits for it).
		/// </summary>
		public virtual bool IsReady()
		{
			return true;
		}

		public void ViewInit()
		{
			if (!_initialized)
			{
				_initialized = true;
				OnViewInit();
			}
		}

		public void ViewShow()
		{
			if (_closed || _visible)
			{
				return;
			}

			ViewInit();

			if (!gameObject.activeSelf)
			{
				gameObject.SetActive(true);
			}

			_visible = true;
			OnViewShow();
		}

		public void ViewHide()
		{
			if (!_visible)
			{
				return;
			}

			_visible = false;
			OnViewHide();

			if (this != null && gameObject.activeSelf)
			{
				gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Hides, shuts down and destroys the view.
		/// </summary>
		public void ViewClose()
		{
			if (_closed)
			{
				return;
			}

			ViewHide();
			_closed = true;

			if (_initialized)
			{
				_initialized = false;
				OnViewShutdown();
			}

			if (this != null)
			{
				Game.Destroy(gameObject);
			}

			EventHandler handler = onDispose;
			onDispose = null;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Shuts the view down (the same as ViewClose).
		/// </summary>
		public void ViewShutdown()
		{
			ViewClose();
		}

		protected virtual void OnViewInit()
		{
		}

		protected virtual void OnViewShow()
		{
		}

		protected virtual void OnViewHide()
		{
		}

		protected virtual void OnViewShutdown()
		{
		}

		// A view closed from elsewhere than its fullscreen window takes that window away too.
		protected static void RemoveFullScreenWindow(Control control)
		{
			if (control != null && WindowManager.instance != null
				&& WindowManager.instance.stacksManager.fullscreenStack.current == control)
			{
				WindowManager.instance.RemoveCurrentFullScreenWindow();
			}
		}
	}
}
