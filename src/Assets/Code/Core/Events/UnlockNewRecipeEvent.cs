/*
 * Unlocks a recipe and then shows its popup as a sequence. Init adds the item from data, or marks
 * a held item craftable, and stamps UnlockDate with the current milliseconds since epoch. It then
 * enters Check, or queues the item on the start-up manager while start-up is unfinished. Check
 * skips the popup during chest or roulette states and waits for open windows to close. Unlock
 * shows the popup and ends when its close callback fires.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class UnlockNewRecipeEvent : SequentialNetworkEvent
	{
		[NetworkEventAttributeAlias("uid")]
		public string uid;
		
		public UnlockNewRecipeEvent()
		{
		}

        protected override void Init()
        {
            base.Init();
            var inventoryItem = Game.instance.user.FindInventoryItemByUid(uid);
			if(inventoryItem == null)
			{
				inventoryItem = new InventoryItem();
   				inventoryItem.UpdateFrom(data);
				Game.instance.user.Inventory.Add(inventoryItem);
			}
			else
			{
				inventoryItem.CanCraft.value = true;
			}
			// The stamp is set for new and already-held items alike.
			inventoryItem.UnlockDate.Set(Utils.MsSinceEpoch());

            if (Game.instance.startUpManager.isFinished)
            {
                gameMachine.TransitionTo(new Check(inventoryItem));
            }
            else
            {
                Game.instance.startUpManager.unlockedItem.Add(inventoryItem);
            }
        }

        public class Check : State
        {
            private InventoryItem _ii;
            public Check(InventoryItem ii)
            {
                _ii = ii;
            }

            protected override Result Update()
            {
                // Inside a chest or roulette state the sequence stops with no popup. The unlock
                // itself was already applied in Init.
                if (Game.instance.gameMachine.InIn<StateChest>() || Game.instance.gameMachine.InIn<StateRoulette>())
                {
                    return Result.Stop;
                }

                if (WindowManager.instance.currentLayer != WindowStacksManager.UILayer.None)
                {
                    return Result.Continue;
                }

                return Result.TransitionTo(new Unlock(_ii));
            }
        }

        public class Unlock : State
        {
            /// <summary>
            /// Set by the popup's callback and polled by Update to end the state.
            /// </summary>
            private bool _exitPopup;
            private InventoryItem _ii;
            public Unlock(InventoryItem ii)
            {
                _ii = ii;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                PopupUtils.UnlockNewRecipePopup(_ii.Uid, 
                        () => 
                        {
                            _exitPopup = true;
                        });
            }

            protected override Result Update()
            {
                if (_exitPopup)
                {
                    return Result.Stop;
                }

                return Result.Continue;
            }
        }
	}
}
