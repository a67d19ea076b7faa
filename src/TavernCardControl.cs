/*
 * Renders one tavern card for whichever data kind is bound: an adventure, a hero's story quest, or
 * a city PvE raid. OnUpdateUI enables the matching content panel, computes the shown duration from
 * user modifiers and the live-ops multiplier, and picks button and background sprites. It also
 * clones one reward ItemControl per kind from itemPrefab on first use. Update refreshes the PvE
 * countdown every frame using a prefix string that OnUpdateUI builds, so the countdown stays
 * untouched until a PvE card has been drawn. OnSelection marks the card selected and plays a sound
 * for the kind, ignoring taps on an ended raid.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class TavernCardControl : CardControl
    {
        public ImageLoader questImage;
        public TextMeshProUGUI questName;
        public TextMeshProUGUI questTime;

        public Image questTimeIcon;
        public Image liveOpsQuestTimeIcon;
         
        public Material boostedMaterial;
        public Material unboostedMaterial;
        
        /// <summary>
        /// Each typed view returns null unless data is of that type; OnUpdateUI tests adventure,
        /// then quest, then PvE with else-if, so at most one branch draws the card.
        /// </summary>
        public AdventureData adventureData { get { if (data is AdventureData) return data as AdventureData; return null; } }
        public RectTransform adventureContent;
        public Slider adventureProgress;
        public TextMeshProUGUI adventureCleared;
        public RectTransform adventureItemContent;
        private ItemControl adventureRewardControl;
        public TextMeshProUGUI adventureProgressText;

        public QuestData questData { get { if (data is QuestData) return data as QuestData; return null; } }
        public RectTransform questContent;
        public ImageLoader questRewardImage;
        public RectTransform questItemContent;
        private ItemControl questRewardControl;
        public TextMeshPro questRewardQty;
        public TextMeshProControl questRequiredLevel;
        public Material desaturateMaterial;

        private PveData pveData { get { if (data is PveData) return data as PveData; return null; } }
        public RectTransform pveContent;
        public ImageLoader pveRewardImage;
        public ImageLoader pveRewardShadow;
        public TextMeshProUGUI endsIn;
        public TextMeshProUGUI cityRaid;

        public Image background;
        public Sprite normalUp;
        public Sprite normalDown;
        public Sprite disabledUp;
        public Sprite pveUp;
        public Sprite pveDown;

        public TextMeshProUGUI rewardAmountInInventory;
        public Image inventoryIcon;
        public Material greenMat;
        public Material redMat;

        /// <summary>
        /// Button sprite states built once in Awake; the PvE state sets no disabled sprite.
        /// </summary>
        private SpriteState normalSS;
        private SpriteState pveSS;

        /// <summary>
        /// Prefix for the PvE countdown, holding the localized "ends in" text plus an inline
        /// TextMeshPro sprite tag; it stays null until a PvE card is drawn, which keeps Update from
        /// writing the timer.
        /// </summary>
        private string _pveTimerTextSprite;
        public ItemControl itemPrefab;

        protected override void Awake()
        {
            base.Awake();

            normalSS = new SpriteState();
            normalSS.pressedSprite = normalDown;
            normalSS.disabledSprite = disabledUp;

            pveSS = new SpriteState();
            pveSS.pressedSprite = pveDown;
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The listener added here is removed in Shutdown so repeated initialization does not
            // stack handlers.
            selectionButton.onClick.AddListener(OnSelection);
        }

        protected override void Shutdown()
        {
            base.Shutdown();

            selectionButton.onClick.RemoveListener(OnSelection);
        }

        protected override void OnUpdateUI()
        {
            // Boosts are read from the user's modifier table by key and used as fractions taken
            // off a duration, so 0.2 means twenty percent shorter.
            float operationBoost = Convert.ToSingle(Game.instance.user.Modifier.value["boost.operation"]);
            float questBoost = Convert.ToSingle(Game.instance.user.Modifier.value["boost.quest"]);
            float liveOpsMultiplier = 1;

            // A live-ops value of -1 means no event multiplier; any other value scales all
            // durations below and swaps the time icon for the live-ops variant.
            if (Game.instance.user.LiveOps.bonuses.questTimeMultiplier.value != -1)
            {
                liveOpsMultiplier = (float)Game.instance.user.LiveOps.bonuses.questTimeMultiplier.value;
                liveOpsQuestTimeIcon.gameObject.SetActive(true);
                questTimeIcon.gameObject.SetActive(false);
            }
            else
            {
                questTimeIcon.gameObject.SetActive(true);
                liveOpsQuestTimeIcon.gameObject.SetActive(false);
            }

            if (adventureData != null)
            {
                adventureContent.gameObject.SetActive(true);
                questContent.gameObject.SetActive(false);
                pveContent.gameObject.SetActive(false);

                selectionButton.spriteState = normalSS;
                background.sprite = normalUp;

                questImage.LoadAsync(adventureData.uid);
                gameObject.name = adventureData.uid + "Card";
                selectionButton.interactable = true;

                adventureCleared.text = string.Empty;

                // Example: duration 3600, questBoost 0.25, live-ops 1 and quest_multiplier 0.1
                // give 3600 × 0.75 × 1 × 0.9 = 2430 seconds.
                questTime.text = Utils.FormatTimeSpan(TimeSpan.FromSeconds(adventureData.duration * (1f - questBoost) * liveOpsMultiplier * (1f - Convert.ToSingle(Game.instance.user.Modifier.value["quest_multiplier"]))),true);

                // The boosted material appears only when the quest boost exceeds five percent or a
                // live-ops multiplier applies; quest_multiplier alone never changes it.
                if (questBoost > 0.05 || liveOpsMultiplier != 1)
                {
                    questTime.fontSharedMaterial = boostedMaterial;
                }
                else
                {
                    questTime.fontSharedMaterial = unboostedMaterial;
                }

                // The reward control is cloned on the first draw and reused whenever the card is
                // redrawn or rebound.
                if (adventureRewardControl == null)
                {
                    adventureRewardControl = Control.Clone<ItemControl>(itemPrefab,true);
                    adventureRewardControl.SetParent(adventureItemContent);
                }

                // Follows the chain from adventure uid to reward entry to item, and expects both
                // lookups to return an entry.
                AdventureRewardData arData = Game.instance.user.FindAdventureRewardData (adventureData.uid);
                ItemData itemData = Game.instance.data.FindItem (arData.uid);
                adventureRewardControl.data = itemData;
                      
                // reward amount in player inventory
                InventoryItem invItem = Game.instance.user.FindInventoryItemByUid (itemData.uid);
                // Inventory count colouring: at or above storage capacity uses the green material,
                // a positive count below capacity uses the plain one, and zero or no inventory
                // entry shows red, with "0" written in the missing case.
                if(invItem != null) {
                    long totalToDisplay = invItem.TotalQuantity();

                    rewardAmountInInventory.text = totalToDisplay.ToString();

                    // green text if they are over storage space
                    if(totalToDisplay > 0) {
                        if(totalToDisplay >= Game.instance.user.StorageCapacity) {
                            rewardAmountInInventory.fontSharedMaterial = greenMat;
                        } else {
                            rewardAmountInInventory.fontSharedMaterial = unboostedMaterial;
                        }
                    }
                    // red text if they don't have any reward items
                    else {
                        rewardAmountInInventory.fontSharedMaterial = redMat;
                    }
                }
                else {
                    rewardAmountInInventory.text = "0";
                    rewardAmountInInventory.fontSharedMaterial = redMat;
                }

                adventureProgress.gameObject.SetActive(true);
                adventureCleared.gameObject.SetActive(false);

                AdventureStatus adventureStatusData = Game.instance.user.FindAdventureStatusByUid(adventureData.uid);

                adventureProgress.minValue = 0;

                if (adventureStatusData != null)
                {
                    // The numeral shows the tier in progress: boss + 1 while uncompleted and boss
                    // itself once completed, so boss 2 shows III before completion and II after.
                    questName.text = string.Format("{0} {1}", adventureData.name, Utils.FormatToRoman(Convert.ToInt32(adventureStatusData.isCompleted ? (long)adventureStatusData.boss : (long)adventureStatusData.boss + 1)));

                    if (!adventureStatusData.isCompleted)
                    {
                        adventureProgress.maxValue = adventureStatusData.threshold;
                        // Clears are capped at the threshold so the bar never overfills; when the
                        // boss can be fought, the fight prompt replaces the count text.
                        adventureProgress.value = (float)Math.Min ((long)adventureStatusData.clears, (long)adventureStatusData.threshold);
                        adventureProgressText.text = adventureStatusData.canBattleBoss ? Game.instance.text.GetText("quest_preparation_fight", true, true, false) : string.Format("{0} / {1}", adventureProgress.value, adventureProgress.maxValue);
                    }
                    else
                    {
                        adventureProgress.gameObject.SetActive(false);
                        adventureCleared.gameObject.SetActive(true);
                        adventureCleared.text = Game.instance.text.GetText("cleared", true, true, true);
                    }
                }
                else
                {
                    questName.text = string.Format("{0} {1}", adventureData.name, Utils.FormatToRoman(1));

                    adventureProgress.maxValue = 1f;
                    adventureProgress.value = 0f;

                    adventureProgressText.text = string.Format("{0} / {1}", adventureProgress.value, adventureProgress.maxValue);
                }
            }
            else if (questData != null)
            {
                adventureContent.gameObject.SetActive(false);
                questContent.gameObject.SetActive(true);
                pveContent.gameObject.SetActive(false);

                // Clears any desaturation left from an earlier draw, since only the finished-quest
                // path below sets it.
                questRewardImage.SetMaterial(null);

                selectionButton.spriteState = normalSS;
                background.sprite = normalUp;

                // The hero's Story progress compared with the quest index decides whether the
                // quest is locked, current or finished.
                Customer hero = Game.instance.user.FindCustomerByUid(questData.hero);
                questImage.LoadAsync(hero.headTextureName);

                questName.text = Game.instance.text.GetQuestsText(questData);
                questRequiredLevel.text = string.Format(Game.instance.text.GetText("require_lv", true, true, false), questData.level);
                TimeSpan timeSpan = TimeSpan.FromSeconds(questData.duration * (1f - questBoost) * liveOpsMultiplier * (1f - Convert.ToSingle(Game.instance.user.Modifier.value["quest_multiplier"])));
                questTime.text = Utils.FormatTimeSpan(timeSpan,true);

                if (questBoost > 0.05 || liveOpsMultiplier != 1)
                {
                    questTime.fontSharedMaterial = boostedMaterial;
                }
                else
                {
                    questTime.fontSharedMaterial = unboostedMaterial;
                }

                // When Story is at least the index, the quest is unlocked: equal means it is the
                // current quest and selectable, and greater means finished. Finished quests get a
                // greyed reward, a hidden portrait and a "done" label. When Story is less than the
                // index, the else branch shows the locked state.
                if ((long)hero.Story >= questData.index)
                {
                    questRequiredLevel.SetMaterial("normal");
                    questName.text = Game.instance.text.GetQuestsText(questData);
                    QuestRewardData qrData = Game.instance.data.FindQuestRewardData(questData.uid);
                    questRewardQty.text = string.Empty;

                    if (questRewardControl == null)
                    {
                        questRewardControl = Control.Clone<ItemControl>(itemPrefab,true);
                        questRewardControl.SetParent(questItemContent);
                    }

                    // Reset before the switch because only the Recipe case sets it, and the
                    // control is reused across quests.
                    questRewardControl.isBlueprint = false;

                    // Gold amounts are abbreviated, while gems and items use comma-grouped
                    // numbers. Recipes show no quantity, and None hides both the icon and the item
                    // control.
                    switch (qrData.type)
                    {
                        case QuestRewardData.Type.Gold:
                            questRewardControl.gameObject.SetActive(false);
                            questRewardImage.gameObject.SetActive(true);
                            questRewardImage.LoadAsync("icon_coin");
                            questRewardQty.text = string.Format("x{0}",Utils.abreviateNumber(qrData.qty));
                            break;
                        case QuestRewardData.Type.Gems:
                            questRewardControl.gameObject.SetActive(false);
                            questRewardImage.gameObject.SetActive(true);
                            questRewardImage.LoadAsync("icon_gem");
                            questRewardQty.text = string.Format("x{0}", Utils.FormatNumber(qrData.qty, ','));
                            break;
                        case QuestRewardData.Type.Item:
                            questRewardControl.gameObject.SetActive(true);
                            questRewardImage.gameObject.SetActive(false);

                            ItemData itemData = Game.instance.data.FindItem(qrData.uid);
                            // The reward quality is passed to the control before its data.
                            questRewardControl.quality = Convert.ToInt32(qrData.quality);
                            questRewardControl.data = itemData;

                            questRewardQty.text = string.Format("x{0}", Utils.FormatNumber(qrData.qty, ','));
                            break;
                        case QuestRewardData.Type.Recipe:
                            questRewardControl.gameObject.SetActive(true);
                            questRewardImage.gameObject.SetActive(false);

                            itemData = Game.instance.data.FindItem(qrData.uid);

                            questRewardControl.isBlueprint = true;
                            questRewardControl.data = itemData;

                            questRewardQty.text = string.Empty;
                            break;
                        case QuestRewardData.Type.None:
                            questRewardControl.gameObject.SetActive(false);
                            questRewardImage.gameObject.SetActive(false);
                            questRewardQty.text = string.Empty;
                            break;
                    }

                    if ((long)hero.Story == questData.index)
                    {
                        selectionButton.interactable = true;              
                    }
                    else
                    {
                        selectionButton.interactable = false;
                        // The literal "invisible" key is passed in place of a portrait for
                        // finished quests, and again for locked ones below.
                        questImage.LoadAsync("invisible");

                        questTime.text = Game.instance.text.GetText("done", true, true, false);
                        questTimeIcon.gameObject.SetActive(false);
                        liveOpsQuestTimeIcon.gameObject.SetActive(false);

                        questRewardImage.SetMaterial(desaturateMaterial);
                    }
                }
                else
                {
                    background.sprite = disabledUp;

                    questRequiredLevel.SetMaterial("disabled");
                    selectionButton.interactable = false;
                    questImage.LoadAsync("invisible");
  
                    // The locked branch can run before any reward control was cloned, hence the
                    // null check.
                    if (questRewardControl != null)
                    {
                        questRewardControl.gameObject.SetActive(false);
                    }

                    questRewardImage.gameObject.SetActive(false);
                    questRewardQty.text = string.Empty;
                    questTime.text = string.Empty;
                    questTimeIcon.gameObject.SetActive(false);
                    liveOpsQuestTimeIcon.gameObject.SetActive(false);
                }
            }
            else if (pveData != null)
            {
                adventureContent.gameObject.SetActive(false);
                questContent.gameObject.SetActive(false);
                pveContent.gameObject.SetActive(true);

                selectionButton.spriteState = pveSS;
                background.sprite = pveUp;

                selectionButton.interactable = true;

                // The raid card shows the portrait of the adventure the raid refers to.
                AdventureData fAdventureData = Game.instance.data.FindAdventure(pveData.adventure);
                questImage.LoadAsync(fAdventureData.uid);

                questName.text = pveData.name;
                cityRaid.text = Game.instance.text.GetText("city_raid",true,true,false);
                pveRewardShadow.LoadAsync("icon_" + pveData.loot);
                pveRewardImage.LoadAsync("icon_" + pveData.loot);

                // PvE duration starts from a shared constant and uses the operation boost instead
                // of the quest boost. Any nonzero operation boost selects the boosted material,
                // unlike the five-percent threshold used for quests.
                TimeSpan pveTimeSpan = TimeSpan.FromSeconds(Game.instance.data.constants.pveQuestDuration * (1f - operationBoost) * liveOpsMultiplier * (1f - Convert.ToSingle(Game.instance.user.Modifier.value["quest_multiplier"])));
                questTime.text = Utils.FormatTimeSpan(pveTimeSpan,false);

                if (operationBoost != 0f || liveOpsMultiplier != 1)
                {
                    questTime.fontSharedMaterial = boostedMaterial;
                }
                else
                {
                    questTime.fontSharedMaterial = unboostedMaterial;
                }

                // Sprite index 0 is drawn inline between the localized text and the time that
                // Update appends.
                _pveTimerTextSprite = string.Format("{0}{1}", Game.instance.text.GetText("ends_in", true, true, false), " <sprite=0> ");
            }
        }

        /// <summary>
        /// Every frame, a drawn PvE card recomputes its remaining time from the city's pveEnd Unix
        /// timestamp, converted to local time, minus the current local time.
        /// </summary>
        protected override void Update()
        {
            // update pve timer
            if (Game.instance.user != null)
            {
                if(pveData != null) {
                    if(_pveTimerTextSprite != null) {
                        DateTime pveEndTime = Utils.FromUnixTime((long)Game.instance.user.City.pveEnd).ToLocalTime();

                        endsIn.text = string.Format("{0}{1}", _pveTimerTextSprite, Utils.FormatTimeSpan(pveEndTime - DateTime.Now, false));
                    }
                }
            }
        }

        private void OnSelection()
        {
            // An ended raid leaves the card unselected and plays no sound.
            if (pveData != null && (bool)Game.instance.user.City.pveEnded)
            {
                return;
            }

            selected = true;

            if (adventureData != null)
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, adventureData.uid, eSoundId.eInvalidSoundId, 1f, 1f);
            }
            else if (pveData != null)
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_PveOpen, null, eSoundId.eInvalidSoundId, 1f, 1f);
            }
            else
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen, null, eSoundId.eInvalidSoundId, 1f, 1f);
            }
        }
    }
}
