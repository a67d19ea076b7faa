/*
 * Fills a daily goal popup from Game.instance.user.dailyGoal: a seven-day streak row, the current
 * objective and a countdown to the next goal. Start localizes the static labels, subscribes to the
 * goal's change callback and raises three player HUD counters; OnDestroy undoes each of these.
 * OnUpdateUI redraws the streak row and objective on Start and on every goal change. It also
 * caches the two flags that Update reads each frame to choose between the middle and bottom timer
 * label.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class DailyStreakPopupControl : Control
    {
        public TMPro.TextMeshProUGUI topTitle;

        public ButtonController exitButton;

        public Image[] streakBackground;

        public Image[] fragmentImages;

        public Image[] checkmark;

        public TMPro.TextMeshProUGUI[] days;

        public Sprite normalBackground;

        public Sprite selectedBackground;

        public TMPro.TextMeshProUGUI streakDescription;

        public RectTransform goalPanel;

        public ItemControl itemPrefab;

        private ItemControl objectiveItemControl;

        public RectTransform itemContent;

        public ImageLoader objectiveImage;

        public TMPro.TextMeshProUGUI dailyGoalText;

        public TMPro.TextMeshProUGUI middleTimer;

        public TMPro.TextMeshProUGUI bottomTimer;

        public ImageLoader midFragmentImage;

        public Material desaturate;

        public Material upcomingTextMaterial;

        public Material desaturateText;

        public ButtonController collectButton;

        /// <summary>
        /// Copied from user.CanSeeDaily. When false, no objective is drawn and Update builds no
        /// timer text.
        /// </summary>
        private bool _active;
        /// <summary>
        /// True when the goal has no uid, which is handled as waiting for the next goal: the middle
        /// timer is shown and the goal panel hidden.
        /// </summary>
        private bool _goalInCooldown;

        protected override void Start()
        {
            base.Start();

            this.exitButton.onClick.AddListener(OnExit);
            this.collectButton.onClick.AddListener(OnExit);

            this.topTitle.text = Game.instance.text.GetText("daily_goal");
            this.streakDescription.text = Game.instance.text.GetText("daily_streak_description");
            this.collectButton.text = Game.instance.text.GetText("got_it");

            string text = Game.instance.text.GetText("day");

            // The localized day text is used as a format string with a 1-based number, so days[0]
            // shows day 1.
            for (int i = 0; i < days.Length; i++)
            {
                days[i].text = string.Format(text, (i + 1));
            }

            Game.instance.user.dailyGoal.callbackContext.onChanges += OnDailyChanges;

            // Each of these HUD counters is incremented here and decremented in OnDestroy. The
            // pairs must stay balanced for the HUD to return to its earlier state.
            ++Game.instance.playerHud.shortMenu;
            ++Game.instance.playerHud.showGemsMode;
            ++Game.instance.playerHud.showGoldMode;

            this.OnUpdateUI();
        }

        protected override void OnDestroy()
        {
            Game.instance.user.dailyGoal.callbackContext.onChanges -= OnDailyChanges;

            this.exitButton.onClick.RemoveListener(OnExit);
            this.collectButton.onClick.RemoveListener(OnExit);

            --Game.instance.playerHud.shortMenu;
            --Game.instance.playerHud.showGemsMode;
            --Game.instance.playerHud.showGoldMode;
        }

        private void OnDailyChanges(object sender, CallbackArgs e)
        {
            this.OnUpdateUI();
        }

        private void OnUpdateUI()
        {
            DailyGoal goal = Game.instance.user.dailyGoal;
            // Position within the current week. For example, a streak of 9 gives 2: days 0 and 1
            // are drawn as collected with checkmarks, day 2 as the selected day, and days 3 to 6
            // desaturated.
            long streaksIndex = goal.streak % 7;

            // The last day of the week, index 6, loads a different middle fragment image from the
            // other days.
            this.midFragmentImage.LoadAsync(streaksIndex == 6 ? "fragment+bag.$ns" : "fragment.$ns");

            for (int i = 0; i < streakBackground.Length; i++)
            {
                // fragmentImages, days and checkmark are indexed with the same i, so each must be
                // at least as long as streakBackground.
                if (i < streaksIndex) // already got
                {
                    streakBackground[i].material = null;
                    fragmentImages[i].material = null;
                    days[i].fontSharedMaterial = upcomingTextMaterial;
                    checkmark[i].gameObject.SetActive(true);
                }
                else
                {
                    // Only the current day keeps its plain materials; later days get the
                    // desaturate materials.
                    streakBackground[i].material = (i == streaksIndex) ? null : desaturate;
                    fragmentImages[i].material = (i == streaksIndex) ? null : desaturate;
                    days[i].fontSharedMaterial = (i == streaksIndex) ? upcomingTextMaterial : desaturateText;
                    checkmark[i].gameObject.SetActive(false);
                }

                streakBackground[i].sprite = (i == streaksIndex) ? selectedBackground : normalBackground;
            }

            this._active = Game.instance.user.CanSeeDaily;
            this._goalInCooldown = string.IsNullOrEmpty(goal.uid);

            this.middleTimer.gameObject.SetActive(this._goalInCooldown);
            this.goalPanel.gameObject.SetActive(!this._goalInCooldown);
            
            if (this._active && !this._goalInCooldown)
            {
                // The objective item is cloned once and reused on later updates, so repeated goal
                // changes do not add more items under itemContent.
                if (this.objectiveItemControl == null)
                {
                    this.objectiveItemControl = Clone(this.itemPrefab, true);
                    this.objectiveItemControl.SetParent(this.itemContent);
                    this.objectiveItemControl.size = ItemControl.Size.Small;
                }

                string description = string.Empty;
                string formalText = Game.instance.text.GetText(goal.data.description);
                string itemData = string.Empty;
                string adventureName = string.Empty;
                string improvementFamilyName = string.Empty;

                ItemData itemDataToCheck = null;

                // Every case passes the remaining count, quantity minus current, as the first
                // format argument; quantity 5 with current 2 shows 3. Item goals show the item
                // control; the other types hide it and load an icon into objectiveImage. An
                // unmatched type leaves the description empty.
                switch (goal.type)
                {
                    case "ci":
                    case "si":

                        itemDataToCheck = Game.instance.data.FindItem(goal.what);
                        itemData = itemDataToCheck.name;
                        // A positive extra is treated as an item quality. Its localized name goes
                        // before the item name, and the same value sets the item control's
                        // quality.
                        itemData = goal.extra > 0 ? string.Format("{0} {1}", Game.instance.data.GetText("item_quality_" + goal.extra), itemData) : itemData;
                        description = string.Format(formalText, (goal.quantity - goal.current), itemData);
                        this.objectiveItemControl.gameObject.SetActive(true);
                        this.objectiveImage.gameObject.SetActive(false);
                        this.objectiveItemControl.quality = Convert.ToInt32(goal.extra);
                        this.objectiveItemControl.data = itemDataToCheck;

                        break;
                    case "ct":
                    case "st":

                        string itemDataTypeText = Game.instance.text.GetText(goal.what);
                        description = string.Format(formalText, (goal.quantity - goal.current), itemDataTypeText);
                        this.objectiveItemControl.gameObject.SetActive(false);
                        this.objectiveImage.gameObject.SetActive(true);
                        this.objectiveImage.LoadAsync("itemtype_" + goal.what);

                        break;
                    case "qt":

                        AdventureData questDataToCheck = Game.instance.data.FindAdventure(goal.what);
                        adventureName = Game.instance.text.GetAdventuresText(questDataToCheck);
                        description = string.Format(formalText, (goal.quantity - goal.current), adventureName);
                        this.objectiveItemControl.gameObject.SetActive(false);
                        this.objectiveImage.gameObject.SetActive(true);
                        this.objectiveImage.LoadAsync(questDataToCheck.uid + "_small");

                        break;
                    case "qs":

                        itemDataToCheck = Game.instance.data.FindItem(goal.what);
                        itemData = itemDataToCheck.name;
                        description = string.Format(formalText, (goal.quantity - goal.current), itemData);
                        this.objectiveItemControl.gameObject.SetActive(true);
                        this.objectiveImage.gameObject.SetActive(false);
                        this.objectiveItemControl.data = itemDataToCheck;

                        break;
                    case "cv":

                        // Improvement goals use the first entry of the named family for both the
                        // shown name and the icon asset.
                        ImprovementData improvementDataToCheck = Game.instance.data.ImprovementFamilies[goal.what][0];
                        improvementFamilyName = Game.instance.data.FindImprovementName(improvementDataToCheck);
                        description = string.Format(formalText, (goal.quantity - goal.current), improvementFamilyName);
                        this.objectiveItemControl.gameObject.SetActive(false);
                        this.objectiveImage.gameObject.SetActive(true);
                        this.objectiveImage.LoadAsync("icon_building_" + improvementDataToCheck.assetName);

                        break;
                    case "tb":
                    case "tf":

                        description = string.Format(formalText, (goal.quantity - goal.current));
                        this.objectiveItemControl.gameObject.SetActive(false);
                        this.objectiveImage.gameObject.SetActive(true);
                        this.objectiveImage.LoadAsync("icon_trade");
                        
                        break;
                }

                this.dailyGoalText.text = description;
            }
        }

        private void OnExit()
        {
            WindowManager.instance.RemovePopupWindow();
        }
        
        void Update()
        {
            string extraTimeText = string.Empty;

            // Counts down to localFinishAt from the local clock. When the goal is not visible, no
            // text is built and neither label changes.
            if (this._active)
            {
                System.TimeSpan goalTime = Game.instance.user.dailyGoal.localFinishAt - DateTime.Now;

                extraTimeText = Utils.FormatTimeSpan(goalTime, false);
            }

            // An empty formatted span leaves both labels at their last text. Otherwise the line
            // goes to the middle label while waiting for the next goal, and to the bottom label
            // while a goal is active.
            if (!string.IsNullOrEmpty(extraTimeText))
            {
                if (this._goalInCooldown)
                {
                    middleTimer.text = string.Format("{0} <sprite=0> {1}", Game.instance.text.GetText("next_goal_in"), extraTimeText);
                }
                else
                {
                    bottomTimer.text = string.Format("{0} <sprite=0> {1}", Game.instance.text.GetText("next_goal_in"), extraTimeText);
                }
            }
        }
    }
}
