/*
 * Extension methods that find a child GameObject by exact name. One searches the whole hierarchy
 * and the other checks direct children only. Both return null when nothing matches.
 */
using UnityEngine;

namespace Bellanor
{
	public static class UnityEngineUtil
	{
		public static GameObject GetChildGameObject(this GameObject target, string name)
		{
			Transform transform = target.transform;
			
			for (int i = 0; i < transform.childCount; i++)
			{
				Transform child = transform.GetChild(i);
				
				if (child.name == name)
					return child.gameObject;
				
				// The search is depth-first, so a match nested under an earlier child wins over a
				// later direct child.
				GameObject obj = GetChildGameObject(child.gameObject, name);
				
				if (obj != null)
					return obj;
			}
			
			return null; // child not found with name
		}

		public static GameObject GetImmediateChildGameObject(this GameObject target, string name)
		{
			Transform transform = target.transform;
			
			for (int i = 0; i < transform.childCount; i++)
			{
				Transform child = transform.GetChild(i);
				
				if (child.name == name)
					return child.gameObject;
			}
			
			return null; // child not found with name
		}
	}
}
