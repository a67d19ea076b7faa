/*
 * Shows one unlock step of an item's progression: a progress bar, the required crafting amount,
 * and a reward panel chosen by the unlock type (power, price, quality, recipe, resource or time).
 * The caller sets data to an ItemUnlockData, plus ii and progress, and OnUpdateUI reads all three
 * to switch on one panel group and fill its texts and images. Initialize adds the tooltip listener
 * and Shutdown removes it, clears the state and hides every panel group so the control can be
 * reused. One lazily cloned item control is shared by the quality, recipe and resource cases and
 * moved under whichever container they need.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class DetailItemProgressControl : ObjectControl
    {
        public Slider progressBar;

        public RectTransform unlockCenter;
        public ImageLoader unlockCenterImage;
        public TMPro.TextMeshProUGUI unlockCenterText;

        public RectTransform unlockLeft;
        public ImageLoader unlockLeftImage;
        public TMPro.TextMeshPro unlockLeftText;

        public Material[] qualitiesMat;

        public RectTransform unlockRecipe;
        public RectTransform unlockRecipeItemContent;

        public RectTransform unlockMasterRecipe;
        public RectTransform unlockMasterRecipeItemContent;

        public ImageLoader unlockMasterRecipePowerImage;
        public TMPro.TextMeshProUGUI unlockMasterRecipePowerText;
        public TMPro.TextMeshProUGUI unlockPowerSeparator;
        public TMPro.TextMeshProUGUI unlockPowerItemQuality;
        public TMPro.TextMeshProUGUI unlockPowerRank;

        public TMPro.TextMeshProUGUI unlockDescription;

        public TextMeshProControl craftingText;

        public ButtonController tooltipButton;

        public TooltipControl tooltipPrefab;
        public ItemControl itemPrefab;

        private ItemControl itemControl;
        private string _tooltipDescription;

        /// <summary>
        /// Null when data is not an ItemUnlockData, so OnUpdateUI only reads it after checking that
        /// data is set.
        /// </summary>
        private ItemUnlockData uData { get { return data as ItemUnlockData; } }

        /// <summary>
        /// Inventory item shown by the item control in the Quality case.
        /// </summary>
        public InventoryItem ii { get; set; }

        /// <summary>
        /// Slider value; exactly 0 also picks the "normal" crafting-text material, while any other
        /// value picks "disabled".
        /// </summary>
        public float progress { get; set; }

        protected override void Initialize()
        {
            base.Initialize();
            tooltipButton.onClick.AddListener(OnTooltip);
        }

        protected override void Shutdown()
        {
            base.Shutdown();
            // Clearing data makes a later OnUpdateUI skip all work until the caller assigns new
            // unlock data.
            data = null;
            ii = null;
            progress = 0;
            // The item control is kept for reuse by ParentItemControl; only its data is dropped.
            if (itemControl != null)
                itemControl.data = null;
            unlockCenter.gameObject.SetActive(false);
            unlockLeft.gameObject.SetActive(false);
            unlockRecipe.gameObject.SetActive(false);
            unlockMasterRecipe.gameObject.SetActive(false);
            tooltipButton.onClick.RemoveListener(OnTooltip);
        }

        protected override void OnUpdateUI()
        {
            if (data != null)
            {
                progressBar.value = progress;

                craftingText.text = Utils.FormatNumber(uData.required, ',');

                craftingText.SetMaterial(progress == 0 ? "normal" : "disabled");

                unlockDescription.text = string.Empty;
                // The button stays disabled unless the Power case finds the power and builds a
                // tooltip description.
                tooltipButton.interactable = false;

                switch (uData.type)
                {
                    case ItemUnlockData.Type.Power:
                        
                        unlockMasterRecipe.gameObject.SetActive(true);
                        // Dropping the reference together with the content's children means the
                        // next Quality, Recipe or Resource case gets a fresh clone from
                        // ParentItemControl.
                        itemControl = null;
                        Utils.DestroyChildren(unlockMasterRecipeItemContent, true);
                        // Power could be this future_slayer2 or whis_blessing0  which is invalid.
                        // We only want the 1 which is basic level of power.
                        var last = uData.bonus.Substring(uData.bonus.Length - 1);
                        var quality = 0;
                        // A trailing digit gives the rank: a bonus ending in 3 yields quality 3
                        // and the same id ending in 1; a non-digit ending leaves quality 0 and the
                        // id unchanged; a trailing 0 yields quality 0, so no rank text is shown.
                        var isInt = int.TryParse(last, out quality);
                        var updated = isInt ? uData.bonus.Substring(0, uData.bonus.Length - 1) + "1" : uData.bonus;
                        unlockMasterRecipePowerImage.LoadAsync(updated);
                        var name = Game.instance.text.GetPowerName(updated);
                        unlockPowerRank.text = quality > 0 ? $"<size=-10>{Utils.FormatToRoman(quality)}" : string.Empty;
                        unlockMasterRecipePowerText.text = $"{name}{(quality > 0 ? $" {Utils.FormatToRoman(quality)}" : string.Empty)}";
                        unlockPowerItemQuality.text = Game.instance.text.GetText("item_quality_" + uData.bonusQuantity, true, true, false);
                        // bonusQuantity indexes the material array, so it must be within the range
                        // of qualitiesMat.
                        unlockPowerItemQuality.fontSharedMaterial = qualitiesMat[uData.bonusQuantity];

                        // Set tooltip power info if power found
                        var powerData = Game.instance.data.FindPower(uData.bonus);
                        if (powerData != null)
                        {
                            tooltipButton.interactable = true;
                            var powerDesc = Game.instance.text.GetPowerDescription(powerData);
                            var tooltiptext = $"{name}\n{powerDesc}";
                            var isVarInRank = Utils.FastIndexOf(tooltiptext, "%") >= 0;
                            // The "{0}" in the description gets the modifier value; when the text
                            // holds "%", it is scaled to a whole positive percent, e.g. -0.15
                            // becomes 15.
                            _tooltipDescription = string.Format(tooltiptext, isVarInRank ? Mathf.Abs(Mathf.RoundToInt((float)powerData.modifierValue * 100f)).ToString() : powerData.modifierValue.ToString());
                            if (powerData.condition == "leader")
                            {
                                _tooltipDescription += " " + Game.instance.text.GetText("power_condition_leader", true, true, false);
                            }
                        }
                        break;

                    case ItemUnlockData.Type.Price:
                        unlockCenter.gameObject.SetActive(true);
                        unlockCenterImage.LoadAsync("icon_coin");
                        unlockCenterText.text = $"+{uData.bonus}%";
                        unlockDescription.text = Game.instance.text.GetText("item_level_up_price_description", true, true, false);
                        break;

                    case ItemUnlockData.Type.Quality:
                        unlockMasterRecipe.gameObject.SetActive(true);
                        ParentItemControl(unlockMasterRecipeItemContent);
                        // Would expect this item to be bonus: 1 , no bonusQuantity therefore
                        itemControl.quality = Convert.ToInt32(uData.bonus);
                        itemControl.data = ii;
                        unlockMasterRecipePowerImage.LoadAsync("invisible");
                        unlockMasterRecipePowerText.text = string.Empty;
                        unlockDescription.text = Game.instance.text.GetText("item_level_up_quality_description", true, true, false);
                        unlockPowerItemQuality.text = string.Empty;
                        unlockPowerSeparator.text = string.Empty;
                        unlockPowerRank.text = string.Empty;
                        break;

                    case ItemUnlockData.Type.Recipe:
                        unlockRecipe.gameObject.SetActive(true);
                        ParentItemControl(unlockRecipeItemContent);
                        var tempitem = Game.instance.data.FindItem(uData.bonus);
                        itemControl.quality = 0;
                        itemControl.data = tempitem;
                        unlockDescription.text = Game.instance.text.GetText("item_level_up_new_recipe", true, true, false);
                        break;

                    case ItemUnlockData.Type.Resource:
                        unlockLeft.gameObject.SetActive(true);
                        // A bonus naming a known item is drawn through the item control placed
                        // over a blank image; any other bonus is loaded as an image id directly.
                        if (Game.instance.data.Items.ContainsKey(uData.bonus))
                        {
                            unlockLeftImage.LoadAsync("invisible");
                            // The item control becomes a child of the image itself, so it takes
                            // the image's position.
                            ParentItemControl(unlockLeftImage.GetComponent<RectTransform>());
                            var item = Game.instance.data.FindItem(uData.bonus);
                            itemControl.quality = 0;
                            itemControl.data = item;
                        }
                        else
                        {
                            unlockLeftImage.LoadAsync(uData.bonus);
                        }
                        // bonusQuantity is the amount consumed, shown with a leading minus.
                        unlockLeftText.text = $"-{uData.bonusQuantity}";
                        unlockDescription.text = Game.instance.text.GetText("item_level_up_resource_description", true, true, false);
                        break;

                    case ItemUnlockData.Type.Time:
                        unlockCenter.gameObject.SetActive(true);
                        unlockCenterImage.LoadAsync("icon_time");
                        unlockCenterText.text = $"-{uData.bonus}%";
                        unlockDescription.text = Game.instance.text.GetText("item_level_up_time_description", true, true, false);
                        break;
                }
            }
        }

        private void ParentItemControl(RectTransform rt)
        {
            // Cloned once and reused on later updates; every call resets the size and moves it
            // under the given container.
            if (itemControl == null) itemControl = Control.Clone(itemPrefab, true);
            itemControl.size = ItemControl.Size.Small;
            itemControl.SetParent(rt);
        }

        private void OnTooltip()
        {
            // The description is only filled in the Power case, and the button is only
            // interactable when that power was found.
            if (!string.IsNullOrEmpty(_tooltipDescription))
            {
                var tooltipControl = Control.Clone(tooltipPrefab, false);
                // The tooltip is anchored to the master-recipe content, where the power is shown.
                tooltipControl.Init(unlockMasterRecipeItemContent, _tooltipDescription, null);
            }
        }
    }
}
