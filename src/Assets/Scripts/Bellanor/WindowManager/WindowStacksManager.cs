using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// The three window stacks of the UI (fullscreen windows, popups above them, system popups above all) and which of them is on top.
	/// </summary>
	public class WindowStacksManager : MonoBehaviour
	{
		public enum UILayer
		{
			None,
			Fullscreen,
			Popup,
			System,
		}

		public WindowStackManager fullscreenStack;
		public WindowStackManager popupStack;
		public WindowStackManager systemStack;

		/// <summary>
		/// The highest layer that shows a window (None when no window is open).
		/// </summary>
		public UILayer currentLayer
		{
			get
			{
				if (HasWindow(systemStack))
				{
					return UILayer.System;
				}
				if (HasWindow(popupStack))
				{
					return UILayer.Popup;
				}
				if (HasWindow(fullscreenStack))
				{
					return UILayer.Fullscreen;
				}
				return UILayer.None;
			}
		}

		/// <summary>
		/// The camera of the layer on top, or null when no window is open.
		/// </summary>
		public Camera currentCamera
		{
			get
			{
				WindowStackManager stack = GetStack(currentLayer);
				return stack != null ? stack.baseCamera : null;
			}
		}

		public float currentCanvasMatch
		{
			set
			{
				foreach (WindowStackManager stack in Stacks())
				{
					if (stack != null && stack.baseCanvasScaler != null)
					{
						stack.baseCanvasScaler.matchWidthOrHeight = value;
					}
				}
			}
		}

		public bool disableBackground
		{
			set
			{
				foreach (WindowStackManager stack in Stacks())
				{
					if (stack != null && stack.background != null)
					{
						stack.background.gameObject.SetActive(!value);
					}
				}
			}
		}

		public bool disableClose
		{
			set
			{
				foreach (WindowStackManager stack in Stacks())
				{
					if (stack != null)
					{
						stack.disableClose = value;
					}
				}
			}
		}

		public UILayer GetCameraLayer(Camera cam)
		{
			if (cam == null)
			{
				return UILayer.None;
			}
			if (IsStackCamera(systemStack, cam))
			{
				return UILayer.System;
			}
			if (IsStackCamera(popupStack, cam))
			{
				return UILayer.Popup;
			}
			if (IsStackCamera(fullscreenStack, cam))
			{
				return UILayer.Fullscreen;
			}
			return UILayer.None;
		}

		WindowStackManager GetStack(UILayer layer)
		{
			switch (layer)
			{
			case UILayer.Fullscreen:
				return fullscreenStack;
			case UILayer.Popup:
				return popupStack;
			case UILayer.System:
				return systemStack;
			}
			return null;
		}

		WindowStackManager[] Stacks()
		{
			return new WindowStackManager[] { fullscreenStack, popupStack, systemStack };
		}

		static bool HasWindow(WindowStackManager stack)
		{
			return stack != null && stack.stack != null && stack.current != null;
		}

		static bool IsStackCamera(WindowStackManager stack, Camera cam)
		{
			if (stack == null)
			{
				return false;
			}
			return stack.baseCamera == cam || (stack.baseCanvas != null && stack.baseCanvas.worldCamera == cam);
		}
	}
}
