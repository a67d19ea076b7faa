/*
 * Popup shown when a bulk order expires without every item met. It lists the three rewards, marks
 * how many were earned, and offers two choices: complete later or complete now. Each button
 * records that a choice was made, reports a retry flag through onComplete and removes the popup.
 * Closing the popup any other way reports retry true from OnDestroy.
 */
using UnityEngine;
using TMPro;
using System;

namespace Bellanor
{
	public class BulkExpiredControl : Control
	{
		public TextMeshProUGUI title;
		public BulkItemControl[] items;
		public ButtonController completeLater;
		public ButtonController completeNow;
		/// <summary>
		/// Receives true for complete later or a close without a choice, and false for complete
		/// now.
		/// </summary>
		public Action<bool> onComplete;

		/// <summary>
		/// Stops OnDestroy from firing onComplete again after a button has already fired it.
		/// </summary>
		bool _hasSelectedOption = false;

		Bulk bulk {
			get { return Game.instance.user.Bulk; }
		}

		protected override void Start ()
		{
			base.Start ();
			completeLater.onClick.AddListener (OnCompleteLater);
			completeNow.onClick.AddListener (OnCompleteNow);
			UpdateUI ();
		}

		protected override void OnDestroy ()
		{
			completeLater.onClick.RemoveListener (OnCompleteLater);
			completeNow.onClick.RemoveListener (OnCompleteNow);
			if (!_hasSelectedOption) {
				// A popup closed without an answer counts as complete later.
				Utils.Fire (onComplete, true);
			}
			base.OnDestroy ();
		}

		void UpdateUI()
		{
		    // The popup closes itself if the bulk is no longer in Ack.
		    if (bulk.currentState != Bulk.State.Ack)
            {
                OnExit();
                return;
            }

			title.text = Game.instance.text.GetText ("bulk_order_expired");

			// Disable/Enable reward status
			int rewadsDone = 0;
			if (bulk.item1) rewadsDone++;
			if (bulk.item2) rewadsDone++;
			if (bulk.item3) rewadsDone++;
            
			// Earned rewards fill the slots in order, not by which item is met: with item2 and
			// item3 met the count is 2, so slots 0 and 1 show as met and slot 2 does not.
			items [0].rewardMet = rewadsDone >= 1;
			items [0].data = bulk.data.rewards [0];
			// customImages 0 is the met mark and 1 the unmet mark; exactly one of them is shown.
			items [0].customImages [0].gameObject.SetActive (items [0].rewardMet);
			items [0].customImages [1].gameObject.SetActive (!items [0].rewardMet);

			items [1].rewardMet = rewadsDone >= 2;
			items [1].data = bulk.data.rewards [1];
			items [1].customImages [0].gameObject.SetActive (items [1].rewardMet);
			items [1].customImages [1].gameObject.SetActive (!items [1].rewardMet);

			items [2].rewardMet = rewadsDone >= 3;
			items [2].data = bulk.data.rewards [2];
			items [2].customImages [0].gameObject.SetActive (items [2].rewardMet);
			items [2].customImages [1].gameObject.SetActive (!items [2].rewardMet);

			// Buttons
			completeLater.interactable = true;
			// Completing now needs at least one met item; later is always allowed.
			completeNow.interactable = (bulk.item1 || bulk.item2 || bulk.item3);
			completeLater.title = Game.instance.text.GetText ("bulk_complete_later1");
			completeLater.text = Game.instance.text.GetText ("bulk_complete_later2");
			completeNow.title = Game.instance.text.GetText ("bulk_complete_now1");
			completeNow.text = Game.instance.text.GetText ("bulk_complete_now2");
		}

		void OnCompleteLater()
		{
			_hasSelectedOption = true;
			Utils.Fire(onComplete, true);
			OnExit ();
		}

		void OnCompleteNow()
		{
			_hasSelectedOption = true;
			Utils.Fire (onComplete, false);
			OnExit ();
		}

		void OnExit()
		{
			WindowManager.instance.RemovePopupWindow ();
		}
	}
}
