/*
 * Steps every registered tweener once per frame from a single GameObject made on the first Add.
 * Update walks a copy of the static list because Step can add or remove tweeners; a tweener that
 * returns false or throws is dropped and the exception logged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Hidden object that steps the running tweeners once a frame.
	/// </summary>
	public class TweenerRunner : MonoBehaviour
	{
		static TweenerRunner _instance;
		static readonly List<Tweener> _tweeners = new List<Tweener>();

		internal static void Add(Tweener tweener)
		{
			if (_instance == null)
			{
				GameObject go = new GameObject("TweenerRunner");
				_instance = go.AddComponent<TweenerRunner>();
				// Entries left over from a runner that no longer exists are discarded.
				_tweeners.Clear();
			}

			if (!_tweeners.Contains(tweener))
			{
				_tweeners.Add(tweener);
			}
		}

		internal static void Remove(Tweener tweener)
		{
			_tweeners.Remove(tweener);
		}

		void Update()
		{
			Tweener[] running = _tweeners.ToArray();
			foreach (Tweener tweener in running)
			{
				try
				{
					if (!tweener.Step(Time.deltaTime))
					{
						_tweeners.Remove(tweener);
					}
				}
				catch (System.Exception e)
				{
					// a tweener whose target went away stops
					_tweeners.Remove(tweener);
					UnityEngine.Debug.LogError(e.ToString());
				}
			}
		}
	}
}
