/*
 * For each entry in items, Init makes amount clones of its control through Control.Clone, then
 * passes every clone straight to Control.Destroy through the cached pd delegate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class UIPrePool : MonoBehaviour
	{
		static System.Action<Control> pd = x => Control.Destroy(x);

		[System.Serializable]
		public struct Item
		{
			public Control control;
			public int amount;
		}

		public Item[] items;

		public void Init()
		{
			for (int i = 0; i < items.Length; i++)
			{
				var list = new List<Control>();
				for (int j = 0; j < items[i].amount; j++)
					list.Add(Control.Clone(items[i].control, true));

				list.ForEach(pd);
			}
		}
	}
}
