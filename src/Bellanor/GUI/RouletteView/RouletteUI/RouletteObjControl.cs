/*
 * Builds one reward slot for each entry of itemContent and binds slot i to the user's roulette
 * item i. Start clones itemPrefab under each entry's RectTransform and records the clones in
 * items. RefreshItems later rewrites only their rewards by the same index. It therefore has to run
 * after Start, and both methods need at least as many roulette items as itemContent entries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class RouletteObjControl : Control 
	{
		public GameObject rouletteTopPart;
		public RouletteItemControl itemPrefab;
		public RectTransform[] itemContent;
		public List<RouletteItemControl> items {get; set;}

		protected override void Start ()
		{
			base.Start();

			items = new List<RouletteItemControl>();
			var rouletteItems = Game.instance.user.Roulette.Items;

			for(int i = 0; i < itemContent.Length; i++)
			{
				var control = Clone(itemPrefab);
				var rt = itemContent[i].GetComponentInChildren<RectTransform>();
				// Passing false keeps the prefab's local position, scale and anchors relative to
				// the new parent instead of preserving its world placement.
				control.transform.SetParent(rt, false);
				control.reward = rouletteItems[i];
				items.Add(control);
			}
		}

		public void RefreshItems()
		{
			var rouletteItems = Game.instance.user.Roulette.Items;

			for(int i = 0; i < itemContent.Length; i++)
			{
				items[i].reward = rouletteItems[i];
			}
		}
	}
}
