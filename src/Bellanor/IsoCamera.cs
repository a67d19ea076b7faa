/*
 * Drives the camera each frame. Update eases zoom and position toward the wanted values while a
 * move is pending, then handles dragging, and a drag cancels such a move. Targets are clamped when
 * they are set, not while the camera moves. currentIsoCam follows the camera enabled most
 * recently.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	// The orthographic camera of an iso world (shop, tavern, city map, PvP). The enabled one is currentIsoCam.
	// zoom is the camera's orthographic size. SetWantedZoomAndPosition moves it smoothly to a zoom and a
	// position (speed <= 0: zoomSpeed); SetZoom/SetPosition go there at once. In Free mode, and unless
	// ForceCameraLock, a mouse drag pans it. Position stays inside cameraRect (when set), zoom under maxZoom.
	[RequireComponent(typeof(Camera))]
	public class IsoCamera : MonoBehaviour
	{
		public enum CameraMode
		{
			Free,
			Locked,
		}

		public static IsoCamera currentIsoCam { get; private set; }

		public float zoomSpeed = 25f;
		public float maxZoom = float.MaxValue;

		public event Action<float> onWantedZoomChange;

		private Camera _camera;
		private float _wantedZoom;
		private Vector2 _wantedPosition;
		private float _speed;
		private bool _moving;
		private Rect _cameraRect;
		private bool _hasCameraRect;
		private Vector3 _dragStart;
		private bool _dragging;

		public CameraMode cameraMode { get; set; }
		public bool ForceCameraLock { get; set; }

		public Camera _isoCamera
		{
			get
			{
				// Looked up on demand so that callers reaching the camera before Awake still get
				// it.
				if (_camera == null)
					_camera = GetComponent<Camera>();
				return _camera;
			}
		}

		public float zoom
		{
			get { return _isoCamera.orthographicSize; }
		}

		public float wantedZoom
		{
			// While idle, the current size is reported because _wantedZoom may still hold the
			// target of a move that a drag cancelled.
			get { return _moving ? _wantedZoom : zoom; }
		}

		public Vector3 position
		{
			get { return transform.position; }
		}

		public Vector3 localPosition
		{
			get { return transform.localPosition; }
		}

		public Rect cameraRect
		{
			get { return _cameraRect; }
			set
			{
				_cameraRect = value;
				_hasCameraRect = true;
			}
		}

		void Awake()
		{
			_camera = GetComponent<Camera>();
		}

		void OnEnable()
		{
			currentIsoCam = this;
		}

		void OnDisable()
		{
			// Cleared only when this camera is still the current one, so disabling an older camera
			// leaves a newer one in place.
			if (currentIsoCam == this)
				currentIsoCam = null;
		}

		void OnDestroy()
		{
			if (currentIsoCam == this)
				currentIsoCam = null;
		}

		public void SetWantedZoomAndPosition(float zoom, float x, float y, float speed)
		{
			// Clamped once here: changing cameraRect or maxZoom later does not change a move
			// already under way.
			_wantedZoom = ClampZoom(zoom);
			_wantedPosition = ClampPosition(new Vector2(x, y));
			_speed = speed > 0f ? speed : zoomSpeed;
			_moving = true;
			if (onWantedZoomChange != null)
				onWantedZoomChange(_wantedZoom);
		}

		public void SetZoom(float zoom)
		{
			_isoCamera.orthographicSize = ClampZoom(zoom);
			_wantedZoom = _isoCamera.orthographicSize;
			if (onWantedZoomChange != null)
				onWantedZoomChange(_wantedZoom);
		}

		public void SetPosition(float x, float y)
		{
			Vector2 p = ClampPosition(new Vector2(x, y));
			transform.position = new Vector3(p.x, p.y, transform.position.z);
			// Only the target changes, not _moving: when called during a smooth move, the camera
			// jumps here while zoom keeps easing toward its target.
			_wantedPosition = p;
		}

		void Update()
		{
			if (_moving)
			{
				// Each frame closes a fixed share of the remaining gap. At speed 25 and 60 frames
				// per second, t is about 0.42, so about 58% of the gap remains after each frame.
				// When speed times frame time is 1 or more, the camera jumps straight to the
				// target.
				float t = Mathf.Clamp01(_speed * Time.deltaTime);
				float newZoom = Mathf.Lerp(zoom, _wantedZoom, t);
				Vector2 current = transform.position;
				Vector2 next = Vector2.Lerp(current, _wantedPosition, t);
				// Without this snap the lerp would only approach the target, and _moving would
				// never become false.
				if (Mathf.Abs(newZoom - _wantedZoom) < 0.001f && (next - _wantedPosition).magnitude < 0.001f)
				{
					newZoom = _wantedZoom;
					next = _wantedPosition;
					_moving = false;
				}
				_isoCamera.orthographicSize = newZoom;
				transform.position = new Vector3(next.x, next.y, transform.position.z);
			}

			UpdateDrag();
		}

		private void UpdateDrag()
		{
			if (cameraMode != CameraMode.Free || ForceCameraLock)
			{
				_dragging = false;
				return;
			}
			if (Input.GetMouseButtonDown(0))
			{
				_dragStart = _isoCamera.ScreenToWorldPoint(Input.mousePosition);
				_dragging = true;
				_moving = false;
			}
			else if (_dragging && Input.GetMouseButton(0))
			{
				Vector3 now = _isoCamera.ScreenToWorldPoint(Input.mousePosition);
				// _dragStart stays a fixed world point, and the cursor maps to a new world point
				// once the camera has moved, so the point grabbed stays under the cursor.
				Vector3 delta = _dragStart - now;
				SetPosition(transform.position.x + delta.x, transform.position.y + delta.y);
			}
			else
			{
				_dragging = false;
			}
		}

		private float ClampZoom(float zoom)
		{
			return Mathf.Min(zoom, maxZoom);
		}

		private Vector2 ClampPosition(Vector2 p)
		{
			if (!_hasCameraRect)
				return p;
			return new Vector2(Mathf.Clamp(p.x, _cameraRect.xMin, _cameraRect.xMax), Mathf.Clamp(p.y, _cameraRect.yMin, _cameraRect.yMax));
		}
	}
}
