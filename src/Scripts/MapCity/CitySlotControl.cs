/*
 * Shows one city improvement slot: building icon, mayor-pick marker, and a progress bar of
 * investment within this improvement's level. Selecting the slot opens a detail view. The
 * ImprovementData comes from data, and the slot redraws on every city change. It subscribes in
 * Initialize and unsubscribes in Shutdown. The selection button is enabled only when the user can
 * view buildings.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// The slot control that displays improvements through ObjectControl.data.
    /// </summary>
    public class CitySlotControl : SelectableObjectControl
    {
        public ImageLoader buildingImage;
        public Slider levelProgress;
        public SpriteRenderer mayorPickSprite;
        public ButtonController selectionButton;

        /// <summary>
        /// Null when data is unset or of another type, and OnUpdateUI then leaves the widgets
        /// unchanged.
        /// </summary>
        public ImprovementData improvementData
        {
            get
            {
                return data as ImprovementData;
            }
        }

        protected override void Initialize()
        {
            base.Initialize();
            selectionButton.onClick.AddListener(OnSelection);
            // Paired with the removal in Shutdown so the city stops calling this control once it
            // shuts down.
            Game.instance.user.City.callbackContext.onChanges += OnCityChange;
        }

        protected override void Shutdown()
        {
            base.Shutdown();
            selectionButton.onClick.RemoveListener(OnSelection);
            Game.instance.user.City.callbackContext.onChanges -= OnCityChange;
        }

        private void OnSelection()
        {
            ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
            // An improvement whose uid is not among the city's next improvements is shown as
            // maxed.
            view.isMaxed = !Game.instance.user.City.nextImprovementsUid.Contains(improvementData.uid);
            view.building = improvementData;
            view.ViewShow();
        }

        private void OnCityChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        protected override void OnUpdateUI()
        {
            if (improvementData != null)
            {
                bool isMayorPick = improvementData.family == Game.instance.user.City.mayorPick;
                if (isMayorPick)
                {
                    mayorPickSprite.sprite = Game.instance.assets.GetTexture("icon_mayor");
                }
                else
                {
                    // The marker is hidden by swapping in an invisible sprite instead of disabling
                    // the renderer.
                    mayorPickSprite.sprite = Game.instance.assets.GetInvisibleTexture();
                }

                buildingImage.LoadAsync("icon_building_" + improvementData.family);
                // The previous level's data, or null for a first-level improvement.
                ImprovementData prevImprovement = 
				Game.instance.user.City.GetPreviousImprovementData(improvementData);

                // Update level progress
                levelProgress.minValue = 0f;
                // The range covers only the amount between the previous level and this one. With a
                // previous amount of 100 and this one at 250 the range is 150, and a first level
                // at 250 gives a range of 250.
                levelProgress.maxValue = prevImprovement == null ? improvementData.amount :
                    improvementData.amount - prevImprovement.amount;
				if (prevImprovement != null && 
				    Game.instance.user.City.investments.ContainInvestment(improvementData.family))
                {
					// Investment is offset by the previous amount, so 180 invested with a previous
					// amount of 100 shows 80 of 150.
					levelProgress.value = 
                    Game.instance.user.City.investments.GetInvestment(improvementData.family) - prevImprovement.amount;
                }
				else if (Game.instance.user.City.investments.ContainInvestment(improvementData.family))
				{
					// With no previous level, the raw investment is the bar value.
					levelProgress.value = 
					Game.instance.user.City.investments.GetInvestment(improvementData.family);
				}
                else
                {
                    // With no investment recorded for this family, the bar is empty.
                    levelProgress.value = 0f;
                }

                // Re-evaluated on every refresh, including those triggered by city changes.
                selectionButton.interactable = Game.instance.user.CanViewBuildings();
            }
        }
    }
}
