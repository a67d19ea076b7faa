/*
 * Builds and shows the game's modal popups. Each static method fills in an
 * AlertPopupControl.Config or EventPopupControl.Config from its arguments, the localized text in
 * Game.instance.text and the player state in Game.instance.user, then passes it to the matching
 * Show call and returns the created control. Button actions and exit callbacks are closures that
 * run later, when the player acts. Some of them send server commands, chain into another popup,
 * move the game to the chest state, or undo counters raised when the popup opened. The only shared
 * state is the static refill counter and the HUD and user objects reached through Game.instance.
 */
using System;
using System.Linq;
using UnityEngine;
using Hashtable = System.Collections.Hashtable;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class PopupUtils
	{
		/// <summary>
		/// Goes up by one each time the energy refill popup is shown, and down by one when that
		/// popup exits or its gems button runs, so other code can check whether a refill popup is
		/// open.
		/// </summary>
		public static long energyRefillRef = 0;

		// popup to show when we need more gems to complete an offer
		public static AlertPopupControl MissingGemsShow(bool ignoreUnselect = false)
		{
			// A system alert that ignores blur; the caller decides whether unselect is ignored.
			// Its single positive button opens a plain Ok popup with a fixed message.
			var config = new AlertPopupControl.Config();
			config.isSystem = true;
			config.ignoreBlur = true;
			config.ignoreUnselect = ignoreUnselect;
			config.topImage = "offer4";
			config.title = Game.instance.text.GetText("missing_gems_title");
			config.body = Game.instance.text.GetText("missing_gems_message");
			config.button2 = new AlertPopupControl.Button();
			config.button2.mode = AlertPopupControl.Button.Mode.Positive;
			config.button2.text = Game.instance.text.GetText("missing_gems_button");
			config.button2.action = delegate
			{
				// A literal message string, shown as is rather than looked up by text key.
				var missingGemsMessage = "锦鲤活动火热进行。快来参与吧！";
				OkPopupShow(String.Empty, missingGemsMessage);
			};
			// Sets a static flag on the gem package filter control before the popup appears.
			// Nothing in this method clears it, so it stays set after the popup closes.
			GemPackageFiltersControl.ForceFilterGems = true;
			return AlertPopupControl.Show(config);
		}

		// Ok popup
		public static AlertPopupControl OkPopupShow(
			string title,
			string description,
			Action onExit = null,
			bool isSystem = false,
			bool showExit = true,
			bool canExit = true,
			bool ignoreBlur = false,
			bool isFullscreen = false,
			string confirmText = null,
			string middleImage = null,
			bool useBannerImage = true
		)
		{
			var config = new AlertPopupControl.Config();
			config.isSystem = isSystem;
			config.title = title;
			config.ignoreBlur = ignoreBlur;
			config.isFullscreen = isFullscreen;
			// A middle image switches the layout: the description moves to the right-hand body
			// beside the image. Without an image it fills the normal body.
			if (string.IsNullOrEmpty(middleImage))
			{
				config.body = description;
			}
			else
			{
				config.middleRightBody = description;
				config.middleLeftImage = middleImage;
			}
			// When the banner is wanted, topImage keeps the Config default. When it is not, it is
			// set to empty to suppress it.
			if (!useBannerImage)
			{
				config.topImage = string.Empty;
			}
			config.onExit = onExit;
			config.showExit = showExit;
			config.canExit = canExit;
			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Positive;
			// With no game data loaded, the label falls back to the literal "Ok" instead of
			// calling the text lookup. A non-empty confirmText overrides both cases.
			if (Game.instance.data == null)
			{ 
				config.button1.text = string.IsNullOrEmpty(confirmText) ? "Ok" : confirmText;
			}
			else
			{
				config.button1.text = string.IsNullOrEmpty(confirmText) ? Game.instance.text.GetText("ok") : confirmText;
			}
			return AlertPopupControl.Show(config);
		}

		// Ok Cancel popup
		public static AlertPopupControl OkCancelPopupShow(
			string title,
			string description,
			System.Action onOk,
			System.Action onCancel,
			bool isSystem = false,
			bool showExit = true,
			bool canExit = true,
			bool ignoreBlur = false,
			bool isFullscreen = false
		)
		{
			var config = new AlertPopupControl.Config();
			config.isSystem = isSystem;
			config.title = title;
			config.body = description;
			// Closing the popup counts as cancelling, so onCancel runs from both the exit path and
			// the negative button. Both callbacks are called directly, so callers pass non-null
			// actions.
			config.onExit = () => onCancel();
			config.showExit = showExit;
			config.canExit = canExit;
			config.ignoreBlur = ignoreBlur;
			config.isFullscreen = isFullscreen;
			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Positive;
			// When game data is missing, both button labels use literal English text, the same way
			// OkPopupShow does.
			if (Game.instance.data == null)
			{
				config.button1.text = "Ok";
			}
			else
			{
				config.button1.text = Game.instance.text.GetText("ok");
			}
			config.button1.action = () => onOk();
			config.button2 = new AlertPopupControl.Button();
			config.button2.mode = AlertPopupControl.Button.Mode.Negative;
			if (Game.instance.data == null)
			{
				config.button2.text = "Cancel";
			}
			else
			{
				config.button2.text = Game.instance.text.GetText("cancel");
			}
			config.button2.action = () => onCancel();
			return AlertPopupControl.Show(config);
		}

		// confirm gems/jewels popup
		public static AlertPopupControl ConfirmGemsPopupShow(
			string title,
			string description,
			long gems,
			System.Action onGems,
			System.Action update = null,
			bool ignoreBlur = false
		)
		{
			// Shows one gems button whose cost is both stored for the control and shown as text
			// with comma grouping, for example 12500 becomes "12,500". The optional update
			// callback is passed through to the config unchanged.
			var config = new AlertPopupControl.Config();
			config.isFullscreen = false;
			config.ignoreBlur = ignoreBlur;
			config.title = title;
			config.body = description;
			config.update = update;
			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Gems;
			config.button1.gemsCost = gems;
			config.button1.text = Utils.FormatNumber(gems, ',');
			config.button1.action = () => onGems();
			return AlertPopupControl.Show(config);
		}

		// confirm gold/jewels popup
		public static AlertPopupControl GoldOrGemsPopupShow(
			string title,
			string description,
			long gold,
			long gems,
			System.Action onGold,
			System.Action onGems,
			System.Action update = null,
			bool ignoreBlur = false
		)
		{
			var config = new AlertPopupControl.Config();
			config.isFullscreen = false;
			config.ignoreBlur = ignoreBlur;
			config.title = title;
			config.body = description;
			config.update = update;
			config.button1 = new AlertPopupControl.Button();
			// The gold price is shortened with abreviateNumber while the gem price keeps the full
			// comma-grouped form, so the two buttons format their numbers differently.
			config.button1.mode = AlertPopupControl.Button.Mode.Gold;
			config.button1.goldCost = gold;
			config.button1.text = Utils.abreviateNumber(gold);
			config.button1.action = () => onGold();
			config.button2 = new AlertPopupControl.Button();
			config.button2.mode = AlertPopupControl.Button.Mode.Gems;
			config.button2.gemsCost = gems;
			config.button2.text = Utils.FormatNumber(gems, ',');
			config.button2.action = () => onGems();
			return AlertPopupControl.Show(config);
		}

		// confirm popup
		public static AlertPopupControl ConfirmPopupShow(
			string title,
			string description,
			string confirmText,
			string cancelText,
			System.Action onConfirm,
			System.Action update = null,
			bool isFullscreen = false,
			bool ignoreBlur = false,
			bool ignoreUnselect = false,
			string topImage = null
		)
		{
			// The confirm button always uses the caller's text. The cancel button falls back to
			// the localized "cancel" when cancelText is null or empty, and it has no action of its
			// own.
			var config = new AlertPopupControl.Config();
			config.isFullscreen = isFullscreen;
			config.ignoreBlur = ignoreBlur;
			config.ignoreUnselect = ignoreUnselect;
			config.title = title;
			config.body = description;
			config.update = update;
			config.topImage = topImage;
			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Positive;
			config.button1.text = confirmText;
			config.button1.action = () => onConfirm();
			config.button2 = new AlertPopupControl.Button();
			config.button2.mode = AlertPopupControl.Button.Mode.Negative;
			config.button2.text = string.IsNullOrEmpty(cancelText) ? Game.instance.text.GetText("cancel") : cancelText;
			return AlertPopupControl.Show(config);
		}
		
		// speed up popup
        public static AlertPopupControl PaySpeedupPopupShow(Slot slot, Quest quest, System.Action onFinish,
            System.Action onConfirmCancel, bool ignoreUnselect)
        {
            // Speed-up popup for either a crafting slot or a quest. The slot takes priority when
            // both are given. It runs fullscreen with a progress bar, and a live update callback
            // keeps the bar, the time text and the gem price in step with the timer.
            var config = new AlertPopupControl.Config();
            config.isFullscreen = true;
            config.ignoreBlur = false;
            config.useProgress = true;
            config.ignoreUnselect = ignoreUnselect;
            // Only the slot path gets a negative (cancel craft) button. A quest shows just the
            // gems button, so button1 stays null on that path.
            if (slot != null)
            {
                config.button1 = new AlertPopupControl.Button();
                config.button1.mode = AlertPopupControl.Button.Mode.Negative;

            }
            config.button2 = new AlertPopupControl.Button();
            config.button2.mode = AlertPopupControl.Button.Mode.Gems;
            if (slot != null)
            {
                // The slot type string picks the title, cancel label and top image. An item uses
                // its uid as the image, a module uses the module's asset name, and a fusion sets
                // no top image. Any other type leaves these fields unset.
                if (slot.Type == "item")
                {
                    config.topImage = slot.Uid;
                    config.title = Game.instance.text.GetText("speed_up_item");
                    config.button1.text = Game.instance.text.GetText("slot_cancel_item");
                }
                else if (slot.Type == "module")
                {
                    var module = Game.instance.user.FindModuleById(slot.Uid);
                    config.topImage = Module.GetAssetName(module.Data);
                    config.title = Game.instance.text.GetText("speed_up_module");
                    config.button1.text = Game.instance.text.GetText("slot_cancel_module");
                }
                else if (slot.Type == "fusion")
                {
                    config.title = Game.instance.text.GetText("speed_up_fusion");
                    config.button1.text = Game.instance.text.GetText("slot_cancel_fusion");
                }
                // Cancelling is allowed only while the user is able to cancel a craft. The update
                // callback rechecks this as things change.
                bool canCancelCraft = Game.instance.user.CanCancelCraft();
                config.button1.interactable = canCancelCraft;
                config.button1.action = () =>
                {
                    string cancelText = string.Empty;
                    if (slot != null)
                    {
                        if (slot.Type == "item")
                        {
                            cancelText = Game.instance.text.GetText("slot_cancel_item");
                        }
                        else if (slot.Type == "module")
                        {
                            cancelText = Game.instance.text.GetText("slot_cancel_module");
                        }
                        else if (slot.Type == "fusion")
                        {
                            cancelText = Game.instance.text.GetText("slot_cancel_fusion");
                        }
                    }
                    else if (quest != null)
                    {
                        cancelText = Game.instance.text.GetText("slot_cancel_quest");
                    }

					// Cancelling asks for confirmation first. The body is formatted with the loss
					// percentage: 100 for a fusion slot, 50 for anything else. The confirm popup
					// ignores unselect only for module and fusion slots.
					PopupUtils.ConfirmPopupShow(
						cancelText,
						string.Format(Game.instance.text.GetText("slot_cancel"), slot != null && slot.Type == "fusion" ? 100 : 50),
						Game.instance.text.GetText("yes"),
						Game.instance.text.GetText("no"),
						() => onConfirmCancel(),
						() => {
							// The confirm popup's update callback closes it on its own if the slot
							// or quest finishes while the player is still deciding.
							if(slot != null && slot.Done)
							{
								WindowManager.instance.RemovePopupWindow();
							}
							else if(quest != null && quest.State == "done")
							{
								WindowManager.instance.RemovePopupWindow();
							}
						},
						false, 
						false, 
						(slot != null && (slot.Type == "module" || slot.Type == "fusion")),
                        null
					);
                };
            }
            else if (quest != null)
            {
                // The top image comes from the first party member. For an empty party heroTeam is
                // null, and story quests fall back to the adventure icon.
                var heroTeam = quest.Party.Count > 0 ? Game.instance.user.FindCustomerByUid(quest.Party[0]) : null;
                if (quest.Type == "story" && heroTeam != null)
                {
                    config.topImage = heroTeam.headTextureName;
                }
                else
                {
                    config.topImage = "icon_adventure";
                }
                config.title = Game.instance.text.GetText("speed_up_quest");
            }
            // The gems button's availability is set once here. The update callback refreshes it
            // only on the slot paths, not for quests.
            config.button2.interactable = Game.instance.user.CanPayWithGems();
            config.updateObj = (alert) =>
            {
                if (slot != null)
                {
                    // The progress bar and text are shown only once the timer has an end time or
                    // the slot is already done.
                    alert.progressBar.gameObject.SetActive(slot.Done || slot.End.value > 0);
                    alert.progressText.gameObject.SetActive(slot.Done || slot.End.value > 0);
                    // A finished slot closes both the fullscreen window and this popup, so the
                    // player never sees a completed timer.
                    if (slot.Done)
                    {
                        WindowManager.instance.RemoveCurrentFullScreenWindow();
                        WindowManager.instance.RemovePopupWindow();
                    }
                    else if (slot.PausedAt > 0)
                    {
                        alert.progressText.text = Game.instance.text.GetText("paused");
                        // A paused slot freezes its remaining time at End minus PausedAt. For
                        // example, Begin 0, End 60000 and PausedAt 45000 leave 15000 ms, so
                        // progress is 1 - 15000/60000 = 0.75.
                        TimeSpan diff = TimeSpan.FromMilliseconds(slot.End - slot.PausedAt);
                        var milSecsLeft = diff.TotalMilliseconds;
                        var prog = 1 - (milSecsLeft / (slot.End.value - slot.Begin.value));
                        alert.progressBar.value = (float)prog;
                        var gemsCosts = slot.instantGemCost;
                        alert.gemsButton.text = Utils.FormatNumber(gemsCosts, ',');
                        alert.gemsButton.buttonText.ForceMeshUpdate();
                        alert.gemsButton.interactable = !slot.isWaitingForServer && Game.instance.user.CanPayWithGems();
                        alert.negativeButton.interactable = !slot.isWaitingForServer && Game.instance.user.CanCancelCraft();
                        // The stored gemsCost is rewritten each time, so the gems button charges
                        // the current instant price and not the one captured when the popup
                        // opened.
                        alert.config.button2.gemsCost = gemsCosts;
                    }
                    else if (slot.End.value > 0)
                    {
                        // While the slot is not waiting on the server, remaining time is measured
                        // from the local completion time against the clock. Once that goes
                        // negative the text is clamped to "0s".
                        if (!slot.isWaitingForServer)
                        {
                            var diff = slot.LocalCompleteAt.Get() - DateTime.Now;
                            var milSecsLeft = diff.TotalMilliseconds;
                            var prog = 1 - (milSecsLeft / (slot.End.value - slot.Begin.value));
                            alert.progressBar.value = (float)prog;
                            if (milSecsLeft > 0)
                            {
                                alert.progressText.text = Utils.FormatTimeSpan(diff, true);
                            }
                            else
                            {
                                alert.progressText.text = "0s";
                            }
                        }
                        else
                        {
                            // While a server reply is pending, the text shows the full duration
                            // (End minus Begin) and the bar resets to 0. Both buttons are then
                            // disabled by the isWaitingForServer checks below.
                            TimeSpan diff = TimeSpan.FromMilliseconds(slot.End - slot.Begin);
                            alert.progressText.text = Utils.FormatTimeSpan(diff, true);

                            alert.progressBar.value = 0f;
                        }
                        var gemsCosts = slot.instantGemCost;
                        alert.gemsButton.text = Utils.FormatNumber(gemsCosts, ',');
                        alert.gemsButton.buttonText.ForceMeshUpdate();
                        alert.gemsButton.interactable = !slot.isWaitingForServer && Game.instance.user.CanPayWithGems();
                        alert.negativeButton.interactable = !slot.isWaitingForServer && Game.instance.user.CanCancelCraft();
                        alert.config.button2.gemsCost = gemsCosts;
                    }
                }
                else if (quest != null)
                {
                    alert.progressBar.gameObject.SetActive(quest.State == "done" || quest.End.value > 0);
                    alert.progressText.gameObject.SetActive(quest.State == "done" || quest.End.value > 0);
                    if (quest.State == "done")
                    {
                        WindowManager.instance.RemoveCurrentFullScreenWindow();
                        WindowManager.instance.RemovePopupWindow();
                    }
                    else if (quest.End.value > 0)
                    {
                        var diff = quest.LocalCompleteAt.Get() - DateTime.Now;
                        var milSecsLeft = diff.TotalMilliseconds;
                        var prog = 1 - (milSecsLeft / (quest.End.value - quest.Begin.value));
                        alert.progressBar.value = (float)prog;
                        alert.progressText.text = Utils.FormatTimeSpan(diff, true);

                        // With a free speed-up active the price is 0 and the label reads "free".
                        // The button is also renamed, so other code can find it by the name
                        // "FreeGemsButton".
                        var gemsCosts = Game.instance.user.FreeSpeedUp ? 0 : quest.instantGemCost;
                        alert.gemsButton.text = Utils.FormatNumber(gemsCosts, ',');
                        if (Game.instance.user.FreeSpeedUp)
                        {
                            alert.gemsButton.text = Game.instance.text.GetText("free");
                            alert.gemsButton.name = "FreeGemsButton";
                        }
                        alert.gemsButton.buttonText.ForceMeshUpdate();
                        alert.config.button2.gemsCost = gemsCosts;
                    }
                }
            };
            // The gems button only fires onFinish. The actual speed-up belongs to the caller.
            config.button2.action = () => Utils.Fire(onFinish);
            return AlertPopupControl.Show(config);
        }

		// energy refill popup
		public static AlertPopupControl EnergyRefillPopupShow(System.Action onConfirm)
		{
			var config = new AlertPopupControl.Config();
			config.topImage = "icon_energy";
			config.title = Game.instance.text.GetText("refill_energy_title");
			config.body = Game.instance.text.GetText("refill_energy");
			config.isFullscreen = false;
			// Blur is skipped when some UI layer is already current, which avoids adding a second
			// blur over an open window.
			config.ignoreBlur = WindowManager.instance.stacksManager.currentLayer != WindowStacksManager.UILayer.None;
			config.onExit = () => energyRefillRef--;
			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Negative;
			config.button1.text = Game.instance.text.GetText("cancel");
			config.button2 = new AlertPopupControl.Button();
			config.button2.mode = AlertPopupControl.Button.Mode.Gems;
			// Paying plays an energy effect from the pointer position toward the energy target,
			// then fires onConfirm and lowers the refill counter.
			config.button2.action = delegate 
			{ 
				var camera = WindowManager.instance.stacksManager.fullscreenStack.baseCanvas.worldCamera;
				// The modifier value is unboxed as long before narrowing to int, because an unbox
				// must match the stored type exactly. The amount is the missing energy, for
				// example capacity 100 minus energy 40 gives 60.
				Game.instance.fxManager.EnergyFxToTarget((int)(long)Game.instance.user.Modifier.value["energy_capacity"] - (int)Game.instance.user.Energy, camera.ScreenToWorldPoint(Input.mousePosition), camera);
				Utils.Fire(onConfirm);
				energyRefillRef--;
			};
			config.button2.gemsCost = Game.instance.user.RefillEnergyCost;
			config.button2.text = Utils.FormatNumber(Game.instance.user.RefillEnergyCost, ',');
			// The counter goes up before Show, pairing with the decrements in onExit and in the
			// gems action.
			energyRefillRef++;
			return AlertPopupControl.Show(config);
		}

		// unlock crafting slot
		public static AlertPopupControl UnlockCraftingSlotPopupShow(
            System.Action onUnlocked = null
        )
		{
			// The number of unlocked slots is also the index of the next slot to unlock. With 3
			// unlocked, slot data comes from FindCraftSlot(3), the title shows 4, and the unlock
			// listener attaches to Slots[3].
			var sUnlockCount = Game.instance.user.Slots.Count(x => !x.Locked);
			var slotData = Game.instance.data.FindCraftSlot(sUnlockCount);

			// shortMenu goes up while this popup is open. Each button action and onExit lowers it
			// again, so every way out of the popup has to keep that pairing.
			Game.instance.playerHud.shortMenu++;
			var config = new AlertPopupControl.Config();
			config.isFullscreen = false;
			config.topImage = "icon_crafting";
			config.topImageShadow = true;
			config.title = string.Format(Game.instance.text.GetText("slot_add_craft"), Utils.FormatNumber(sUnlockCount + 1, ','));
			config.body = Game.instance.text.GetText("slot_add_craft_description");
			config.buttonMiddleText = Game.instance.text.GetText("or");

			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.GoldAdvanced;
			config.button1.goldCost = slotData.gold;
			config.button1.text = Utils.abreviateNumber(slotData.gold);
			// Gold unlock is enabled only when the player has reached the slot's required level
			// and the forced-unlock flag is off. With the flag on, gold is disabled and the gems
			// option below becomes free.
			config.button1.interactable = Game.instance.user.Level >= slotData.level ? !Game.instance.user.ForceCanUnlockCraftingSlot : false;
			config.button1.action = delegate
			{
				Game.instance.playerHud.shortMenu--;
				Game.instance.ServerSend(
					"command", "UnlockNextSlot",
					"useGems", false,
					"gemsPrediction", 0,
					"kind", "slots"
				);
				// onUnlocked does not fire right away. It waits until the next slot's Locked value
				// changes, which happens once the server has applied UnlockNextSlot.
				if(onUnlocked != null)
				{
					Game.instance.user.Slots[sUnlockCount].Locked.onChange += (object sender, CallbackArg e) => {
						Utils.Fire(onUnlocked);
					};
				}
			};

			// A disabled gold button shows the unlock level instead, using a level badge image and
			// the required level as its text.
			if (!config.button1.interactable)
			{
				config.button1.title = Game.instance.text.GetText("slot_unlock_at");
				config.button1.customImage = "level_player_empty";
				config.button1.customText = Utils.FormatNumber(slotData.level);
			}
			else
			{
				config.button1.title = Game.instance.text.GetText("slot_add");
			}

			config.button2 = new AlertPopupControl.Button();
			config.button2.name = "BuyWithGemsCraftSlotButton";
			config.button2.mode = AlertPopupControl.Button.Mode.GemsAdvanced;
			// Under forced unlock the gems button costs 0 and reads "free". The server command
			// still sends slotData.gems as gemsPrediction.
			config.button2.gemsCost = Game.instance.user.ForceCanUnlockCraftingSlot ? 0 : slotData.gems;
			// The gems button title says "add now" when gold is locked behind a level, and plain
			// "add" when both options are open.
			config.button2.title = config.button1.interactable ? Game.instance.text.GetText("slot_add") : Game.instance.text.GetText("slot_add_now");
			config.button2.text = Game.instance.user.ForceCanUnlockCraftingSlot ? Game.instance.text.GetText("free") : Utils.FormatNumber(slotData.gems, ',');
			config.button2.action = delegate
			{
				Game.instance.playerHud.shortMenu--;
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
				Game.instance.ServerSend(
					"command", "UnlockNextSlot",
					"useGems", true,
					"gemsPrediction", slotData.gems,
					"kind", "slots"
				);
				if(onUnlocked != null)
				{
					Game.instance.user.Slots[sUnlockCount].Locked.onChange += (object sender, CallbackArg e) => {
						Utils.Fire(onUnlocked);
					};
				}
			};

			config.onExit = () => Game.instance.playerHud.shortMenu--;

			return AlertPopupControl.Show(config);
		}

		// unlock quest slot
		public static AlertPopupControl UnlockQuestSlotPopupShow()
		{
			// Follows the same pattern as the crafting slot unlock, but counts unlocked quests and
			// sends kind "quests". There is no forced-unlock override and no completion callback.
			var uUnlockCount = Game.instance.user.Quests.Count(x => !x.Locked);
			var questSlotData = Game.instance.data.FindQuestSlot(uUnlockCount);

			Game.instance.playerHud.shortMenu++;
			var config = new AlertPopupControl.Config();
			config.isFullscreen = false;
			config.ignoreBlur = true;
			config.topImage = "icon_adventure";
			config.topImageShadow = true;
			config.title = string.Format(Game.instance.text.GetText("slot_add_quest"), Utils.FormatNumber(uUnlockCount + 1, ','));
			config.body = Game.instance.text.GetText("slot_add_quest_description");
			config.buttonMiddleText = Game.instance.text.GetText("or");
			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.GoldAdvanced;
			config.button1.goldCost = questSlotData.gold;
			config.button1.text = Utils.abreviateNumber(questSlotData.gold);
			// Gold unlock depends only on the player's level reaching the quest slot's required
			// level.
			config.button1.interactable = Game.instance.user.Level >= questSlotData.level ? true : false;
			config.button1.action = delegate
			{
				Game.instance.playerHud.shortMenu--;
				Game.instance.ServerSend(
					"command", "UnlockNextSlot",
					"useGems", false,
					"gemsPrediction", 0,
					"kind", "quests"
				);
			};

			if (!config.button1.interactable)
			{
				config.button1.title = Game.instance.text.GetText("slot_unlock_at");
				config.button1.customImage = "level_player_empty";
				config.button1.customText = Utils.FormatNumber(questSlotData.level);
			}
			else
			{
				config.button1.title = Game.instance.text.GetText("slot_add");
			}

			config.button2 = new AlertPopupControl.Button();
			config.button2.name = "BuyWithGemsButton";
			config.button2.mode = AlertPopupControl.Button.Mode.GemsAdvanced;
			config.button2.gemsCost = questSlotData.gems;
			config.button2.title = config.button1.interactable ? Game.instance.text.GetText("slot_add") : Game.instance.text.GetText("slot_add_now");
			config.button2.text = Utils.FormatNumber(questSlotData.gems, ',');
			config.button2.action = delegate
			{
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
				Game.instance.playerHud.shortMenu--;
				Game.instance.ServerSend(
					"command", "UnlockNextSlot",
					"useGems", true,
					"gemsPrediction", questSlotData.gems,
					"kind", "quests"
				);
			};

			config.onExit = () => Game.instance.playerHud.shortMenu--;
			return AlertPopupControl.Show(config);
		}

		public static AlertPopupControl TextInputPopupShow(
			string title,
            string placeholder,
            string info,
            string inputRules,
			string confirm,
			int characterLimit = 0,
			InputField.CharacterValidation validation = InputField.CharacterValidation.None,
			bool showExit = true,
			bool canExit = true,
			bool isFullscreen = true
		)
		{
			// Input popup with a single confirm button and no action attached. The entered text
			// has to be read by the caller from the returned control. A characterLimit of 0 is
			// passed through as is.
			var config = new AlertPopupControl.Config();
			config.showExit = showExit;
			config.canExit = canExit;
			config.isFullscreen = isFullscreen;
			config.title = title;
			config.useInput = true;
			config.inputPlaceholder = placeholder;
			config.inputInfo = info;
			config.inputRules = inputRules;
			config.inputLimit = characterLimit;
			config.inputValidation = validation;
			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Positive;
			config.button1.text = confirm;
			return AlertPopupControl.Show(config);
		}

		public static EventPopupControl ExceptionalCraftPopup(
			long slotIndex,
			long quality,
			long gemsCost,
			InventoryItem ii,
			System.Action onExit,
			System.Action onOk,
			System.Action onUpgrade
		)
		{
			// closeOnAction is false, so pressing a button does not close the popup by itself.
			// Closing is left to onOk, onUpgrade and onExit. The buttons also appear with a delay.
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.closeOnAction = false;
			config.onExit = onExit;
			config.delayButtons = true;
			config.showGems = true;
			config.title = Game.instance.text.GetText("high_quality_popup");
			config.topDescription = Game.instance.text.GetText("high_quality_popup_body");
			config.middleDescription = string.Format("{0} {1}", Utils.FormatTitle(Game.instance.data.GetText("item_quality_" + quality)), Utils.FormatTitle(ii.itemData.name));
            config.itemUid = ii.itemData.uid;
            config.itemQuality = Convert.ToInt32(quality);
            config.showInfoButton = true;
			// Only quality 5 or higher can be shared. The same threshold caps the upgrade offer
			// below.
			config.shareable = quality >= 5;
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("ok", true, true, true);
			config.button1.action = () => Utils.Fire(onOk);
			
			// The gems upgrade button appears only when the quality is above the item's minimum
			// and below 5. For example, quality 3 with minimum 1 offers an upgrade to quality 4.
			if (quality > ii.MinQuality && quality < 5)
			{
				config.button2 = new EventPopupControl.Button();
				config.button2.mode = EventPopupControl.Button.Mode.Gems;
				config.button2.gemsCost = gemsCost;
				config.button2.text = Utils.FormatNumber(gemsCost, ',');
				config.button2.gemsBannerTitle = Game.instance.data.GetText("upgrade_to");
				config.button2.gemsBannerText = Game.instance.data.GetText("item_quality_" + (quality+1));
				config.button2.action = () => Utils.Fire(onUpgrade);
			}

			var ret = EventPopupControl.Show(config);
			// The quality value indexes qualitiesMaterial directly, giving the item name the
			// material for that quality tier. The upgrade banner uses the next tier's material,
			// quality + 1.
			ret.middleDescription.fontSharedMaterial = ret.qualitiesMaterial[quality];
			if (ret.config.button2 != null)
			{
				ret.gemsButtonContent.gameObject.SetActive(true);
				ret.gemsBannerContent.gameObject.SetActive(true);
				ret.gemsBannerText.fontSharedMaterial = ret.qualitiesMaterial[quality + 1];
			}
			return ret;
		}

		public static EventPopupControl UnlockNewRecipePopup(string itemUid,
			System.Action onExit, bool isChest = false, long itemLevelUpRecipeAmount = 0)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Fullscreen;
			// Chest drops and regular unlocks get different titles. A positive
			// itemLevelUpRecipeAmount replaces the item name with a duplicate-blueprint message,
			// which adds the amount followed by a sprite tag.
			config.title = isChest ? Game.instance.text.GetText("blueprint_discovered") : Game.instance.text.GetText("blueprint_unlocked");
			config.topDescription = string.Empty;
			config.closeOnAction = true;
			config.onExit = onExit;
			ItemData itemData = Game.instance.data.FindItem(itemUid);
			config.middleDescription = itemLevelUpRecipeAmount > 0 ? string.Format(Game.instance.text.GetText("duplicate_blueprint"), itemLevelUpRecipeAmount.ToString() + " <sprite=0>") : Utils.FormatTitle(itemData.name);
			config.isBlueprint = true;
			config.itemUid = itemUid;
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("ok", true, true, true);
			// The achievement sound plays as soon as the popup is built, before it is shown.
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_AchievementUnlock);
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl OpenChestItemPopup(ItemData iData,
			int quantity, int quality, System.Action onExit = null)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Fullscreen;
			config.closeOnAction = true;
			config.onExit = onExit;
			// The label is quality name, item name and count. Quality 0 leaves out the quality
			// word and a quantity of 1 leaves out the count, so quality 0 and quantity 3 give "
			// Name x3".
			config.middleDescription = string.Format("{0} {1} {2}", (quality > 0 ? Utils.FormatTitle(Game.instance.data.GetText("item_quality_" + quality)) : string.Empty), Utils.FormatTitle(iData.name), (quantity > 1 ? "x" + quantity.ToString() : string.Empty));
			config.itemUid = iData.uid;
			config.itemQuality = quality;
			// Items of type "si" get no info button.
			config.showInfoButton = iData.type != "si";
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("ok", true, true, true);
			
            EventPopupControl ret = EventPopupControl.Show(config);
			// quality indexes the materials array directly, so quality 0 uses the first material.
			ret.middleDescription.fontSharedMaterial = ret.qualitiesMaterial[quality];
			return ret;
		}

		public static EventPopupControl FusionCompletePopup(GameModule module, Slot fusionSlot)
		{
			// The slot is marked as having shown its context popup before anything is displayed.
			fusionSlot.hasSeenContextPopup = true;
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("fusion_complete_title");
			config.topDescription = Game.instance.text.GetText("fusion_complete_description");
			// closeOnAction is false, so both buttons remove the popup themselves. The collect
			// button then opens the fusion view for this slot.
			config.closeOnAction = false;
			// The render-target object name is the module's asset name followed by "Popup".
			config.goNameRT = string.Format("{0}Popup", module.module.GetAssetName());
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("ok", true, true, true);
			config.button1.action = delegate {
				WindowManager.instance.RemovePopupWindow();
			};
			config.button2 = new EventPopupControl.Button();
			config.button2.mode = EventPopupControl.Button.Mode.Positive;
			config.button2.text = Game.instance.text.GetText("call_to_action_collect");
			config.button2.action = delegate {
				WindowManager.instance.RemovePopupWindow();
				var viewFusion = Game.instance.views.ViewCreate<ViewFusion>();
				viewFusion.fusionSlot = fusionSlot;
				viewFusion.ViewShow();
			};
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl ModuleCompletePopup(GameModule module)
		{
			Game.instance.user.ModuleUpgrade.hasSeenContextPopup = true;
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("upgrade_complete_title");
			// The description and image show the level the module is moving to, which is its
			// current level + 1.
			config.topDescription = string.Format(Game.instance.text.GetText("upgrade_complete_description"), module.module.Data.name, module.module.Level + 1);
			config.closeOnAction = true;
			var id = module.module.Id;
			var moduleImageName = Module.GetAssetName(module.module.Data.family, module.module.Data.level + 1);
			config.imageName = moduleImageName;
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("call_to_action_deploy");
			// When the upgrade fits, the crafting upgrade is ended before ExecuteUpgrade runs with
			// its index, and the module is then selected. When it does not fit, the footprint is
			// shown along with a no-space error.
			config.button1.action = delegate
			{
				if(module.CanUpgrade())
				{
					var moduleUpgrade = Game.instance.user.ModuleUpgrade;
					moduleUpgrade.EndCrafting();
					module.ExecuteUpgrade(moduleUpgrade.Index);
					if(module != null)
					{
						module.selectionMode = GameModule.SelectionMode.Selected;
					}
					else
					{
						var layout = Game.instance.views.GetLayout<LayoutWorkshop>();
						var viewShop = layout != null ? layout.ViewShop : null;
						module = viewShop != null ? viewShop.FindGameModule(id) : null;
						if(module != null)
						{
							module.selectionMode = GameModule.SelectionMode.Selected;
						}
					}
				}
				else
				{
					module.ShowUpgradeFootPrint();
					Game.instance.infoPanel.PushMessage(
						Game.instance.text.GetText("warning_upgrade_no_space"), 
						InfoPanel.MessageType.Error
					);
				}
			};
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl ExclusiveRewardPopup(ExclusiveRewardEvent e)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("claim_reward_title");
			// A cleared adventure names the adventure, looked up by rewardData. Any other giver
			// value is put into the description string as is.
			if (e.giver == "cleared_adventure")
			{
				AdventureData aData = Game.instance.data.FindAdventure(e.rewardData);
				config.topDescription = string.Format(Game.instance.text.GetText("reward_trophy"), aData.name);
			}
			else
			{
				config.topDescription = string.Format(Game.instance.text.GetText("claim_reward_description"), e.giver);
			}
			config.closeOnAction = true;
			// Module rewards are added to the recently unlocked list as not yet seen. They also
			// set the text, image and render-target name from the module's family and level.
			if(e.rewardType == "module")
			{
				Module module = Game.instance.user.FindModuleById(e.rewardId);
				
				Game.instance.recentUnlockManager
					.modules.AddNotSeen(module.Data);

				config.middleDescription = Game.instance.text.GetModuleText(module.Data);
				var moduleImageName = Module.GetAssetName(module.Data.family, module.Data.level);
				config.goNameRT = string.Format("{0}Popup", moduleImageName);
				config.imageName = moduleImageName;
			}
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("continue");
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl ItemUnlockPopup(
			ItemUnlockData unlock,
			InventoryItem ii,
			long quality
		)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.closeOnAction = true;
			// The unlock type picks the layout: time and price show a percentage with an icon,
			// quality shows only text, resource shows minus the quantity next to the resource, and
			// power names the quality tier and the power.
			if (unlock.type == ItemUnlockData.Type.Time)
			{
				config.title = Game.instance.text.GetText("item_level_up_time_description");
				config.middleDescription = string.Format("-{0}%", unlock.bonus);
				config.middleDescriptionImage = "icon_time";
			}
			else if (unlock.type == ItemUnlockData.Type.Price)
			{
				config.title = Game.instance.text.GetText("item_level_up_price_description");
				config.middleDescription = string.Format("+{0}%", unlock.bonus);
				config.middleDescriptionImage = "icon_coin";
			}
			else if (unlock.type == ItemUnlockData.Type.Quality)
			{
				config.title = Game.instance.text.GetText("item_level_up_quality_description");
				config.topDescription = Game.instance.text.GetText("item_level_up_quality_description2");
			}
			else if (unlock.type == ItemUnlockData.Type.Resource)
			{
				config.title = Game.instance.text.GetText("item_level_up_resource_description");
				config.middleDescription = string.Format("-{0}", unlock.bonusQuantity);
				config.middleDescriptionImage = unlock.bonus;
			}
			else if (unlock.type == ItemUnlockData.Type.Power)
			{
				config.title = Game.instance.text.GetText("item_level_up_power_description", true, true, true);
				config.middleDescription = string.Format(Game.instance.text.GetText("item_level_up_power_description2"), Game.instance.text.GetText("item_quality_" + unlock.bonusQuantity, true, true), Game.instance.text.GetPowerName(unlock.bonus));

				// reset powers of heroes that require this item at the affected quality
				foreach(var customer in Game.instance.user.Customers)
				{
					if(customer.HasRequiredItem(ii.Uid, unlock.bonusQuantity))
					{
						customer.ResetHeroPowers();
					}
				}
				// If the power name ends in a digit, that digit is replaced with "1" to pick the
				// base icon, so a bonus such as "name3" uses "name1". Names without a trailing
				// digit are used as they are.
				var stripNumber = unlock.bonus.Substring(unlock.bonus.Length - 1);
				var stripped = 0;
				var b = Int32.TryParse(stripNumber, out stripped);
				config.middleDescriptionImage = b ? unlock.bonus.Substring(0, unlock.bonus.Length - 1) + "1" : unlock.bonus;
			}

			config.itemUid = ii.Uid;
			config.itemQuality = Convert.ToInt32(quality);

			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("ok", true, true, true);
			EventPopupControl ret = EventPopupControl.Show(config);
			// Resource bonuses that are not item keys are treated as image asset names and loaded
			// asynchronously. Item keys instead get a small cloned ItemControl inside the image
			// slot, with the image's own Image component hidden.
			if (unlock.type == ItemUnlockData.Type.Resource)
			{
				if (!Game.instance.data.items.ContainsKey(unlock.bonus))
				{
					ret.middleDescriptionImage.gameObject.SetActive(true);
					ret.middleDescriptionImage.LoadAsync(unlock.bonus);
				}
				else
				{
					ret.middleDescriptionImage.GetComponent<Image>().enabled = false;
					ItemControl clone = ret.itemPrefab.Clone();
					ItemData cloneData = Game.instance.data.Items[unlock.bonus];
					// The clone's quality comes from the item's first or second ingredient
					// quality, depending on which ingredient matches the bonus item.
					clone.quality = ii.itemData.item1 == cloneData.uid ? ii.itemData.i1q : ii.itemData.i2q;
					clone.data = cloneData;
					clone.SetParent(ret.middleDescriptionImage.GetComponent<RectTransform>());
					clone.size = ItemControl.Size.Small;
				}
			}
			return ret;
		}

		public static EventPopupControl DailyGemsPopup(long gems)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("daily_gems_title");
			config.topDescription = Game.instance.text.GetText("daily_gems_body");
			config.closeOnAction = true;
			config.showGems = true;
			config.imageName = "offer0";
			config.middleDescriptionImage = "icon_gem";
			config.middleDescription = string.Format("x{0}", Utils.FormatNumber(gems, ','));
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("ok", true, true, true);
			EventPopupControl ret = EventPopupControl.Show(config);
			// Ten gem particles fly from the popup image toward the gem counter. The local gem
			// total is then raised by the amount received.
			Game.instance.fxManager.GemsFxToGemsTarget(10, ret.image.transform.position, WindowManager.instance.currentCamera);
            Game.instance.user.Gems.Set(Game.instance.user.Gems + (long)gems);
			return ret;
		}

		public static EventPopupControl DailyFragmentPopup(bool isOpenBagEvent = false)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = isOpenBagEvent ? Game.instance.text.GetText("fragment_popup_description") : Game.instance.text.GetText("fragment_popup_title");
			config.topDescription = isOpenBagEvent ? string.Empty : Game.instance.text.GetText("fragment_popup_description");
			config.closeOnAction = true;
			config.imageName = "fragment.$ns";
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("ok");
			// The mystery bag popup is chained on exit whenever the streak is a multiple of 7 (0,
			// 7, 14 and so on), except in the open-bag variant.
			if (Game.instance.user.dailyGoal.streak % 7 == 0  && !isOpenBagEvent)
			{
				config.onExit = () => MysteryBagPopup();
			}
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl MysteryBagPopup()
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("daily_streak_complete");
			config.topDescription = Game.instance.text.GetText("daily_streak_complete_description");
			config.closeOnAction = true;
			var playerLevel = Game.instance.user.Level;
			var bagUid = string.Empty;
			// The bag depends on player level: above 34 gives wondrous, 25 to 34 gives mysterious,
			// and lower levels give treasure. For example, level 30 gets the mysterious bag.
			if (playerLevel > 34)
			{
				bagUid = "bag_wondrous";
			}
			else if (playerLevel > 24)
			{
				bagUid = "bag_mysterious";
			}
			else
			{
				bagUid = "bag_treasure";
			}
			config.imageName = "icon_" + bagUid;
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("ok");
			config.button2 = new EventPopupControl.Button();
			config.button2.mode = EventPopupControl.Button.Mode.Positive;
			config.button2.text = Game.instance.text.GetText("open_bag");
			// Opening the bag destroys every window, stores the user's bag as the current chest
			// and moves the game machine to the chest state.
			config.button2.action = () => {
				WindowManager.instance.DestroyAll();
				var chest = Game.instance.user.FindInventoryItemProxyByUid(bagUid);
				Game.instance.currentChestOpening = chest;
				Game.instance.gameMachine.TransitionTo<StateChest>();
			};
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl PvpRewardProgressPopup(ObjectControl prefab, PvPRewardProgressControl.RewardData data)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("pvp_league_reward");
			// If no bag is pending and bags have been won, the count shown is pvpArenaBagWins
			// times bags won, for example 5 × 2 = 10. Otherwise it is the number of wins still
			// needed.
			config.topDescription = string.Format(Game.instance.text.GetText("pvp_league_reward_description"), (long)Game.instance.user.PvPBag == 0 && (long)Game.instance.user.PvPBagsWon > 0 ? Game.instance.data.Constants.pvpArenaBagWins * (long)Game.instance.user.PvPBagsWon : Game.instance.user.PvPBagsToWin);
			config.closeOnAction = true;
			// The popup closes before the action runs, so the chained bag popup opens on a clear
			// stack.
			config.closeBeforeAction = true;
			config.showBackgroundFx = false;
			config.prefab = prefab;
			config.prefabData = data;
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("continue");
			config.button1.action = () => {
				 if ((long)Game.instance.user.PvPBag == 0 && (long)Game.instance.user.PvPBagsWon > 0)
				 {
					PvpBagRewardPopup(data.rewardUid);
				 }
			};
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl PvpBagRewardPopup(string bagUid)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("pvp_league_reward");
			config.topDescription = string.Format(Game.instance.text.GetText("pvp_bag_reward_description"), (long)Game.instance.user.PvPBag == 0 && (long)Game.instance.user.PvPBagsWon > 0 ? Game.instance.data.Constants.pvpArenaBagWins * (long)Game.instance.user.PvPBagsWon : Game.instance.user.PvPBagsToWin);
			config.closeOnAction = true;
			config.imageName = string.Format("icon_{0}", bagUid);
			config.middleDescription = Game.instance.text.GetItemNameByUid(bagUid);
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("collect");
			config.button2 = new EventPopupControl.Button();
			config.button2.mode = EventPopupControl.Button.Mode.Positive;
			config.button2.text = Game.instance.text.GetText("quest_chest_open");
			// Unlike the mystery bag, this path goes to the chest state without destroying other
			// windows first.
			config.button2.action = () => {
				var chest = Game.instance.user.FindInventoryItemProxyByUid(bagUid);
				Game.instance.currentChestOpening = chest;
				Game.instance.gameMachine.TransitionTo<StateChest>();
			};
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl PvpCoinsRewardPopup(int coinsWon)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("pvp_coins_reward");
			config.topDescription = Game.instance.text.GetText("pvp_coins_reward_description");
			config.closeOnAction = true;
			config.imageName = "icon_crownjewel";
			config.imageText = string.Format("x{0}", coinsWon);
			config.imageTextAlignment = TextAlignmentOptions.BottomRight;
			config.imageTextFontSize = 80f;
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("collect");
			var ret = EventPopupControl.Show(config);
			return ret;
		}

		public static EventPopupControl PvpNewRankPopup(PvPEloLevelData eloData)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("pvp_new_rank_title");
			config.topDescription = string.Format(Game.instance.text.GetText("pvp_new_rank_desc") + " {0}", Utils.FormatTitle(Game.instance.text.GetItemNameByUid(eloData.league)));
			// The defense-honor line appears only when the new Elo is at or above the season reset
			// Elo.
			if (eloData.elo >= Game.instance.data.constants.pvpSeasonResetElo)
			{
				config.middleDescription = Game.instance.text.GetText("honor_on_defense");
			}
			config.closeOnAction = true;
			// The rank index is zero-based, while the image and label are one-based, so rank 0
			// shows "icon_rank1" and "1".
			int rankId = Game.instance.user.GetPvpRankByElo(eloData.elo);
			config.imageName = string.Format("icon_rank{0}.$ns", rankId + 1);
			config.imageText = (rankId + 1).ToString();
			config.imageTextAlignment = TextAlignmentOptions.Top;
			config.imageTextFontSize = 45f;
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("continue");
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl TransactionPopup(long gems, GemsChangeEvent.TxType txType, GemPackageData gData = null, StarterPackageData sData = null, System.Action onExit = null)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.closeOnAction = true;
			bool isSupportTx = txType == GemsChangeEvent.TxType.SupportTx;
			// Support transactions with no package show the gained gems as the new total minus the
			// current balance, for example 150 - 100 = 50. Invite rewards use the same
			// subtraction.
			if (isSupportTx && gData == null && sData == null)
			{
				config.title = Game.instance.text.GetText("gems_received");
				config.middleDescription = string.Format(Game.instance.text.GetText("received_support"), gems - (long)Game.instance.user.Gems, Game.instance.text.GetText("roulette_gems"));
				config.imageName = "icon_gem";
			}
			else if (txType == GemsChangeEvent.TxType.InviteRewardTx)
			{
				config.title = Game.instance.text.GetText("gems_received");
				config.middleDescription = string.Format(Game.instance.text.GetText("received_invitereward"), gems - (long)Game.instance.user.Gems);
				config.imageName = "icon_gem";
			}
			else if (gData != null)
			{
				if (isSupportTx)
				{
					config.title = Game.instance.text.GetText("package_received");
					config.middleDescription = string.Format(Game.instance.text.GetText("received_support"), 1, Game.instance.text.GetGemPackagesText(gData)); 
				}
				else
				{
					// A first gem purchase adds the promotion bonus, rounded up, and then clears
					// the flag so it applies only once. For example, 101 gems at 0.25 gives 101 +
					// 26 = 127.
					var gemsBonusAmount = Game.instance.user.wasFirstGems ? gData.gems + Mathf.CeilToInt(gData.gems * (float)Game.instance.data.Constants.promotionFirstTimeGem) : gData.gems;
					Game.instance.user.wasFirstGems = false;
					config.title = string.Format(Game.instance.text.GetText("package_purchase"), Game.instance.text.GetGemPackagesText(gData));
					config.middleDescription = string.Format(Game.instance.text.GetText("package_content"), gemsBonusAmount, Game.instance.text.GetText("roulette_gems"), Game.instance.text.GetGemPackagesText(gData));
				}
				config.imageName = gData.uid;
			}
			else if (sData != null)
			{
				if (isSupportTx)
				{
					config.title = Game.instance.text.GetText("package_received");
					config.middleDescription = string.Format(Game.instance.text.GetText("received_support"), 1, sData.name);
				}
				else
				{
					// The "tutorial" starter package uses its own received text instead of the
					// purchase title. Its image name is the package uid followed by "pack".
					config.title = sData.uid != "tutorial" ?
						string.Format(Game.instance.text.GetText("package_purchase"), sData.name) : Game.instance.text.GetText("tutorial_claim_gems_received");
					config.middleDescription = string.Empty;
				}
				config.imageName = sData.uid + "pack";
			}
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("ok", true, true, true);
			var popup = EventPopupControl.Show(config);
			// Both handlers read the returned popup's image position, so they can only be built
			// after Show has returned. Each one plays the gem effect and then fires onExit.
			config.button1.action = () =>
			{
				Game.instance.fxManager.GemsFxToGemsTarget(10, popup.image.gameObject.transform.position, WindowManager.instance.stacksManager.popupStack.baseCanvas.worldCamera);
				Utils.Fire(onExit);
			};
			config.onExit = () =>
			{
				Game.instance.fxManager.GemsFxToGemsTarget(10, popup.image.gameObject.transform.position, WindowManager.instance.stacksManager.popupStack.baseCanvas.worldCamera);
				Utils.Fire(onExit);
			};
			return popup;
		}

        public static void FirstGemsPopup()
        {
            var firstGems = string.Format("Package_{0}", "firstGems");
            // The promotion is recorded as seen on the server and locally only after the prefab
            // has loaded and has the popup control.
            GameObject popupGO = Game.instance.assets.CloneGameObject(firstGems);
            if (popupGO != null)
            {
                PackageFirstGemsPopupControl popup = popupGO.GetComponent<PackageFirstGemsPopupControl>();
				if (popup != null)
				{
					Game.instance.ServerSend("command", "SeenPromotion", "promotion", "firstGems");
                	Game.instance.user.Promotions.firstGems = 1;
					WindowManager.instance.SetPopupWindow(popup, false, false);
				}
            }
        }

		public static EventPopupControl UnlockPvPSkillPopup(ObjectControl prefab, DetailHeroPvpSkillControl.HeroPvpSkillInfo data)
		{
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Fullscreen;
			config.title = Game.instance.text.GetText("skill_unlocked_title");
			config.topDescription = string.Format(Game.instance.text.GetText("skill_unlocked_description"), data.hero.data.name);
			// closeOnAction is false, so each button removes the fullscreen window itself. The
			// detail button then opens the hero view on the PvP abilities tab.
			config.closeOnAction = false;
			config.showBackgroundFx = false;
			config.showGems = true;
			config.prefab = prefab;
			config.prefabData = data;
			config.button2 = new EventPopupControl.Button();
			config.button2.mode = EventPopupControl.Button.Mode.Positive;
			config.button2.text = Game.instance.text.GetText("ok");
			config.button2.action = () => {
				WindowManager.instance.RemoveCurrentFullScreenWindow();
			};
			// The detail button appears only when the skill needs a story requirement above 1 and
			// the user has already selected a PvP power.
			if (data.pvpPowerInfo.storyReq > 1 && Game.instance.user.HasSelectedPvPPower())
			{
				config.button1 = new EventPopupControl.Button();
				config.button1.mode = EventPopupControl.Button.Mode.Positive;
				config.button1.text = Game.instance.text.GetText("detail");
				config.button1.name = "PvPSkillUnlockDetailButton";
				config.button1.action = () => {
					WindowManager.instance.RemoveCurrentFullScreenWindow();
					var viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
					viewDetail.hero = data.hero;
					viewDetail.openOnPvPAbilitiesTab = true;
					viewDetail.ViewShow();
				};
			}
			return EventPopupControl.Show(config);
		}

		public static EventPopupControl PvpSeasonRewardPopup(
			System.Action onExit,
			bool isStartup = false,
			long gems = 0
		)
		{
            var type = Game.instance.user.AchievementStats.pvpSeasonRank.value;
			var config = new EventPopupControl.Config();
			config.layer = WindowStacksManager.UILayer.Popup;
			config.title = Game.instance.text.GetText("season_end_reward_title");
			config.topDescription = string.Format(Game.instance.text.GetText("season_end_placement"), type);
			config.closeOnAction = true;
			config.prefab = WindowManager.instance.PopupsControls.pvpSeasonRewardsPopup;
			config.prefabData = Game.instance.data.GetRankReward(Game.instance.user.AchievementStats.pvpSeasonRank.value);
			config.button1 = new EventPopupControl.Button();
			config.button1.mode = EventPopupControl.Button.Mode.Positive;
			config.button1.text = Game.instance.text.GetText("continue");
			// At startup, Continue sets the gem balance to the given value, replacing the current
			// total rather than adding to it, and then fires onExit.
			config.button1.action += () => {
				if (isStartup)
				{
					Game.instance.user.Gems.Set(gems);
				}
				Utils.Fire(onExit);
			};
			return EventPopupControl.Show(config);
		}

        public static AlertPopupControl ShowTwoButtonPopup(
		string title, 
		string description,
		string button1Txt,
		string button2Txt, 
		System.Action Onbutton1, 
		System.Action Onbutton2, 
		System.Action update = null,
		bool isFullscreen = false, 
		bool ignoreBlur = false, 
		bool ignoreUnselect = false,
		string topImage = null)
	{
			var config = new AlertPopupControl.Config();
			config.isFullscreen = isFullscreen;
			config.ignoreBlur = ignoreBlur;
			config.ignoreUnselect = ignoreUnselect;
			config.title = title;
			config.body = description;
			config.update = update;
			config.topImage = topImage;
            // The popup cannot be dismissed and does not close on a button press, so Onbutton1 and
            // Onbutton2 have to close it or move the flow on.
            config.showExit = false;
            config.canExit = false;
            config.closeOnAction = false;
			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Positive;
			config.button1.text = button1Txt;
			config.button1.action = () => Onbutton1();
			config.button2 = new AlertPopupControl.Button();
			config.button2.mode = AlertPopupControl.Button.Mode.Positive;
			config.button2.text = button2Txt;
			config.button2.action = () => Onbutton2();
            return AlertPopupControl.Show(config);		
	}
	}
}
