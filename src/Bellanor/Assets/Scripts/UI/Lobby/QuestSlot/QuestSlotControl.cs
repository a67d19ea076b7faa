/*
 * Shows one quest slot in the lobby and acts on taps. Assigning `data` moves the `onChanges`
 * subscription to the new quest, so quest changes call `UpdateUI`, which runs `OnUpdateUI` to
 * choose icons, sprites and lock visuals. `Update` redraws the timer, progress bar and idle prompt
 * every frame. A tap goes to `TriggerQuestSlot`, which opens a popup or view, or sends a server
 * command. Replies to `CompleteQuest` come back through `OnCompleteQuest`. The static
 * `QuestSlotsControl.waitingForQuestComplete` flag blocks taps on every slot while a completion is
 * pending.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;

namespace Bellanor
{
	public class QuestSlotControl : ObjectControl
	{
		public RectTransform questItemContent;
		public ItemControl itemPrefab;
		/// <summary>
		/// Created from `itemPrefab` the first time `OnUpdateUI` runs with a quest, then reused for
		/// every later redraw.
		/// </summary>
		ItemControl itemControl;

		public ImageLoader questContent;
		public TextMeshPro questTimer;
		public Image lockImage;
		public Image bgLockImage;

		public Slider progressSlider;
		public Image bgFill;

		public TextMeshProUGUI idleText;
		public Image idleImage;

		public ButtonController button;
		public ButtonController lockedButton;

		public Material normalMat;
		public Material premiumMat;
		public Material normalTimerMat;
		public Material premiumTimerMat;

		public Sprite buttonNormalSpriteUp;
		public Sprite buttonNormalSpriteDown;
		public Sprite buttonPremiumSpriteUp;
		public Sprite buttonPremiumSpriteDown;
		public Sprite normalIdleImage;
		public Sprite premiumIdleImage;

		public Sprite normalFillingSprite;
		public Sprite premiumFillingSprite;

		public Image premiumDecoration;

		Sprite _buttonUp;
		Sprite _buttonDown;
        UnityEngine.UI.SpriteState _normalSS;
        UnityEngine.UI.SpriteState _premiumSS;
		UnityEngine.UI.SpriteState _lockedSprSt;

		GameObject _slotDoneFx;

		/// <summary>
		/// One command object, created in `Start`, carries `CompleteQuest` and `FinishQuest`
		/// requests.
		/// </summary>
		ServerCommand _command;

		Quest quest
		{
			get { return data as Quest; }
		}

		public override object data
		{
			set
			{
				// Unsubscribe before replacing the data, because `quest` reads `data`; otherwise
				// the old quest would keep redrawing this slot.
				if (quest != null)
				{
					quest.callbackContext.onChanges -= OnQuestChange;
				}

				base.data = value;

				if (quest != null)
				{
					quest.callbackContext.onChanges += OnQuestChange;
				}
			}
			get
			{
				return base.data;
			}
		}

		protected override void Awake()
		{
			base.Awake();
			// For the locked state the pressed sprite is invisible, so pressing a locked slot
			// shows nothing.
			_lockedSprSt = new UnityEngine.UI.SpriteState ();
			_lockedSprSt.pressedSprite = Game.instance.assets.GetInvisibleTexture();
			_normalSS = new UnityEngine.UI.SpriteState ();
			_normalSS.pressedSprite = buttonNormalSpriteDown;
			_premiumSS = new UnityEngine.UI.SpriteState ();
			_premiumSS.pressedSprite = buttonPremiumSpriteDown;
			_slotDoneFx = Game.instance.assets.CloneGameObject("craftingSlotGlow");
			_slotDoneFx.transform.SetParent(transform, false);
		}

		protected override void Start()
		{
			base.Start();
			_command = new ServerCommand();

			button.onClick.AddListener(TriggerQuestSlot);
			lockedButton.onClick.AddListener(TriggerQuestSlot);
			idleText.text = Game.instance.text.GetText("call_to_action_quest", true, true, false);
			idleImage.gameObject.SetActive(true);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			button.onClick.RemoveListener(TriggerQuestSlot);
			lockedButton.onClick.RemoveListener(TriggerQuestSlot);
			// Setting `data` to null goes through the setter, which drops the quest's `onChanges`
			// subscription.
			data = null;
		}
		protected override void OnEnable()
		{
			if (quest != null) {
				quest.callbackContext.onChanges += OnQuestChange;
			}
            UpdateUI();
		}
		protected override void OnDisable()
		{
            quest.callbackContext.onChanges -= OnQuestChange;
		}

		void OnQuestChange(object sender, CallbackArgs e)
		{
			UpdateUI();
		}
		protected override void OnUpdateUI()
		{
			if (quest != null) {
				button.interactable = true;
				button.spriteState = quest.Premium ? _premiumSS : _normalSS;
				bgFill.sprite = quest.Premium ? premiumFillingSprite : normalFillingSprite;
				_buttonUp = quest.Premium ? buttonPremiumSpriteUp : buttonNormalSpriteUp;
				_buttonDown = quest.Premium ? buttonPremiumSpriteDown : buttonNormalSpriteDown;
				idleImage.sprite = quest.Premium ? premiumIdleImage : normalIdleImage;
				// Created only once; on later redraws both `itemControl` and `questContent` are
				// hidden and only the matching one is shown again.
				if (itemControl == null)
				{
					itemControl = Clone<ItemControl>(itemPrefab);
					itemControl.SetParent(questItemContent);
					itemControl.size = ItemControl.Size.Small;
				}
				questContent.gameObject.SetActive(false);
				itemControl.gameObject.SetActive(false);
				premiumDecoration.gameObject.SetActive(quest.Premium);

				if (!quest.Locked) {
					lockImage.gameObject.SetActive(false);
					bgLockImage.gameObject.SetActive(false);

					// A slot whose quest has no `Uid` shows no content, only the up button sprite.
					if (quest.Uid.value != null) {
						questContent.gameObject.SetActive(true);
						if ((string)quest.Type == "adventure") {
							// Boss adventures load their icon straight from the quest uid. Other
							// adventures show the reward item looked up from the uid.
							if (quest.IsBoss) {
								questContent.LoadAsync((string)quest.Uid);
							} else {
								AdventureRewardData rewardData = Game.instance.user.FindAdventureRewardData((string)quest.Uid);
								questContent.gameObject.SetActive(false);
								itemControl.gameObject.SetActive(true);
								itemControl.data = Game.instance.data.FindItem(rewardData.uid);
							}
						} else if((string)quest.Type == "pve")
						{
							PveData pveData = Game.instance.data.FindPve((string)quest.Uid);
							// For PvE quests the icon name comes from the loot, e.g. loot "sword"
							// loads "icon_sword".
							questContent.LoadAsync("icon_" + pveData.loot);
						}
						else {
                            // For any other type the icon is the head of the first party member,
                            // if the party is not empty.
                            Customer hero = quest.Party.Count > 0 ? Game.instance.user.FindCustomerByUid(quest.Party[0]) : null;
							if (hero != null)
								questContent.LoadAsync((string)hero.headTextureName);
						}
						// A finished quest gets the up sprite and the glow effect; a running one
						// gets the down sprite.
						button.sprite = quest.State == "done" ? _buttonUp : _buttonDown;
						_slotDoneFx.SetActive(quest.State == "done");
					} else {
						button.sprite = _buttonUp;
					}
				} else {
					lockImage.gameObject.SetActive(true);
					bgLockImage.gameObject.SetActive(true);
					button.sprite = Game.instance.assets.GetInvisibleTexture();
					button.spriteState = _lockedSprSt;
					// A locked slot is pressable only while the user can unlock another slot.
					button.interactable = Game.instance.user.CanUnlockQuestSlot();
					lockedButton.interactable = Game.instance.user.CanUnlockQuestSlot();
				}
			}
		}

		void Update()
		{
			if (quest != null) {
				// The timer shows for a finished quest or any quest with an end time; the idle
				// prompt shows only for an unlocked slot with no state and no end time.
				questTimer.gameObject.SetActive(quest.State == "done" || quest.End.value > 0);
				idleText.gameObject.SetActive(string.IsNullOrEmpty(quest.State.value) && quest.End.value <= 0 && !quest.Locked);
				idleImage.gameObject.SetActive(idleText.gameObject.activeInHierarchy);

                if (quest.State == "done" || quest.State == "ack")
                {
                    progressSlider.gameObject.SetActive(false);
                    questTimer.text = Game.instance.text.GetText("completed", true, true, false);
					button.sprite = quest.Premium ? buttonPremiumSpriteUp : buttonNormalSpriteUp;
                }
                else if (quest.End.value > 0)
                {
                    progressSlider.gameObject.SetActive(true);
                    TimeSpan timeSpan = quest.LocalCompleteAt.Get() - DateTime.Now;
					double timeLeftMs = timeSpan.TotalMilliseconds;
					// Fraction of the quest duration already elapsed. For example, `End - Begin` =
					// 60000 with 15000 ms left gives 1 - 0.25 = 0.75.
					double progress = (1 - (timeLeftMs / (quest.End.value - quest.Begin.value)));
                    progressSlider.value = (float)progress;
					// Below one second the text stays at "1s" instead of a formatted near-zero
					// time.
					if (timeLeftMs >= 1000d)
					{
						questTimer.text = Utils.FormatTimeSpan(timeSpan, true);
					}
					else
					{
						questTimer.text = "1s";
					}
                }
                else
                {
					progressSlider.gameObject.SetActive(false);
                    progressSlider.value = 0;
                }

				idleText.fontSharedMaterial = quest.Premium ? premiumMat : normalMat;
				questTimer.fontSharedMaterial = quest.Premium ? premiumTimerMat : normalTimerMat;
			} else {
				progressSlider.gameObject.SetActive(false);
			}
        }

        void TriggerQuestSlot()
        {
			// Taps are ignored while any slot is waiting for a `CompleteQuest` reply, or while a
			// view is busy.
			if (QuestSlotsControl.waitingForQuestComplete || !Game.instance.views.IsIdle())
            {
                return;
            }
			if (quest.Locked.value)
			{
				{
					// Quest slot pressed (unlock quest slot)
					PopupUtils.UnlockQuestSlotPopupShow();
				}
			}
			else
			{
				// A finished quest sets the shared wait flag and locks the gold display before
				// sending `CompleteQuest`; `OnCompleteQuest` clears the flag when the server
				// replies.
				if (quest.State == "done")
				{
					// Quest slot pressed (quest completed = loot)
					QuestSlotsControl.waitingForQuestComplete = true;
					Game.instance.playerHud.isGoldLocked = true;
					_command.onServerResponseEvent += OnCompleteQuest;
					_command.Send("command", "CompleteQuest", "quest", quest.Index);
				}
				else if (quest.State == "ack")
				{
					// Quest slot pressed (quest view after loot)
					ShopViewQuest();
				}
				else if (quest.Type.value != null)
				{
					// Quest slot pressed (quest completing = speedup)
					PopupUtils.PaySpeedupPopupShow(null, quest, () =>
					                               {
						long prediction = quest.instantGemCost;
						_command.Send("command", "FinishQuest", "quest", quest.Index, "gemsPrediction", prediction);															
					}, null, false);
				}
				else
				{
					// Quest slot pressed (quest to start)
					if (Game.instance.user.CanStartQuest())
					{
						ViewTavernPatron view = Game.instance.views.ViewCreate<ViewTavernPatron>();
						view.quest = quest;
						view.ViewShow();
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
					}
				}
			}
		}

		void OnCompleteQuest()
		{
			QuestSlotsControl.waitingForQuestComplete = false;
			// Removing the handler makes it run once per `CompleteQuest`, so a later `FinishQuest`
			// reply on the same command does not open the rewards view.
			_command.onServerResponseEvent -= OnCompleteQuest;
			// open rewards
            ShopViewQuest();
		}
		void ShopViewQuest()
		{
			ViewQuest view = Game.instance.views.ViewCreate<ViewQuest>();
			view.quest = quest;
			view.ViewShow();
		}
	}
}
