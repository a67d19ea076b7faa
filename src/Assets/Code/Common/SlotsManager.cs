/*
 * Base component that parents slot transforms under a content rect and, when content has a
 * LayoutElement, sets its preferred width each UI-priority scheduler tick. Subclasses hook in
 * through InitSpecific and DestroySpecific, which run before scheduler registration and
 * unregistration.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public abstract class SlotsManager : MonoBehaviour
	{
		public RectTransform content;

		#region Unity Methods
		private LayoutElement _layout;

		protected virtual void InitSpecific()
		{
		}

		protected virtual void DestroySpecific()
		{
		}
		
		protected virtual void Start()
		{
			InitSpecific();

			_layout = content.GetComponent<LayoutElement>();
			if (_layout != null)
			{
				Game.instance.gameScheduler.RegisterUpdate(UpdateUI, Scheduler.Priority.Ui);
			}
		}

		protected virtual void OnDestroy()
		{
			DestroySpecific();

			if (_layout != null)
			{
				Game.instance.gameScheduler.UnregisterUpdate(UpdateUI);
			}
		}

		private void UpdateUI()
		{
            // Each slot is treated as square: a content height of 100 with 4 children gives a
            // preferred width of 400.
            _layout.preferredWidth = (content.transform as RectTransform).rect.height * content.childCount;
		}
		#endregion

		#region Methods
		protected void AddSlot(Transform slot)
		{
			slot.parent = content;
		}
		
		protected void RemoveSlot(Transform slot)
		{
			slot.parent = null;
		}

		protected void RemoveAllSlot()
		{
			// Children are copied first because reparenting during the index loop would shift
			// later indices and skip slots.
			List<Transform> children = new List<Transform>();
			for (int i = 0; i < content.childCount; i++)
			{
				children.Add(content.GetChild(i));
			}

			foreach (Transform child in children)
			{
				child.parent = null;
			}
		}
		
		protected void DestroySlot(Transform slot)
		{
			Destroy(slot.gameObject);
		}
		
		protected void DestroyAllSlot()
		{
			List<Transform> children = new List<Transform>();
			for (int i = 0; i < content.childCount; i++)
			{
				children.Add(content.GetChild(i));
			}
			
			foreach (Transform child in children)
			{
				Destroy(child.gameObject);
			}
		}
		#endregion
	}
}
