/*
 * Runs the quest result screen. Start builds a QuestResultMachine that the game scheduler ticks
 * through UpdateFsm, and the machine's states fill in this control's public fields and flags as
 * they advance. Button handlers either set flags for the machine or send the acknowledge, unequip
 * and heal commands. Start raises three player HUD counters and OnDestroy lowers them again. The
 * gems counter is lowered earlier, by whichever code sets activateHeal, so OnDestroy skips it in
 * that case. OnDestroy also spawns the reward particles once the screen closes.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Linq;
using Bellanor;

namespace Bellanor
{
	public class QuestResultControl : Control
	{
		public Image clickCatcher;
		public Button clickCatcherButton;
		public TMPro.TextMeshProUGUI titleText;
		public Material successMat;
		public Material failMat;
		public Material extraLootMat;
		public Image titleUnderlay;
		public Color titleUnderlaySuccess;
		public Color titleUnderlayFail;
		public Color titleUnderlayExtraLoot;
		public Transform successParticlesRoot;
		public Transform extraLootParticlesRoot;
		public TMPro.TextMeshProUGUI topText;
		public TMPro.TextMeshProUGUI topText2;
		public RectTransform rewardPanel;
		public RectTransform totalLootPanel;
		public TMPro.TextMeshProUGUI totalLootAmountText;
		public ImageLoader questLoot;
		public Image gemsImage;
		public ButtonController healAllButton;
		public ButtonControllerCurrencyConfirm healAllConfirm;
		public RectTransform healBanner;
		public TMPro.TextMeshProUGUI healDiscountText;
		public ButtonController continueButton;

		public RectTransform questersContent;
		public QuesterResultControl questerResultPrefab;
		public Animation anim;
		public AnimationClip slideBottom;
		public AnimationClip slideBottom2;
		public AnimationClip slideTop;

		// popups
		public PveProgressControl pveProgressPrefab;
		public RepairDetailControl repairDetailPrefab;
		public UnlockPvPSkillControl unlockPvpSkillPrefab;

		/// <summary>
		/// Created in Start. UpdateFsm ticks it only after its started flag is set.
		/// </summary>
		private QuestResultMachine _machine;

		public TextTweener gemsTweener { get; set; }
		public Quest quest { get; set; }
		public List<QuesterResultControl> questersList { get; set; }
		public bool skipAllAnims { get; set; }

		public long pveLootCount { get; set; }
		public bool isPvePrediction { get; set; }
		public bool isPveLootable { get; set; }

		public long lootAmount { get; set; }
		public string lootUid { get; set; }
		public string lootType { get; set; }

		public bool unlockPvPSkill { get; set; }
		public bool repair { get; set; }
		/// <summary>
		/// lootAll, skipRoll, acknowledged and repair are set in this class and never read in it.
		/// They are signals for other code to act on.
		/// </summary>
		public bool acknowledged { get; set; }
		public bool lootAll { get; set; }
		public bool skipRoll { get; set; }

		public bool activateHeal { get; set; }
		/// <summary>
		/// One command object is reused for every acknowledge, so OnAckowledgeQuest unsubscribes
		/// itself after the first response.
		/// </summary>
		private ServerCommand _ackCmd = new ServerCommand ();
		/// <summary>
		/// Makes the first "loot all" press on a fully rolled adventure or pve quest happen only
		/// once.
		/// </summary>
		private bool _hasLootedAll = false;

		public override bool CanGoBack ()
		{
			return false;
		}

		protected override void Start ()
		{
			base.Start ();

			// The machine must exist before the scheduler can call UpdateFsm, which dereferences
			// it.
			_machine = new QuestResultMachine ("QuestResult", this);
			Game.instance.gameScheduler.RegisterUpdate (UpdateFsm, Scheduler.Priority.Fsm);

			// Only story quests get a gems tweener and the reward panel. On other quest types
			// gemsTweener stays null, which QuestResultGold checks for.
			if (quest.Type == "story") {
				gemsTweener = new TextTweener (topText, 0, null, formatGems);
				rewardPanel.gameObject.SetActive (true);
				gemsImage.gameObject.SetActive (true);
			}

			topText2.text = string.Empty;

			healAllButton.title = Game.instance.text.GetText ("heal_all");
			healAllButton.onClick.AddListener (OnHealAll);

			// The constant is a fraction, so 0.25 is shown as "-25%".
			healDiscountText.text = string.Format ("-{0}%", Game.instance.data.constants.questHealAllDiscount * 100);


			// Offers "collect" when the quest is pve, or an adventure with at least one survivor.
			// Every other case shows "continue".
			if (quest.Type == "pve" || (quest.Type == "adventure" && quest.Status.Count(x => x.alive) > 0)) {
				continueButton.text = Game.instance.text.GetText ("call_to_action_collect");
			}
			else {
				continueButton.text = Game.instance.text.GetText ("continue");
			}
			continueButton.onClick.AddListener (OnContinue);

			clickCatcherButton.onClick.AddListener (OnClickCatcher);

			Game.instance.soundManager.PlaySound (eSoundId.eSFX_CardListOpen);

			// These counters are balanced in OnDestroy. showGemsMode may instead be lowered by the
			// code that sets activateHeal.
			Game.instance.playerHud.shortMenu++;
			Game.instance.playerHud.showGoldMode++;
			Game.instance.playerHud.showGemsMode++;
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			Game.instance.gameScheduler.UnregisterUpdate (UpdateFsm);
			clickCatcherButton.onClick.RemoveListener (OnClickCatcher);
			healAllButton.onClick.RemoveListener(OnHealAll);
			continueButton.onClick.RemoveListener (OnContinue);

			_ackCmd.onServerResponseEvent -= OnAckowledgeQuest;

			ViewQuest vquest = Game.instance.views.GetView<ViewQuest> ();
			if (vquest != null) {
				vquest.ViewClose ();
			}

			if (quest != null) {
				if (quest.Type == "story") {
					// A story quest with any dead quester has its loot amount zeroed, so no reward
					// particles fly for it below.
					if (quest.Status.Count(x => x.alive ) != quest.Status.Count) {
						lootAmount = 0;
					}
				}
				quest.Reset ();
			}

			Game.instance.playerHud.shortMenu--;
			Game.instance.playerHud.showGoldMode--;
			// When activateHeal is true, showGemsMode was already decremented at the time the flag
			// was set.
			if (!activateHeal) {
				Game.instance.playerHud.showGemsMode--;
			}

			// The total loot particles start from the total loot panel. Then each quester whose
			// second loot entry was selected adds its own particles from its reward slot. Item
			// rewards pass the item control's sprite; other types pass null.
			if (lootAmount > 0) {
				SpawnParticles (lootType, lootUid, lootAmount, totalLootPanel, null);

				foreach (QuesterResultControl qrc in questersList) {
					if (qrc.status.loot.Count == 2 && qrc.status.loot [1].selected) {
						SpawnParticles (qrc.status.loot [1].type, qrc.status.loot [1].rewardUid, qrc.status.loot [1].amount, qrc.rewardContent, qrc.status.loot [1].type != "item" ? null : qrc.itemControl.spriteItemImage.GetTargetSprite ());
					}
				}
			}
		}

		public void TweenGold (float duration)
		{
			// Only a story quest where every quester survived animates the gems counter. It tweens
			// from 0 to the first quester's first loot amount. In every other case the method does
			// nothing.
			if (quest.Type == "story") {
				bool isQuestSuccess = quest.Status.Count(x => x.alive) == quest.Status.Count;

				if (isQuestSuccess) {
					gemsTweener.TweenTo (quest.Status [0].loot [0].amount, 1, TweenerEasing.Linear);
				}
			}
		}

		private void UpdateFsm ()
		{
			if (_machine.started) {
				_machine.Update ();
			}
		}

		private void OnContinue ()
		{
			// For adventure and pve quests, repeated presses step through the result. If any
			// quester lacks a second loot entry, the quest is acknowledged at once. Otherwise the
			// first press with a survivor sets lootAll. Later presses set skipRoll while the
			// machine is not idle, and acknowledge once it is idle. For example, three questers
			// with two entries each and one survivor: the first press loots all, a press during
			// the roll skips it, and a press after that acknowledges.
			if (quest.Type == "adventure" || quest.Type == "pve") {

				var aliveCount = quest.Status.Count (x => x.alive);

				var notAllLooted = !(quest.Status.Count (x => x.loot.Count == 2) == quest.Status.Count);

				if (notAllLooted) {
					AcknowledgeQuest ();
				} else if (!_hasLootedAll && aliveCount > 0) {
					_hasLootedAll = true;
					lootAll = true;
				} else if (!_machine.InIn<QuestResultIdle> ()) {
					skipRoll = true;
				} else {
					AcknowledgeQuest ();
				}
			} else {
				AcknowledgeQuest ();
			}
		}

		private void AcknowledgeQuest ()
		{
			// For pve quests, pveLootCount sums every quester's first loot amount.
			pveLootCount = 0;
			if (quest.Type == "pve") {
				foreach (QuesterResultControl qrc in questersList) {
					if (qrc.status.loot.Count > 0) {
						pveLootCount += qrc.status.loot [0].amount;
					}
				}
			}
			// isPvePrediction is cleared only in OnAckowledgeQuest, which is subscribed only on
			// the repair path.
			isPvePrediction = true;
			isPveLootable = Quest.IsPveLootable (quest);

			unlockPvPSkill = quest.Type == "story" && quest.Status.Count(x => x.alive) == quest.Status.Count;

			// When the party has broken items, a popup asks first. Repair subscribes for the
			// server response, acknowledges and sets repair. Discard sends unequips for the broken
			// slots before the acknowledge and then sets acknowledged.
			if (quest.hasBrokenItems) {
				string repairText = Game.instance.text.GetText ("repair");
				AlertPopupControl.Config aconfig = new AlertPopupControl.Config ();
				aconfig.isFullscreen = false;
				aconfig.ignoreBlur = true;
				aconfig.topImage = string.Empty;
				aconfig.title = string.Format ("{0}?", repairText);
				aconfig.button1 = new AlertPopupControl.Button ();
				aconfig.button1.mode = AlertPopupControl.Button.Mode.Positive;
				aconfig.button1.text = repairText;
				aconfig.button1.action = delegate {
					isPveLootable = Quest.IsPveLootable (quest);
					_ackCmd.onServerResponseEvent += OnAckowledgeQuest;
					SendAcknowledge();
					repair = true;
				};
				aconfig.button2 = new AlertPopupControl.Button ();
				aconfig.button2.mode = AlertPopupControl.Button.Mode.Negative;
				aconfig.button2.text = Game.instance.text.GetText ("discard");
				aconfig.button2.action = delegate {
					isPveLootable = Quest.IsPveLootable (quest);
					SendUnequips();
					SendAcknowledge();
					acknowledged = true;
				};
				aconfig.prefab = repairDetailPrefab;
				aconfig.prefabData = quest;

				AlertPopupControl.Show (aconfig);
			} else {
				SendAcknowledge();
				acknowledged = true;
			}
		}

		private void SendAcknowledge()
		{
			_ackCmd.Send ("command", "AcknowledgeQuest", "quest", quest.Index);
		}

		private void OnAckowledgeQuest ()
		{
			_ackCmd.onServerResponseEvent -= OnAckowledgeQuest;
			isPvePrediction = false;
		}

		private void SendUnequips ()
		{
			// Builds one hero/equip entry for each broken equipment slot across all party members
			// and sends them in a single UnequipHeroes command.
			var heroes = new List<Dictionary<string, object>>();
			foreach (var member in quest.Party) {
				Customer c = Game.instance.user.FindCustomerByUid (member);

				foreach (var item in c.equipments) {
					if (item.Value != null && item.Value.broken == true) {
						heroes.Add (new Dictionary<string, object> {
							{"hero", c.Uid },
							{"equip", c.GetEquipmentType(item.Key) }
						});
					}
				}
			}

			Game.instance.ServerSend ("command", "UnequipHeroes", "heroes", heroes);
		}



		public void OnExit ()
		{
			Game.instance.soundManager.PlaySound (eSoundId.eSFX_MenuClose);

			ViewQuest vquest = Game.instance.views.GetView<ViewQuest> ();
			if (vquest != null) {
				vquest.ViewClose ();
			}
		}

		public void SpawnParticles (string type, string uid, long amount, RectTransform rectPosition, Sprite sprite)
		{
			try {
				// A lootable pve reward spawns no particles. An expired one is shown as coins.
				// Because of that, the later pve check in the items branch is never reached, and
				// that branch effectively serves bpf.
				if (type == "pve" && isPveLootable) {
					return;
				}
				if (type == "gold" || (type == "pve" && !isPveLootable)) {
					Game.instance.fxManager.CoinsFxToCoinsTarget (rectPosition.transform.position, WindowManager.instance.stacksManager.fullscreenStack.baseCamera);
				} else if (type == "gems") {
					Game.instance.fxManager.GemsFxToGemsTarget ((int)amount, rectPosition.transform.position, WindowManager.instance.stacksManager.fullscreenStack.baseCamera);
				} else if (type == "bpf" || type == "pve") {
					Game.instance.fxManager.ItemsFxToStorageTarget ((int)amount, questLoot.GetComponent<Image> ().sprite, rectPosition.transform.position, WindowManager.instance.stacksManager.fullscreenStack.baseCamera);
				} else if (type == "item") {
					// Item rewards need the inventory item to exist. "si" items use the quest loot
					// icon. Other items fly only when a sprite was passed in.
					InventoryItem item = Game.instance.user.FindInventoryItemByUid (uid);

					if (item != null) {
						if (item.itemData.type == "si") {
							Game.instance.fxManager.StoreSI (item, questLoot.GetComponent<Image>().sprite, rectPosition.transform, amount);
						} else if (sprite != null) {
							Game.instance.fxManager.StoreItem (rectPosition, sprite);
						}
					}
				} 			
			} catch (System.Exception ) {
				
			}
		}

		public void ApplySpecialLootEffects ()
		{
			// Only the first alive quester whose second loot entry is selected decides the effect,
			// because the loop breaks after that quester.
			bool xpBoost = false;
			bool heal = false;
			bool repair = false;
			foreach (QuesterResultControl qrc in questersList) {
				if (qrc.status.alive && qrc.status.loot.Count == 2 && qrc.status.loot [1].selected) {
					switch (qrc.status.loot [1].type) {
					case "xp_double":
						xpBoost = true;
						break;
					case "heal_all":
						heal = true;
						break;
					case "repair_all":
						repair = true;
						break;
					}

					break;
				}
			}

			// Builds a per-hero update, applies it locally with UpdateFrom and predicts the result
			// before the server confirms it. Heal clears the injury and quest timers. Repair
			// clears the broken flag on each equipment key.
			if (xpBoost || heal || repair) {
				foreach (QuesterResultControl qrc in questersList) {
					Dictionary<string, object> predictionData = new Dictionary<string, object> ();
					if (heal) {
						predictionData.Add ("inj", false);
						predictionData.Add ("questAt", 0);
						predictionData.Add ("secondsToQuest", 0);
					}

					if (repair) {
						predictionData.Add ("wp", new Dictionary<string, object> {{ "b", false }});
						predictionData.Add ("bd", new Dictionary<string, object> {{ "b", false }});
						predictionData.Add ("ht", new Dictionary<string, object> {{ "b", false }});
						predictionData.Add ("gv", new Dictionary<string, object> {{ "b", false }});
						predictionData.Add ("bt", new Dictionary<string, object> {{ "b", false }});
						predictionData.Add ("us", new Dictionary<string, object> {{ "b", false }});
						predictionData.Add ("jw", new Dictionary<string, object> {{ "b", false }});
					}

					if (xpBoost) {
						long xp = qrc.hero.Xp + qrc.status.xp;
						int evaluated = qrc.hero.EvaluateLevelUpCountFromXp (xp);

						// The predicted level is capped at maxLevel. A hero already above the cap
						// keeps its level. For example, level 18 with 5 level-ups and a cap of 20
						// predicts 20, while level 22 with a cap of 20 stays 22.
						if (qrc.hero.Level + evaluated > qrc.hero.maxLevel) {
							if (qrc.hero.Level > qrc.hero.maxLevel) {
								predictionData.Add ("level", qrc.hero.Level);
							}
							else {
								predictionData.Add ("level", qrc.hero.maxLevel);
							}
						}
						else {
							predictionData.Add ("level", qrc.hero.Level + evaluated);
						}
					}

					qrc.hero.UpdateFrom (predictionData);
				}
			}

			// Without a heal reward, any hero still not ready turns on the heal offer, and the
			// gems HUD counter is lowered as that offer requires.
			if (!heal) {
				if (questersList.Any (x => x.hero.IsReady != true)) {
					activateHeal = true;
					Game.instance.playerHud.showGemsMode--;
				}
			}
		}

		private string formatGems (double value)
		{
			// Zero or negative values show "x0". Positive values are rounded and abbreviated.
			return string.Format ("x{0}", value > 0 ? Utils.abreviateNumber (Utils.RealRound (System.Convert.ToSingle (value))) : "0");
		}

		private void OnClickCatcher ()
		{
			skipRoll = true;
			if (!skipAllAnims) {
				// Jumps both slide animations to their end by setting time to length. The machine
				// states waiting on anim.isPlaying then move on, and every quester is told to skip
				// its animations too.
				_machine.anim [_machine.Context.slideTop.name].time = _machine.anim [_machine.Context.slideTop.name].length;
				_machine.anim [_machine.Context.slideBottom.name].time = _machine.anim [_machine.Context.slideBottom.name].length;
				skipAllAnims = true;
				foreach (QuesterResultControl qrc in questersList) {
					qrc.skipAllAnims = true;
				}
			}

			// The catcher hides itself, so the first click is the only one it handles.
			clickCatcher.gameObject.SetActive (false);
		}

		private void OnHealAll ()
		{
			// The total is the sum of each hero's discounted heal cost, and it is sent to the
			// server as the gems prediction once the player confirms.
			long gemsCost = 0;
			foreach (var qrc in questersList){
				if (qrc.hero != null) {
					gemsCost += qrc.hero.healDiscountedGemCost;	
				}
			}

			StartStatusBlinking ();
			healAllConfirm.Activate (ButtonControllerCurrencyConfirm.Type.Gems, gemsCost, () => {
				healAllButton.interactable = false;
				Game.instance.ServerSend("command", "ResetAllHeroesCooldown", "quest", quest.Index, "gemsPrediction", gemsCost);
			});
		}

		private void StartStatusBlinking ()
		{
			foreach (var qrc in questersList) {
				if (qrc.hero != null) {
					if (!qrc.hero.IsReady) {
						qrc.StartStatusBlinking ();
					}
				}
			}

			// Each cancel stops the blinking, and StopStatusBlinking removes this listener so
			// repeated opens don't stack handlers.
			healAllConfirm.cancelButton.onClick.AddListener (StopStatusBlinking);
		}

		private void StopStatusBlinking ()
		{
			foreach (var qrc in questersList) {
				if (qrc.hero != null) {
					qrc.StopStatusBlinking ();
				}
			}

			healAllConfirm.cancelButton.onClick.RemoveListener (StopStatusBlinking);
		}

		private void Update ()
		{
			// Recomputed every frame so the heal button hides once the heroes no longer cost gems.
			// It only shows after activateHeal has been set.
			long gemsCost = 0;
			foreach (var qrc in questersList){
				if (qrc.hero != null) {
					gemsCost += qrc.hero.healDiscountedGemCost;	
				}
			}

			healAllButton.gameObject.SetActive (gemsCost > 0 && activateHeal == true);
			healBanner.gameObject.SetActive (gemsCost > 0 && activateHeal == true);

			healAllButton.text = Utils.FormatNumber (gemsCost, ',');

			continueButton.interactable = Game.instance.user.CanCompleteQuest;
		}
	}
}
