/*
 * Removes a finished particle effect. Each frame it checks whether the system is dead, or stopped
 * when DisableSystemIfNotPlaying is set, and then it either deactivates the object or destroys it
 * through the game. Being disabled or leaving view also destroys it, unless DisableSystemOnFinish
 * is set.
 */
using UnityEngine;
using Bellanor;

public class ParticlesSystemAutoDestroy : MonoBehaviour
{
	public bool DisableSystemOnFinish;
	public bool DisableSystemIfNotPlaying;

	ParticleSystem ps;
	bool _hasBeenDestroyed = false;

	public void Start()
	{
		ps = GetComponent<ParticleSystem>();
	}

	public void Update()
	{
		if (ps)
		{
			if (!ps.IsAlive() || (!ps.isPlaying && DisableSystemIfNotPlaying))
			{
				if (DisableSystemOnFinish)
				{
					gameObject.SetActive(false);
				}
				else
				{
					SelfDestroy();
				}
			}
		}
	}
	
	void OnDisable()
	{
		if (!DisableSystemOnFinish && Game.instance != null)
		{
			SelfDestroy();
		}
	}

	void OnBecameInvisible()
	{
		if (!DisableSystemOnFinish && Game.instance != null)
		{
			SelfDestroy();
		}
	}
	
	void SelfDestroy()
	{
		// The flag keeps DestroyObject to a single call, made only while the object is active in
		// the hierarchy.
		if (!_hasBeenDestroyed && gameObject.activeInHierarchy)
		{
			_hasBeenDestroyed = true;
			Game.instance.DestroyObject(gameObject);
		}
	}
}
