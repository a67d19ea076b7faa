/*
 * Shows a bulk order's progress as a 0 to 3 slider that counts how many of its three items are
 * filled. Each step label turns white and each reward is marked met once that count reaches its
 * step. It also hands each of the three objective controls the bulk plus a 1-based index.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class BulkTavernControl : ObjectControl
	{
		private Bulk bulk { get { return data as Bulk; } }

		public Slider progressBar;
		public TextMeshProControl[] progressTexts;
		public BulkItemControl[] rewards;
		public TMPro.TextMeshProUGUI objectivesTitle;
		public BulkTavernObjectiveControl[] objectives;

		SliderTweener sliderTween;

		protected override void OnUpdateUI()
		{
			if (data == null) {
				return;
			}

			float val = 0f;
			// The first refresh sets the slider directly and builds the tweener from that value.
			// Later refreshes only recount and animate over 0.5, so the bar moves from where it
			// already is.
			if (sliderTween == null) {
				progressBar.minValue = 0f;
				progressBar.maxValue = 3f;
				progressBar.value = 0f;
				if (bulk.item1) {
					progressBar.value = progressBar.value + 1f;
				}
				if (bulk.item2) {
					progressBar.value = progressBar.value + 1f;
				}
				if (bulk.item3) {
					progressBar.value = progressBar.value + 1f;
				}
				val = progressBar.value;
				sliderTween = new SliderTweener(progressBar, progressBar.value);
			} else {
				if (bulk.item1) {
					++val;
				}
				if (bulk.item2) {
					++val;
				}
				if (bulk.item3) {
					++val;
				}
				sliderTween.TweenTo(val, 0.5);
			}

			// Label i turns white once val reaches i. For example, val 2 leaves the first two
			// labels white and the third gray.
			progressTexts [0].text = string.Format(Game.instance.text.GetText("bulk_delivered"), 1, 3);
			progressTexts [0].SetMaterial((double) val < 1.0 ? "gray" : "white");
			progressTexts [1].text = string.Format(Game.instance.text.GetText("bulk_delivered"), 2, 3);
			progressTexts [1].SetMaterial((double) val < 2.0 ? "gray" : "white");
			progressTexts [2].text = string.Format(Game.instance.text.GetText("bulk_delivered"), 3, 3);
			progressTexts [2].SetMaterial((double) val < 3.0 ? "gray" : "white");

			// Reward i is met at the same threshold as label i, and its data comes from
			// bulk.data.rewards, which must hold at least three entries.
			rewards [0].rewardMet = (double) val >= 1.0;
			rewards [0].data = bulk.data.rewards[0];
			rewards [1].rewardMet = (double) val >= 2.0;
			rewards [1].data = bulk.data.rewards[1];
			rewards [2].rewardMet = (double) val >= 3.0;
			rewards [2].data = bulk.data.rewards[2];

			objectivesTitle.text = Game.instance.text.GetText("bulk_objectives");

			// The index is 1-based, matching the objective control's item1 to item3 switch and its
			// requirements[index - 1] lookup.
			objectives[0].data = new BulkTavernObjectiveControl.ItemInfo() { bulk = bulk, index = 1 };
			objectives[1].data = new BulkTavernObjectiveControl.ItemInfo() { bulk = bulk, index = 2 };
			objectives[2].data = new BulkTavernObjectiveControl.ItemInfo() { bulk = bulk, index = 3 };
		}
	}
}
