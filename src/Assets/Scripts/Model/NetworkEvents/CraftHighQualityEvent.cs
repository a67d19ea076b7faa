/*
 * Shows the exceptional-craft popup after the server reports a high-quality craft. Init finds the
 * inventory item by uid and moves the event's state machine into HighQualityEventState. That state
 * opens the popup at once if no UI layer is open, or later from Update once the UI clears. Two of
 * the popup's callbacks set _exitPopup, after which Update returns Stop and the event ends. The
 * upgrade callback raises the shown quality by one, refreshes the popup's text, material and item,
 * hides the gems button and sends UpgradeLastStoredItem to the server.
 */
using System;
using UnityEngine;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class CraftHighQualityEvent : SequentialNetworkEvent
    {
        [NetworkEventAttribute(Alias="uid")]
        public string uid;
        [NetworkEventAttribute(Alias="qual")]
        public long quality;
        [NetworkEventAttribute(Alias="slot")]
        public long slotIndex;

        public CraftHighQualityEvent():base()
        {
        }

        protected override void Init()
        {
            base.Init();

            var item = Game.instance.user.FindInventoryItemByUid(this.uid);
            this.gameMachine.TransitionTo(new HighQualityEventState(item, this.quality, this.slotIndex));
        }

        public class HighQualityEventState : State
        {
            private bool _spawnedPopup = false;     // To make sure the popup only spawns once even if the state's update is called multiple times
            private bool _exitPopup = false;        // To later allow the NE to finish later.
            private InventoryItem _ii;              // The inventory item who's quality was changed
            private long _quality;                  // How much to display as current quality
            private long _slotIndex;                // SlotIndex in crafting window
            private EventPopupControl _popup = null;// Copy of the popup to destroy it
            
            public HighQualityEventState(InventoryItem ii, long quality, long slotIndex)
            {
                this._ii = ii;
                this._quality = quality;
                this._slotIndex = slotIndex;
            }
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                if (this.CanSpawn())
                {
                    this.SetExceptionalCraftPopup();
                }
            }
            /// <summary>
            /// The popup opens only when no window layer is active, so it is never placed over
            /// another window.
            /// </summary>
            private bool CanSpawn()
            {
                return WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;
            }
            private void SetExceptionalCraftPopup()
            {
                this._spawnedPopup = true;
                // The cost is computed once, from the quality at spawn time; the upgrade callback
                // sends this same value as gemsPrediction even after _quality has been raised.
                var gemsCost = InventoryItem.CalculateRepairCost(this._ii.itemData, Convert.ToInt32(this._quality));
                this._popup = PopupUtils.ExceptionalCraftPopup(this._slotIndex,this._quality, gemsCost, this._ii, 
                                                               () => { this._exitPopup = true; },
                                                               ()=> { this._exitPopup = true; this._popup.Exit(); },
                                                               ()=>
                {
                    // The quality is raised first, so the text key, material index and item
                    // quality all use the new level: quality 3 becomes 4 and the key becomes
                    // item_quality_4.
                    this._quality++;
                    this._popup.middleDescription.text = string.Format("{0} {1}",Utils.FormatTitle(Game.instance.data.GetText("item_quality_" + this._quality)),Utils.FormatTitle(this._ii.itemData.name));
                    this._popup.middleDescription.fontSharedMaterial = this._popup.qualitiesMaterial[this._quality];
                    this._popup.itemControl.quality = System.Convert.ToInt32(this._quality);
                    this._popup.gemsButtonContent.gameObject.SetActive(false);
                    // The slot index tells the server which stored craft to upgrade.
                    Game.instance.ServerSend("command", "UpgradeLastStoredItem", "slot", this._slotIndex, "gemsPrediction", gemsCost);
                });
            }
            protected override Result Update()
            {
                // Covers the case where TransitionIn found a window open and deferred the popup
                // until the UI clears.
                if (!this._spawnedPopup && this.CanSpawn())
                {
                    this.SetExceptionalCraftPopup();
                }
                if (this._exitPopup)
                {
                    return Result.Stop;
                }
                return Result.Continue;
            }
            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);
            }
        }
    }
}
