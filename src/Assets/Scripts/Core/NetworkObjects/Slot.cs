/*
 * Models one production slot whose crafting timer runs locally once the server or a prediction has
 * started it. BeginCrafting fills the slot, and UpdateSlot marks it Done once the local completion
 * time passes; Init registers UpdateSlot with the game scheduler and Shutdown removes it.
 * FinishCrafting resets the completion time so the slot can complete early, and EndCrafting or
 * CancelCrafting empty it. Each multi-field change is wrapped in callbackContext.BeginUpdate and
 * EndUpdate. FusionItem is the uid and quality pair kept in a slot's fusion list.
 */
using System;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class FusionItem : NetworkObject
	{
		[NetworkObjectAttributeAlias("u")]
		public string Uid;
		[NetworkObjectAttributeAlias("q")]
		public long Quality;
	};

	[NetworkObjectMetaData]
	public class Slot : NetworkObject
	{
		public const string ITEM = "item";
		public const string MODULE = "module";
		public const string FUSION = "fusion";
		public const string ITEM_REFINEMENT = "item_refinement";

		[NetworkObjectAttributeAlias("index")]
		public long Index;
		[NetworkObjectAttributeAlias("uid")]
		public Field<string> Uid;
		[NetworkObjectAttributeAlias("type")]
		public Field<string> Type;
		[NetworkObjectAttributeAlias("quality")]
		public Field<long> Quality;
		[NetworkObjectAttributeAlias("locked")]
		public Field<bool> Locked;
		[NetworkObjectAttributeAlias("premium")]
		public Field<bool> Premium;
		[NetworkObjectAttributeAlias("uAuto")]
		public Field<bool> UsingAuto;
		[NetworkObjectAttributeAlias("begin")]
		public Field<long> Begin;
		[NetworkObjectAttributeAlias("end")]
		public Field<long> End;
		[NetworkObjectAttributeAlias("pausedAt")]
		public Field<long> PausedAt;
		[NetworkObjectAttributeAlias("secondsCompletedIn")]
		public FieldTime LocalCompleteAt;
		[NetworkObjectAttributeAlias("fItems")]
		public FieldList<FusionItem> FusionItems;
		public Field<bool> Done;
		public bool isCanceled { get; private set; }
		public bool hasSeenContextPopup { get; set; }

		bool _isWaitingForServer = false;

		public void Init()
		{
			isCanceled = false;

			Game.instance.gameScheduler.RegisterUpdate(UpdateSlot, Scheduler.Priority.Ui);
		}

		public void Shutdown()
		{
			Game.instance.gameScheduler.UnregisterUpdate(UpdateSlot);
		}

		private void UpdateSlot()
		{
			// Every condition must hold: a predicted start that is waiting for the server, a
			// paused slot or an empty slot never completes here, however late the clock.
			if (!Done && !_isWaitingForServer
				&& LocalCompleteAt.Get() <= DateTime.Now
				&& PausedAt == 0
				&& !string.IsNullOrEmpty(Type.value)
			)
			{
				callbackContext.BeginUpdate();

				hasSeenContextPopup = false;
				Done.Set(true);
				UsingAuto.Set(false);

				callbackContext.EndUpdate();

				// Play sound when crafting completes in the workshop
				if (Game.instance.views.IsInReadyLayout<LayoutWorkshop>())
				{
					if (Type == ITEM)
					{
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_CraftingComplete);
					}
					else if (Type == MODULE)
					{
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_CraftingComplete);
					}
				}
			}
		}

		public bool IsFree
		{
			get
			{
				// Both Uid and Type must be null, which EndCrafting produces; a locked slot is
				// never free.
				return Uid.value == null && Type.value == null && !Locked.value;
			}
		}

		public bool isWaitingForServer
		{
			get
			{
				return _isWaitingForServer;
			}
		}

		public void BeginCrafting(string craftType, string craftUid, long begin, long end, long secondsCompletedIn, bool predicted = false)
		{
			callbackContext.BeginUpdate();

			Uid.value = craftUid;
			Type.value = craftType;
			Begin.value = begin;
			End.value = end;
			PausedAt.value = 0;
			Done.value = false;
			isCanceled = false;
			FusionItems.Clear();

			LocalCompleteAt.Set(secondsCompletedIn);

			if (predicted)
			{
				if (Type == ITEM)
				{
					Game.instance.soundManager.PlaySound(eSoundId.eSFX_CraftingStart);
				}
				else if (Type == FUSION)
				{
					Game.instance.soundManager.PlaySound(eSoundId.eSFX_CraftingStart);
				}
				else if (Type == MODULE)
				{
					Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleStart);
				}
			}

			// A predicted start blocks completion in UpdateSlot until BeginCrafting is called
			// again without the flag. It also switches instantGemCost to the whole-duration
			// estimate.
			_isWaitingForServer = predicted;
			callbackContext.EndUpdate();
		}

		public void FinishCrafting()
		{
			callbackContext.BeginUpdate();

			// This timer is what finishes the crafting item up front, allowing the user to collect before waiting the entire item duration
			LocalCompleteAt.Set(0.0);
			// PausedAt is cleared too, since UpdateSlot only completes an unpaused slot.
			PausedAt.Set(0);

			callbackContext.EndUpdate();
		}

		public void CancelCrafting()
		{
			// isCanceled stays true after the slot is emptied and is reset only by Init or the
			// next BeginCrafting.
			isCanceled = true;
			EndCrafting();
		}

		public void EndCrafting()
		{
			callbackContext.BeginUpdate();

			Uid.value = null;
			Begin.value = 0;
			End.value = 0;
			PausedAt.value = 0;
			Quality.value = 0;
			Done.value = false;
			FusionItems.Clear();
			Type.Set(null);

			callbackContext.EndUpdate();
		}

		public long instantGemCost
		{
			get
			{
				TimeSpan duration;
				if (PausedAt > 0)
				{
					// Use paused to calculate time remaining
					duration = TimeSpan.FromMilliseconds((long)(End - PausedAt));
				}
				else if (!_isWaitingForServer)
				{
					// Use timer to calculate time remaining
					duration = LocalCompleteAt.Get() - DateTime.Now;
				}
				else
				{
					// Fully predicted, based on whole item duration
					duration = TimeSpan.FromMilliseconds((long)(End));
				}

				// Remaining time is rounded up to whole seconds before the curve, and the cost is
				// rounded up again: a paused slot with End - PausedAt of 90,500 ms is charged at
				// 91 seconds.
				double gemCost = Utils.applySegmentedCurve(Game.instance.data.craftingCurves, (long)Math.Ceiling(duration.TotalSeconds));
				return (long)Math.Ceiling(gemCost);
			}
		}
	}
}
