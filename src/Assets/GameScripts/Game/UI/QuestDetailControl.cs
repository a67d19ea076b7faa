/*
 * Shows the detail panel for one quest, whose data may be an adventure, a quest reward definition
 * or a PvE encounter, and keeps the panel in step with that data. Setting questInfo moves the
 * event subscriptions from the old QuestInfo to the new one: quester changes, user modifiers, and
 * city PvE items for PvE quests. It then redraws. Every subscribed event, every difficulty toggle
 * and an accepted boss toggle end in UpdateUI. UpdateUI picks the visible sections from the kind
 * of data, sums hero power with and without the quest's compiled powers to get the group bonus,
 * and fills the required-power bar. Start wires the toggle handlers. OnDestroy unwires them and
 * clears questInfo so its subscriptions are dropped.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;

namespace Bellanor
{
    public class QuestDetailControl : Control
    {
        public TextMeshProUGUI totalPower;
        public TextMeshProUGUI groupBonusTitle;
        public TextMeshProUGUI groupBonus;
        public Image gemImage;
        public RectTransform requiredPowerRect;
        public TextMeshProUGUI requiredPowerTitle;
        public Slider requiredPowerBar;
        public Image powerBarFill;
        public Sprite powerBarFillYellow;
        public Sprite powerBarFillGray;
        public TextMeshProUGUI requiredPower;

        public RectTransform adventureRect;
        public Slider adventureBossProgress;
        public ButtonToggleController adventureBossButton;
        public Sprite adventureButtonExplore;
        public Sprite adventureButtonFight;
        public Sprite adventureButtonUntoggled;

        public RectTransform skillUnlockPanel;
        public ImageLoader skillUnlockImage;
        public TextMeshProUGUI skillUnlockText;
        public TextMeshProUGUI skillUnlockLevelText;

        public ButtonToggleController pveEasyButton;
        public ImageLoader pveEasyImage;
        public ButtonToggleController pveNormalButton;
        public ImageLoader pveNormalImage;
        public ButtonToggleController pveHardButton;
        public ImageLoader pveHardImage;

        QuestInfo _questInfo;

        /// <summary>
        /// The panel's pending boss choice. OnBossToggle flips it, and UpdateUI sets it back to
        /// false when progress is full and the player has not toggled the button.
        /// </summary>
        bool _isBoss;
        /// <summary>
        /// Set when the player toggles the boss button on an adventure that can fight its boss.
        /// Every questInfo assignment clears it. While it is set, UpdateUI no longer untoggles the
        /// button or clears _isBoss.
        /// </summary>
        bool _activatedBoss;

        public QuestInfo questInfo
        {
            get
            {
                return _questInfo;
            }

            set
            {
                // Resets the flag so a newly shown quest does not inherit the previous quest's
                // boss toggle.
                _activatedBoss = false;
                if (_questInfo != null)
                {
                    // Unsubscribes from the outgoing instance before replacing it; otherwise its
                    // events would keep redrawing this panel.
                    questInfo.onQuestersChange -= OnQuestInfoUpdate;
                    Game.instance.user.Modifier.onChange -= OnModifierChange;
                    // The city PvE subscription exists only for PvE quests, so unsubscribing
                    // checks the same condition that subscribing did.
                    if (_questInfo.pveInfo != null)
                    {
                        Game.instance.user.City.pveItem.onChange -= OnCityPveItemChange;
                    }
                }
                _questInfo = value;
                if (_questInfo != null)
                {
                    questInfo.onQuestersChange += OnQuestInfoUpdate;
                    Game.instance.user.Modifier.onChange += OnModifierChange;
                    if (_questInfo.pveInfo != null)
                    {
                        Game.instance.user.City.pveItem.onChange += OnCityPveItemChange;
                    }
                }
                // When the value is null, UpdateUI returns at once and the previous display stays
                // on screen.
                UpdateUI();
            }
        }

        public QuestControl questControl { get; set; }

        protected override void Start()
        {
            base.Start();

            skillUnlockText.text = Game.instance.text.GetText("ability_unlock");
            requiredPowerTitle.text = Game.instance.text.GetText("quest_required_power");
            adventureBossButton.onToggled += OnBossToggle;
            pveEasyButton.onToggled += OnPveEasyToggle;
            pveNormalButton.onToggled += OnPveNormalToggle;
            pveHardButton.onToggled += OnPveHardToggle;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            adventureBossButton.onToggled -= OnBossToggle;
            pveEasyButton.onToggled -= OnPveEasyToggle;
            pveNormalButton.onToggled -= OnPveNormalToggle;
            pveHardButton.onToggled -= OnPveHardToggle;
            // Runs the setter with null, which removes the quester, modifier and city
            // subscriptions held for the current quest.
            questInfo = null;
        }

        private void OnBossToggle()
        {
            // Relies on questInfo wrapping AdventureData. SingleOrDefault gives null when the user
            // has no status for this adventure.
            AdventureStatus adventureStatus = Game.instance.user.AdventureStatuses.SingleOrDefault(x => x.uid == questInfo.adventureData.uid);
            if (adventureStatus != null && adventureStatus.canBattleBoss)
            {
                _activatedBoss = true;
                _isBoss = !_isBoss;
                // If any of the user's quests on this adventure is already a boss fight, the flip
                // is undone and the button is turned back off, so at most one boss battle per
                // adventure can be started from here.
                if (Game.instance.user.Quests.Count(x => x.Uid == questInfo.adventureData.uid && (bool)x.IsBoss) > 0)
                {
                    _isBoss = false;
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_already_battling_boss"), InfoPanel.MessageType.Error);
                    adventureBossButton.isToggled = false;
                }
                else
                {
                    // Writes through to QuestInfo.isBoss, which also fires its onBossChanged.
                    questInfo.isBoss = _isBoss;
                    UpdateUI();
                }
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_boss_unavailable"), InfoPanel.MessageType.Error);
            }
        }

        void OnPveEasyToggle()
        {
            questInfo.pveInfo.difficulty = PveInfo.Difficulty.Easy;
            // Stores the choice as 0, 1 or 2 under a key that includes the user id, so each user
            // has a separate saved difficulty.
            Game.instance.gameCookie.SetInt("PveQuestDifficulty:" + Game.instance.user.Id, 0);
            UpdateUI();
        }

        void OnPveNormalToggle()
        {
            questInfo.pveInfo.difficulty = PveInfo.Difficulty.Normal;
            Game.instance.gameCookie.SetInt("PveQuestDifficulty:" + Game.instance.user.Id, 1);
            UpdateUI();
        }

        void OnPveHardToggle()
        {
            questInfo.pveInfo.difficulty = PveInfo.Difficulty.Hard;
            Game.instance.gameCookie.SetInt("PveQuestDifficulty:" + Game.instance.user.Id, 2);
            UpdateUI();
        }

        void OnCityPveItemChange(object sender, CallbackArg arg)
        {
            UpdateUI();
        }

        void OnQuestInfoUpdate()
        {
            UpdateUI();
        }

        void OnModifierChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }

        void UpdateUI()
        {
            if (questInfo == null)
            {
                return;
            }

            // Off by default. It is enabled again only below, once boss progress is full.
            adventureBossButton.button.enabled = false;
            if (questInfo.adventureData != null)
            {
                groupBonusTitle.text = Game.instance.text.GetText("quest_group_bonus");
                gemImage.gameObject.SetActive(false);
                skillUnlockPanel.gameObject.SetActive(false);
                adventureRect.gameObject.SetActive(true);

                AdventureStatus adventureStatus = Game.instance.user.AdventureStatuses.SingleOrDefault(x => x.uid == questInfo.adventureData.uid);
                adventureBossProgress.minValue = 0;
                if (adventureStatus != null)
                {
                    if (adventureStatus.isCompleted)
                    {
                        adventureRect.gameObject.SetActive(false);
                    }
                    else
                    {
                        adventureBossProgress.maxValue = adventureStatus.threshold;
                        // Clears are clamped to the threshold. With 7 clears and a threshold of 5,
                        // the bar reads 5 / 5 and the button becomes enabled.
                        adventureBossProgress.value = System.Math.Min((long)adventureStatus.clears, (long)adventureStatus.threshold);
                        adventureBossButton.text = !_questInfo.isBoss ? string.Format("{0} / {1}", adventureBossProgress.value, adventureBossProgress.maxValue) : Game.instance.text.GetText("quest_preparation_fight");
                        adventureBossButton.button.enabled = adventureBossProgress.value == adventureBossProgress.maxValue;
                        if (adventureBossProgress.value != adventureBossProgress.maxValue)
                        {
                            // While progress is incomplete, the button is held in its toggled
                            // state.
                            adventureBossButton.isToggled = true;
                        }
                        else if (!_activatedBoss)
                        {
                            // At full progress, and with no player toggle yet, the button starts
                            // untoggled and the local boss choice is cleared. questInfo.isBoss is
                            // not changed here.
                            adventureBossButton.isToggled = false;
                            _isBoss = false;
                        }
                    }
                }
                else
                {
                    adventureBossProgress.maxValue = 1;
                    adventureBossProgress.value = 0;
                    // With no status yet, the bar is empty and the text uses adventureData.ex1 as
                    // the denominator.
                    adventureBossButton.text = string.Format("{0} / {1}", adventureBossProgress.value, questInfo.adventureData.ex1);
                }

                // When not fighting the boss, the title is the fight label followed by the boss
                // name; when fighting it, the title is the boss name alone.
                adventureBossButton.title = !_questInfo.isBoss ? string.Format("{0} {1}", Game.instance.text.GetText("quest_preparation_fight"), Game.instance.text.GetDialogsText("boss_" + questInfo.adventureData.uid)) : Game.instance.text.GetDialogsText("boss_" + questInfo.adventureData.uid);
            }
            else
            {
                groupBonusTitle.text = questInfo.questData != null ? Game.instance.text.GetText("reward") : Game.instance.text.GetText("quest_group_bonus");
                adventureRect.gameObject.SetActive(false);
                skillUnlockPanel.gameObject.SetActive(questInfo.questData != null);

                if (questInfo.questData != null)
                {
                    // Previews the skill that the first quester's current Story stage unlocks.
                    // This needs at least one quester when questData is set.
                    PvpPowerData pvpPowerData = questInfo.questers[0].pvpPowersInfo[(int) questInfo.questers[0].Story].pvpPowerData;
                    string suffix = pvpPowerData.uid.Substring(pvpPowerData.uid.Length - 1);
                    int level;
                    bool isValidInt = int.TryParse(suffix, out level);
                    // A trailing digit is taken as the level, and the image for level 1 is loaded:
                    // uid "fireball3" loads "fireball1" and shows level 3 in Roman numerals.
                    // Without a digit, the full uid is loaded and level stays 0.
                    skillUnlockImage.LoadAsync(isValidInt ? pvpPowerData.uid.Substring(0, pvpPowerData.uid.Length - 1) + 1 : pvpPowerData.uid);
                    skillUnlockLevelText.text = Utils.FormatToRoman(level);
                }

                gemImage.gameObject.SetActive(questInfo.questData != null);
            }

            requiredPowerBar.minValue = 0;
            requiredPowerBar.maxValue = 1;
            AdventureData adventureData = questInfo.adventureData;
            QuestData questData = questInfo.questData;
            PveInfo pveInfo = questInfo.pveInfo;
            // totalPvpPower sums each hero's power without quest modifiers, and totalPower sums it
            // with them. Their ratio gives the group bonus.
            double totalPvpPower = 0;
            double totalPower = 0;
            if (questInfo.questers != null)
            {
                for (int i = 0; i < questInfo.questers.Count; ++i)
                {
                    Customer hero = questInfo.questers[i];
                    totalPvpPower += hero.GetHeroPowerInfo(new Customer.Powers(hero), false).power;

                    // compiledPowers.heroes is indexed in parallel with questers. QuestInfo
                    // rebuilds it on every quester change to keep the two lists aligned.
                    Customer.Powers powers = questInfo.compiledPowers.heroes[i];
                    Customer.HeroPowerInfo heroPowerInfo = hero.GetHeroPowerInfo(powers, false);
                    double power = heroPowerInfo.power;
                    // The survival bonus grows with the number of other members. With 3 heroes,
                    // party_survival 0.1 and power 1000, this gives 1000 × 1.2 = 1200, floored per
                    // hero.
                    power *= 1 + powers.party_survival * (questInfo.questers.Count - 1);
                    totalPower += System.Math.Floor(power);
                }
            }

            if (adventureData != null || questData != null || pveInfo != null)
            {
                // The required-power section is shown only for adventures and PvE quests; plain
                // quest data shows only its reward.
                requiredPowerRect.gameObject.SetActive(adventureData != null || pveInfo != null);

                if (questData != null)
                {
                    // Shows the reward quantity in place of a percentage. totalPower text is not
                    // updated on this path.
                    groupBonus.text = Utils.FormatNumber(Game.instance.data.FindQuestRewardData(questData.uid).qty, ',');
                }
                else if (questInfo.questers != null && questInfo.questers.Count > 0)
                {
                    this.totalPower.text = Utils.FormatNumber(totalPower, ',');
                    // Bonus as a percentage: totalPower 1200 over totalPvpPower 1000 gives +20%.
                    groupBonus.text = string.Format("+{0}%", Utils.RealRound((totalPower / totalPvpPower - 1) * 100));
                }
                else
                {
                    this.totalPower.text = "0";
                    groupBonus.text = "-";
                }

                if (adventureData != null)
                {
                    requiredPower.text = Utils.FormatNumber(adventureData.required, ',');
                    // The ratio can exceed 1, for example 1500 / 1000 = 1.5. The slider's max of 1
                    // shows it as full, and the fill turns yellow once the requirement is met.
                    requiredPowerBar.value = System.Convert.ToSingle(totalPower / adventureData.required);
                    this.powerBarFill.sprite = totalPower >= adventureData.required ? this.powerBarFillYellow : this.powerBarFillGray;
                }
                else if (pveInfo != null)
                {
                    requiredPower.text = Utils.FormatNumber(pveInfo.requiredPower, ',');
                    requiredPowerBar.value = System.Convert.ToSingle(totalPower / pveInfo.requiredPower);
                    this.powerBarFill.sprite = totalPower >= pveInfo.requiredPower ? this.powerBarFillYellow : this.powerBarFillGray;

                    // pveDifficulties is read at indices 0, 1 and 2 for easy, normal and hard, so
                    // it must hold at least three entries.
                    long lootMin = pveInfo.pveDifficulties[0].minLoot;
                    long lootMax = pveInfo.pveDifficulties[0].maxLoot;
                    pveEasyButton.isToggled = pveInfo.difficulty == PveInfo.Difficulty.Easy;
                    // A range is shown only when minimum and maximum differ; otherwise a single
                    // number is shown.
                    if (lootMin != lootMax)
                    {
                        pveEasyButton.text = string.Format("{0} - {1}", lootMin, lootMax);
                    }
                    else
                    {
                        pveEasyButton.text = string.Format("{0}", lootMin);
                    }
                    // The three difficulties all load the same loot icon, since they share
                    // pveInfo.pveData.loot.
                    pveEasyImage.LoadAsync("icon_" + pveInfo.pveData.loot);

                    lootMin = pveInfo.pveDifficulties[1].minLoot;
                    lootMax = pveInfo.pveDifficulties[1].maxLoot;
                    pveNormalButton.isToggled = pveInfo.difficulty == PveInfo.Difficulty.Normal;
                    if (lootMin != lootMax)
                    {
                        pveNormalButton.text = string.Format("{0} - {1}", lootMin, lootMax);
                    }
                    else
                    {
                        pveNormalButton.text = string.Format("{0}", lootMin);
                    }
                    pveNormalImage.LoadAsync("icon_" + pveInfo.pveData.loot);

                    lootMin = pveInfo.pveDifficulties[2].minLoot;
                    lootMax = pveInfo.pveDifficulties[2].maxLoot;
                    pveHardButton.isToggled = pveInfo.difficulty == PveInfo.Difficulty.Hard;
                    if (lootMin != lootMax)
                    {
                        pveHardButton.text = string.Format("{0} - {1}", lootMin, lootMax);
                    }
                    else
                    {
                        pveHardButton.text = string.Format("{0}", lootMin);
                    }
                    pveHardImage.LoadAsync("icon_" + pveInfo.pveData.loot);
                }
            }
        }
    }
}
