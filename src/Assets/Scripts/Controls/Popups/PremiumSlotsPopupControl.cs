/*
 * Offers to make one crafting, trade, quest or fusion slot premium in exchange for gems.
 * OnUpdateUI derives a slot kind string and an index from the bound data and isFusion. Those two
 * fields then drive the title, the price lookup, the server command and the local prediction. For
 * quest slots, a card asset is also loaded asynchronously, and injured and idle copies are placed
 * under two roots. Start raises HUD counters and saves two HUD flags, which OnDestroy lowers and
 * restores.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Spine.Unity;

namespace Bellanor
{
    public class PremiumSlotsPopupControl : ObjectControl
    {
        //prefabs
        public TextMeshProControl topTitle;
        public ButtonController payButton;
        public ButtonControllerCurrencyConfirm confirmControl;
        public ButtonController exitButton;
        public TextMeshProUGUI extraInfo;
        public RectTransform idleBodyRoot;
        public RectTransform injuredBodyRoot;

        //properties
        public bool isFusion { get; set; }

        //callbacks
        public System.Action OnBuyNow;

        private GameObject _heroBodyInjured;
        private GameObject _heroBodyIdle;
        private SkeletonAnimation _skeletonAnimInjured;
        private SkeletonAnimation _skeletonAnimIdle;
        private LoadingReference _bodyReference;

        /// <summary>
        /// Zero-based index; the title shows it plus one.
        /// </summary>
        private long _slotIndex;

        /// <summary>
        /// One of "slots", "trades", "quests" or "fusions"; it stays null if the data matches none
        /// of them.
        /// </summary>
        private string _slotType;
        /// <summary>
        /// Saved in Start so that OnDestroy can restore the HUD's gem and inventory display.
        /// </summary>
        bool _wasShowingGems;
        bool _wasShowingInventory;

        /// <summary>
        /// Returns any Slot, exactly like fusionSlot below, so only isFusion tells crafting and
        /// fusion apart; every check pairs them with it.
        /// </summary>
        private Slot craftingSlot
        {
            get
            {
                if (data is Slot)
                    return data as Slot;

                return null;
            }
        }

        private Trade tradeSlot
        {
            get
            {
                if (data is Trade)
                    return data as Trade;

                return null;
            }
        }

        private Quest questSlot
        {
            get
            {
                if (data is Quest)
                    return data as Quest;

                return null;
            }
        }

        private Slot fusionSlot
        {
            get
            {
                if (data is Slot)
                    return data as Slot;

                return null;
            }
        }

        protected override void Start()
        {
            base.Start();

            payButton.onClick.AddListener(OnPayButton); //confirm button
            exitButton.onClick.AddListener(OnExit);

            payButton.title = Game.instance.text.GetText("upgrade", true, true);

            Game.instance.playerHud.shortMenu++;
            Game.instance.playerHud.showGoldMode++;
            // Saved before being overwritten on the next lines.
            _wasShowingGems = Game.instance.playerHud.isShowingGems;
            _wasShowingInventory = Game.instance.playerHud.forceShowInventory;
            Game.instance.playerHud.showGems = true;
            Game.instance.playerHud.forceShowInventory = false;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            payButton.onClick.RemoveListener(OnPayButton);
            exitButton.onClick.RemoveListener(OnExit);
            // _bodyReference is created only in the quest branch of OnUpdateUI, so the same
            // questSlot test guards the unsubscribe and unload.
            if (questSlot != null)
            {
                _bodyReference.OnAsyncResult -= OnLoadBody;
                _bodyReference.Unload();
            }

            Game.instance.playerHud.shortMenu--;
            Game.instance.playerHud.showGoldMode--;
            Game.instance.playerHud.showGems = _wasShowingGems;
            Game.instance.playerHud.forceShowInventory = _wasShowingInventory;
        }

        protected override void OnUpdateUI()
        {
            // For Slot data, isFusion decides between the crafting branch and the fusion branch;
            // Trade and Quest data match their own branches.
            if (!isFusion && craftingSlot != null)
            {
                _slotType = "slots";
                _slotIndex = craftingSlot.Index;
            }
            else if (tradeSlot != null)
            {
                _slotType = "trades";
                _slotIndex = tradeSlot.Index;
            }
            else if (questSlot != null)
            {
                _slotType = "quests";
                _slotIndex = questSlot.Index;

                // A new LoadingReference is created on each refresh of a quest slot; the body
                // arrives later in OnLoadBody.
                _bodyReference = new LoadingReference();
                _bodyReference.OnAsyncResult += OnLoadBody;
                LoadBodies();
            }
            else if (isFusion && fusionSlot != null)
            {
                _slotType = "fusions";
                _slotIndex = fusionSlot.Index;
            }

            // For example, a quest slot with index 2 formats "premium_quests" with 3 and inserts
            // the result into the "premium_upgrade_slot" text.
            topTitle.text = string.Format(Game.instance.text.GetText("premium_upgrade_slot", true, true), 
                string.Format(Game.instance.text.GetText(string.Format("premium_{0}", _slotType), true, true), _slotIndex + 1));
            payButton.text = Utils.FormatNumber(Game.instance.user.GetNextAutoSlotPrice(_slotType));
        }

        void OnPayButton()
        {
            long cost = Game.instance.user.GetNextAutoSlotPrice(_slotType);
            // Gems are checked locally; when the cost is not covered, the missing-gems popup opens
            // instead of the confirmation.
            if ((long)Game.instance.user.Gems >= cost)
            {
                confirmControl.gameObject.SetActive(true);
                // The callback runs only after the player confirms the gem cost.
                confirmControl.Activate(Bellanor.ButtonControllerCurrencyConfirm.Type.Gems, cost, 
                    () => 
                {
                    OnExit();
                    // The slot is marked premium locally before the server command is sent, and
                    // the command passes the cost as gemsPrediction.
                    PredictSlotActivation();
                    //prediction of local gem usage
                    Game.instance.ServerSend(
                         "command", "UnlockPremiumSlot",
                         "slot", _slotIndex,
                         "kind", _slotType,
                         "gemsPrediction", cost);
                    Utils.Fire(OnBuyNow);
                });
            }
            else
            {
                PopupUtils.MissingGemsShow(false);
            }
        }

        /// <summary>
        /// Mirrors the branch choice in OnUpdateUI and casts the stored index to int to index the
        /// user's lists.
        /// </summary>
        void PredictSlotActivation()
        {
            if (!isFusion && craftingSlot != null)
            {
                Game.instance.user.Slots[(int)_slotIndex].Premium.Set(true);
            }
            else if (questSlot != null)
            {
                Game.instance.user.Quests[(int)_slotIndex].Premium.Set(true);
            }
            else if (tradeSlot != null)
            {
                Game.instance.user.Trades[(int)_slotIndex].Premium.Set(true);
            }
            else if (isFusion && fusionSlot != null)
            {
                Game.instance.user.Fusions[(int)_slotIndex].Premium.Set(true);
            }
        }

        private void LoadBodies()
        {
            // Loads the "knightCard" GameObject asynchronously; the outcome is delivered to
            // OnLoadBody.
            _bodyReference.LoadAsync("knightCard", typeof(GameObject));
        }

        private void OnLoadBody(LoadResult result)
        {
            // On failure, both roots stay empty.
            if (result == LoadResult.Success)
            {
                // Two separate instances are created from the one loaded asset.
                _heroBodyInjured = _bodyReference.Instanciate<GameObject>();
                _heroBodyIdle = _bodyReference.Instanciate<GameObject>();

                // With false, each instance keeps its local transform relative to its new parent.
                _heroBodyInjured.transform.SetParent(injuredBodyRoot.transform, false);
                _heroBodyIdle.transform.SetParent(idleBodyRoot.transform, false);

                _skeletonAnimInjured = _heroBodyInjured.GetComponentInChildren<SkeletonAnimation>();
                _skeletonAnimIdle = _heroBodyIdle.GetComponentInChildren<SkeletonAnimation>();
                if (_skeletonAnimInjured != null)
                {
                    // Only the injured copy is re-initialized after its animation name is set; the
                    // idle copy just gets the name.
                    _skeletonAnimInjured.AnimationName = "injuredimage";
                    _skeletonAnimInjured.Initialize(true);
                }
                if (_skeletonAnimIdle != null)
                {
                    _skeletonAnimIdle.AnimationName = "idleimage";
                }
            }
        }

        void OnExit()
        {
            WindowManager.instance.RemovePopupWindow();
        }
    }
}
