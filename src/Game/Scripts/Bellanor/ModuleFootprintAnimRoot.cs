/*
 * Plays a footprint animation on every child and, once all of them have finished, destroys the
 * children and deactivates itself.
 */
using UnityEngine;
using System.Collections.Generic;

public class ModuleFootprintAnimRoot : MonoBehaviour 
{
	List<Animation> _activeAnims;

	void OnEnable()
	{
		_activeAnims = new List<Animation>();
		foreach (Transform child in transform)
		{
			var anim = child.gameObject.GetComponent<Animation>();
			_activeAnims.Add(anim);
			// Each child must have an Animation. The clip starts now and stops any others, and two
			// queued copies follow, for three plays in all.
			anim.PlayQueued("ModuleFootPrintAnim",QueueMode.PlayNow, PlayMode.StopAll);
			for (int i = 0; i < 2; i++)
			{
				anim.PlayQueued("ModuleFootPrintAnim");
			}
		}
	}

	private static bool AnimFinished(Animation anim)
	{
		return !anim.isPlaying;
	}

	void Update () 
	{
		_activeAnims.RemoveAll(AnimFinished);
		// With no children the list is empty, so the first Update cleans up at once.
		if (_activeAnims.Count == 0)
		{
			Bellanor.Utils.DestroyChildren(transform, true);
			gameObject.SetActive(false);
		}
	}
}
