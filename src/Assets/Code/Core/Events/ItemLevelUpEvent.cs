/*
 * Plays out an item level-up as a chain of states run by the event's gameMachine. Init finds the
 * item by the payload's "uid" and enters WaitForChestOpen, which holds while a chest is opening.
 * Check then goes to Unlock when the item's current unlock exists and is not a recipe, and
 * straight to UpdateItem otherwise. Unlock shows the unlock popup and waits until every UI layer
 * has closed. UpdateItem applies the payload last, so the popup reads the item as it was before
 * the update.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class ItemLevelUpEvent : SequentialNetworkEvent
	{
		/// <summary>
		/// Raw server payload for the item. It needs a "uid" entry, and the whole dictionary is
		/// later handed to InventoryItem.UpdateFrom.
		/// </summary>
		[NetworkEventAttributeAlias("inventoryItem")]
		public Dictionary<string, object> inventoryItem;

		public ItemLevelUpEvent()
		{
		}

        protected override void Init()
        {
            base.Init();

            InventoryItem ii = Game.instance.user.FindInventoryItemByUid(inventoryItem["uid"] as string);
            gameMachine.TransitionTo(new WaitForChestOpen(ii, inventoryItem));
        }

        public class WaitForChestOpen : State
        {
            private InventoryItem _ii;
            private Dictionary<string, object> _data;
            public WaitForChestOpen(InventoryItem ii, Dictionary<string, object> data)
            {
                _ii = ii;
                _data = data;
            }

            protected override Result Update()
            {
                // OpenChestEvent raises this flag, so the level-up is held back while a
                // chest-opening sequence is still showing its rewards.
                if (ChestControl.isOpeningChest)
                {
                    return Result.Continue;
                }
                return Result.TransitionTo(new Check(_ii, _data));
            }
        }

        public class Check : State
        {
            private InventoryItem _ii;
            private Dictionary<string, object> _data;
            public Check(InventoryItem ii, Dictionary<string, object> data)
            {
                _ii = ii;
                _data = data;
            }

            protected override Result Update()
            {
                // A null currentUnlock or a Recipe unlock skips the popup. Every other unlock type
                // goes through Unlock first.
                if (_ii.currentUnlock != null && _ii.currentUnlock.type != ItemUnlockData.Type.Recipe)
                {
                    return Result.TransitionTo(new Unlock(_ii, _data));
                }
                else
                {
                    return Result.TransitionTo(new UpdateItem(_ii, _data));
                }
            }
        }

        public class Unlock : State
        {
            private InventoryItem _ii;
            private Dictionary<string, object> _data;
            public Unlock(InventoryItem ii, Dictionary<string, object> data)
            {
                _ii = ii;
                _data = data;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                var unlockData = _ii.currentUnlock;

                // prevQuality is the previous value handed to the popup. A Quality unlock uses
                // MinQuality + 1 (MinQuality 2 gives 3). A Power unlock uses the unlock's
                // bonusQuantity. Any other type keeps MinQuality.
                long prevQuality = (long)_ii.MinQuality;
                if (unlockData.type == ItemUnlockData.Type.Quality)
                {
                    prevQuality = (long)_ii.MinQuality + 1;
                }
                else if (unlockData.type == ItemUnlockData.Type.Power)
                {
                    prevQuality = unlockData.bonusQuantity;
                }
                PopupUtils.ItemUnlockPopup(unlockData, _ii, prevQuality);
            }

            protected override Result Update()
            {
                // The state stays here until the window manager reports no active layer, that is,
                // until the popup and any other window have closed.
                if (WindowManager.instance.currentLayer != WindowStacksManager.UILayer.None)
                {
                    return Result.Continue;
                }

                return Result.TransitionTo(new UpdateItem(_ii, _data));
            }
        }

        private class UpdateItem : State
        {
            private InventoryItem _ii;
            private Dictionary<string, object> _data;
            public UpdateItem(InventoryItem ii, Dictionary<string, object> data)
            {
                _ii = ii;
                _data = data;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                // The payload is applied only here, after any popup, so the popup saw the item's
                // values from before this update.
                _ii.UpdateFrom(_data);
            }

            protected override Result Update()
            {
                // Stop ends the sequence once TransitionIn has applied the update.
                return Result.Stop;
            }
        }
	}
}
