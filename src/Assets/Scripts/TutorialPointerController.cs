/*
 * Drives the tutorial pointer and highlight. Each frame, Update finds the active goal object in
 * the scene, highlights it and places a shared pointer beside it. It hooks the goal's button,
 * long-press or mouse-up event to OnAction, which finishes the tutorial and clears all focus. The
 * setters for the focus properties move highlight flags and event listeners from the old target to
 * the new one, so assigning null is how every subscription gets released. The pointer, its hold
 * text and its animation belong to the input blocker and are only repositioned and toggled here.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class TutorialPointerController : Control
	{

		/// <summary>
		/// The pointer objects are shared with the input blocker, so this class only moves, scales
		/// and toggles them and never creates or destroys them.
		/// </summary>
		private GameObject _pointer;
		private TextMeshProUGUI _holdText;
		private Animation _pointerAnimation;

		/// <summary>
		/// These are the base magnitudes for pointer and hold-text scale; UpdatePointer negates the
		/// x component when the pointer is mirrored on the right side of the screen.
		/// </summary>
		private readonly float _pointerScale = 50f;
		private readonly float _holdTextScale = 0.02f;

		private Camera _camera;

		private Tutorial _tutorial;
		public Tutorial tutorial
		{
			get
			{
				return _tutorial;
			}
			set
			{
				// Setting the tutorial to null first clears every focus property, which detaches
				// their listeners and highlight, and then hides the pointer.
				if (_tutorial != value)
				{
					_tutorial = value;
					if (_tutorial == null)
					{
						currentHighlight = null;
						currentFocusedButton = null;
						currentFocusedLongPress = null;
						currentFocusedInputBehavior = null;
						_currentFocusedObject = null;
						_pointer.SetActive(false);
					}
				}
			}
		}

		private GameObject _currentFocusedObject;

		private UIHighlight _currentHighlight;
		private UIHighlight currentHighlight
		{
			get
			{
				return _currentHighlight;
			}
			set
			{
				// Turns off the previous target's highlight before turning on the new one, so at
				// most one UIHighlight set through this property is lit.
				if (_currentHighlight != value)
				{
					if (_currentHighlight != null) _currentHighlight.enableHighlight = false;
					_currentHighlight = value;
					if (_currentHighlight != null) _currentHighlight.enableHighlight = true;
				}
			}
		}

		private ButtonController _currentFocusedButton;
		private ButtonController currentFocusedButton
		{
			get
			{
				return _currentFocusedButton;
			}
			set
			{
				// Moves the OnAction click listener to the new button, so only the focused button
				// can finish the tutorial.
				if (_currentFocusedButton != value)
				{
					if (_currentFocusedButton != null) _currentFocusedButton.onClick.RemoveListener(OnAction);
					_currentFocusedButton = value;
					if (_currentFocusedButton != null) _currentFocusedButton.onClick.AddListener(OnAction);
				}
			}
		}

		private LongPress _currentFocusedLongPress;
		private LongPress currentFocusedLongPress
		{
			get
			{
				return _currentFocusedLongPress;
			}
			set
			{
				if (_currentFocusedLongPress != value)
				{
					if (_currentFocusedLongPress != null) _currentFocusedLongPress.onLongPressStart -= OnAction;
					_currentFocusedLongPress = value;
					// Focusing a long-press target also switches the pointer to the hold animation
					// and shows the hold text; SetNormalAnim switches it back.
					if (_currentFocusedLongPress != null)
					{
						_currentFocusedLongPress.onLongPressStart += OnAction;
						SetLongPressAnim();
					}
				}
			}
		}

		private InputBehaviour _currentFocusedInputBehavior;
		private InputBehaviour currentFocusedInputBehavior
		{
			get
			{
				return _currentFocusedInputBehavior;
			}
			set
			{
				if (currentFocusedInputBehavior != value)
				{
					if (currentFocusedInputBehavior != null) _currentFocusedInputBehavior.OnMouseUp -= OnAction;
					_currentFocusedInputBehavior = value;
					if (currentFocusedInputBehavior != null) _currentFocusedInputBehavior.OnMouseUp += OnAction;
				}
			}
		}

		/// <summary>
		/// The pointer stays hidden while the chat view is open, even when a goal is highlighted.
		/// </summary>
		private bool shouldShowPointer
		{
			get
			{
				return !ViewChat.isVisible;
			}
		}

		protected override void Awake()
		{
			base.Awake();

			_pointer = WindowManager.instance.inputBlocker.pointer;
			_holdText = WindowManager.instance.inputBlocker.pointerHoldText;
			_pointerAnimation = WindowManager.instance.inputBlocker.pointerAnimation;

			// The popup canvas camera converts the pointer's screen position back to world space
			// in UpdatePointer.
			_camera = WindowManager.instance.stacksManager.popupStack.baseCanvas.worldCamera;
		}

		protected override void Start()
		{
			SetNormalAnim();
		}

		private void Update()
		{
			bool enabled = false;
			if (tutorial != null)
			{
				if (!tutorial.IsFinished)
				{
					// Goals are scanned from last to first, so the latest goal whose object exists
					// and is active wins; the loop stops at the first one it accepts.
					for (int i = tutorial.goals.Count - 1; i >= 0; i--)
					{
						string goalName = tutorial.goals[i].eventName;
						GameObject obj = GameObject.Find(goalName);
						if (obj != null && obj.activeInHierarchy)
						{
							Button b = obj.GetComponent<Button>();
							LongPress l = obj.GetComponent<LongPress>();
							WindowStacksManager.UILayer layer = WindowManager.instance.GetUILayer(obj.transform);
							bool correctLayer = layer == WindowManager.instance.currentLayer || tutorial.ignoreCurrentLayerHighlight;
							// A button that is not interactable, or not on the current UI layer
							// (unless the tutorial ignores layers), is skipped, except when the
							// goal is a long-press goal and the object has a LongPress.
							if (b != null && (!b.interactable || !correctLayer) && (tutorial.goals[i].eTutorialEventType != eTutorialEventType.Longpress || l == null)) continue;

							HighLight(obj);
							currentHighlight = obj.GetComponent<UIHighlight>();

							// The animation is reset and listeners are rewired only when the
							// focused object changes, not on every frame.
							if (_currentFocusedObject != obj)
							{
								SetNormalAnim();

								// Only the final goal gets listeners, so acting on an earlier
								// goal's object never finishes the tutorial.
								if (i == tutorial.goals.Count - 1)
								{
									UpdateListeners(obj);
								}

								currentHighlight = obj.GetComponent<UIHighlight>();
							}
							_currentFocusedObject = obj;
							enabled = true;
							break;
						}
					}

				}
				else
				{
					_pointer.SetActive(false);
				}
			}
			// No usable goal was found, or there is no tutorial, so the pointer is hidden and the
			// highlight cleared.
			if (!enabled)
			{
				_pointer.SetActive(false);
				currentHighlight = null;
			}

			if (tutorial != null)
			{
				// This runs last so it overrides any earlier show: the pointer stays hidden while
				// the tutorial plays or the input blocker is visible.
				if (tutorial.IsPlaying() || WindowManager.instance.inputBlocker.IsVisible())
				{
					_pointer.SetActive(false);
				}
			}
		}

		private void SetNormalAnim()
		{
			_pointerAnimation.Play("TutorialPointer", PlayMode.StopAll);
			_holdText.gameObject.SetActive(false);
		}

		private void SetLongPressAnim()
		{
			_pointerAnimation.Play("TutorialPointerHold", PlayMode.StopAll);
			_holdText.gameObject.SetActive(true);
			_holdText.text = Game.instance.text.GetText("tutorial_hold");
		}

		private void HighLight(GameObject gObj)
		{
			// This sets the default visibility; the branches below can hide the pointer again, but
			// they never show it.
			_pointer.SetActive(shouldShowPointer);

			RectTransform canvasRectTransform = gObj.GetComponent<RectTransform>();

			if (canvasRectTransform != null)
			{
				Camera cam = WindowManager.FindCamera(canvasRectTransform);

				if (cam != null)
				{
					Vector3[] corners = new Vector3[4];
					canvasRectTransform.GetWorldCorners(corners);

					// Bottom left -> corners[0], Top Right -> corners[2];
					UpdatePointer(corners[0], corners[2], cam);

					// Reset the Pointer (if necessary)
					WindowStacksManager.UILayer currentLayer = WindowManager.instance.currentLayer;
					WindowStacksManager.UILayer localLayer = WindowManager.instance.GetUILayer(cam);
					// A UI element rendered by a camera on another layer hides the pointer unless
					// the tutorial ignores the current layer.
					if (currentLayer != localLayer)
					{
						if (!tutorial.ignoreCurrentLayerHighlight)
						{
							_pointer.SetActive(false);
						}
					}
				}
				else
				{
					_pointer.SetActive(false);
				}
			}
			else if (gObj.GetComponent<Collider2D>() != null && IsoCamera.currentIsoCam != null)
			{
				UpdatePointer(gObj.GetComponent<Collider2D>().bounds.min, gObj.GetComponent<Collider2D>().bounds.max, IsoCamera.currentIsoCam.GetComponent<Camera>());

				// Scene objects with a Collider2D are pointed at only when no UI layer is open.
				if (WindowManager.instance.currentLayer != WindowStacksManager.UILayer.None)
				{
					_pointer.SetActive(false);
				}
			}
			else
			{
				_pointer.SetActive(false);
			}
		}

		private void UpdatePointer(Vector3 worldBottomLeft, Vector3 worldTopRight, Camera cam)
		{
			Vector3 screenBottomLeft = cam.WorldToScreenPoint(worldBottomLeft);
			Vector3 screenTopRight = cam.WorldToScreenPoint(worldTopRight);
			Vector3 viewportTopRight = cam.ScreenToViewportPoint(screenTopRight);

			float cornerDistance = screenTopRight.y - screenBottomLeft.y;

			Vector3 fromCorner = Vector3.zero;
			Vector3 rotation = Vector3.zero;

			Vector3 scale = new Vector3(_pointerScale, _pointerScale, 1);
			Vector3 holdScale = new Vector3(_holdTextScale, _holdTextScale, 1);

			// The quadrant is chosen from the element's top-right corner in viewport space with a
			// 0.8 threshold; for example, a top-right corner at (0.5, 0.3) keeps the pointer
			// unrotated at the top-right corner.
			if (viewportTopRight.x < 0.8)
			{
				// Bottom Left
				if (viewportTopRight.y < 0.8)
				{
					fromCorner = screenTopRight;
				}
				// Top Left
				else
				{
					// For an element whose top-right corner is at screen (300,260) and whose
					// bottom-left corner is at (100,200), cornerDistance is 60 and the pointer
					// sits at (300,200), the bottom-right corner, rotated -90.
					fromCorner = screenTopRight + new Vector3(0, -cornerDistance, 0);
					rotation = new Vector3(0, 0, -90);
				}
			}
			else
			{
				// Near the right edge, the pointer is mirrored horizontally and the hold text's x
				// scale is negated with it.
				scale = new Vector3(-_pointerScale, _pointerScale, 1);
				holdScale = new Vector3(-_holdTextScale, _holdTextScale, 1);

				// Top Right
				if (viewportTopRight.y > 0.8)
				{
					fromCorner = screenBottomLeft;
					rotation = new Vector3(0, 0, 90);
				}
				// Bottom Right
				else
				{
					// Adding the height to the bottom-left corner gives the top-left corner.
					fromCorner = screenBottomLeft + new Vector3(0, cornerDistance, 0);
				}
			}

			fromCorner = _camera.ScreenToWorldPoint(fromCorner);
			// A z of -1 is fixed regardless of the target's depth.
			_pointer.transform.position = new Vector3(fromCorner.x, fromCorner.y, -1);
			_pointer.transform.localScale = scale;
			_pointer.transform.localEulerAngles = rotation;
			_holdText.transform.localScale = holdScale;

		}

		private void UpdateListeners(GameObject obj)
		{
			ButtonController a = obj.GetComponent<ButtonController>();
			LongPress l = obj.GetComponentInChildren<LongPress>();
			// The listener type follows the last goal's event type; a long press is looked up in
			// children, while a button or an InputBehaviour is looked up on the object itself.
			if (tutorial.goals[tutorial.goals.Count - 1].eTutorialEventType == eTutorialEventType.Longpress)
			{
				currentFocusedButton = null;
				currentFocusedLongPress = l;
				currentFocusedInputBehavior = null;
			}
			else
			{
				currentFocusedButton = a;
				currentFocusedLongPress = null;
				// An InputBehaviour is used only when the object has no ButtonController, so one
				// object never gets two OnAction hooks.
				currentFocusedInputBehavior = a == null ? obj.GetComponent<InputBehaviour>() : null;
			}
		}

		private void OnAction()
		{
			// Listeners are detached before Finish, and the tutorial is cleared afterwards, which
			// also hides the pointer through the tutorial setter.
			currentFocusedButton = null;
			currentFocusedLongPress = null;
			currentFocusedInputBehavior = null;
			tutorial.Finish();
			tutorial = null;
			currentHighlight = null;
		}
	}
}
