/*
 * Moves a visual along the child transforms of path, from the first to the last, at a fixed speed.
 * Start places it on the first waypoint and clones the named asset as its child. Once every
 * waypoint is passed, or when there is no path, GoOut notifies the listener and destroys the
 * object.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	// A hero walking across the city map: shows the asset named assetName and walks along the waypoints
	// (children) of `path`, then fires onAiGoOut and destroys itself.
	public class CityAI : MonoBehaviour
	{
		public delegate void OnAiGoOut(CityAI ai);

		/// <summary>
		/// Measured in world units per second, so at 60 fps this is about 0.33 units per frame.
		/// </summary>
		private const float Speed = 20f;

		public OnAiGoOut onAiGoOut = null;

		public string assetName { get; set; }
		public Transform path { get; set; }
		public bool reverse { get; set; }

		private GameObject _visual;
		private int _nextWaypoint;

		void Start()
		{
			if (!string.IsNullOrEmpty(assetName))
			{
				_visual = Game.instance.assets.CloneGameObject(assetName);
				if (_visual != null)
					_visual.transform.SetParent(transform, false);
			}
			_nextWaypoint = 0;
			if (path != null && path.childCount > 0)
				transform.position = path.GetChild(0).position;
		}

		void Update()
		{
			if (path == null || _nextWaypoint >= path.childCount)
			{
				GoOut();
				return;
			}
			Vector3 target = path.GetChild(_nextWaypoint).position;
			transform.position = Vector3.MoveTowards(transform.position, target, Speed * Time.deltaTime);
			// MoveTowards lands exactly on target once the remaining distance is within one step,
			// so this equality is reached.
			if (transform.position == target)
				++_nextWaypoint;
			if (_visual != null)
			{
				Vector3 scale = _visual.transform.localScale;
				float dx = target.x - transform.position.x;
				// The visual's x scale is flipped so it faces the direction of travel. When dx is
				// 0 the previous facing is kept.
				if (dx != 0f)
					_visual.transform.localScale = new Vector3(dx < 0f ? -Mathf.Abs(scale.x) : Mathf.Abs(scale.x), scale.y, scale.z);
			}
		}

		private void GoOut()
		{
			var handler = onAiGoOut;
			// The handler is cleared before the call, so the callback fires at most once.
			onAiGoOut = null;
			if (handler != null)
				handler(this);
			Destroy(gameObject);
		}
	}
}
