/*
 * Runs the city screen's heads-up display: a back button that returns to the tavern or workshop, a
 * badge on that button, and a panel promoting the mayor's pick. Start caches the previous layout,
 * which decides both the back target and which user list, quests or slots, the badge watches.
 * OnDestroy uses the same cached layout to unsubscribe from that list. Changes to the mayor pick
 * rerun UpdateUI, which fills the panel and caches the data that OnMayorChoice shows in a detail
 * view. While visiting, the back button, fame display and mayor panel are hidden.
 */
using UnityEngine;
using System.Linq;
using Random = UnityEngine.Random;

namespace Bellanor
{
	public class CityHudControl : Control
	{
		public ButtonController         back;
		public UnityEngine.UI.Image     backNotification;
        public RectTransform            mayorChoicePanel;
        public ButtonController         mayorChoiceButton;
        public ImageLoader              mayorChoiceImage;
	    public RectTransform            mayorChoiceShadowRoot;

        public CityFameHudControl       fameControl;

        /// <summary>
        /// Captured once in Start; GoBack and OnDestroy depend on it staying the same, so the back
        /// target and the list unsubscribed match what Start chose.
        /// </summary>
        private ViewLayout              _previousView;

        /// <summary>
        /// Set only by UpdateUI when the panel is shown; OnMayorChoice passes it to the detail
        /// view.
        /// </summary>
        private ImprovementData         _mayorPickData;
        /// <summary>
        /// True when the pick has no next improvement, in which case the current improvement's data
        /// is passed on instead.
        /// </summary>
        private bool                    _isMaxed;

        protected override void Start()
		{
		    base.Start();

		    back.onClick.AddListener(GoBack);
		    back.text = Game.instance.text.GetText("back", true, true);
            _previousView = Game.instance.views.previousLayout;

            if (_previousView is LayoutTavern)
		    {
		        // The badge starts visible only if at least one quest has State "done"; for any
		        // other previous layout it tracks finished slots instead.
		        backNotification.gameObject.SetActive((from x in Game.instance.user.Quests where (string) x.State == "done" select x).Count() > 0);
		        Game.instance.user.Quests.onChildChange += OnSlotsChanges;
		    }
		    else
		    {
                backNotification.gameObject.SetActive((from x in Game.instance.user.Slots where (bool) x.Done select x).Count() > 0);
                Game.instance.user.Slots.onChildChange += OnSlotsChanges;
            }

            Game.instance.user.City.mayorPick.onChange += UpdateMayorChoicePanel;
		    mayorChoiceButton.onClick.AddListener(OnMayorChoice);

            UpdateUI();
        }

        protected override void OnDestroy()
		{
		    base.OnDestroy();

		    back.onClick.RemoveListener(GoBack);
            
            if (_previousView is LayoutTavern)
            {
                Game.instance.user.Quests.onChildChange -= OnSlotsChanges;
            }
            else
            {
                Game.instance.user.Slots.onChildChange -= OnSlotsChanges;
            }

            Game.instance.user.City.mayorPick.onChange -= UpdateMayorChoicePanel;
            mayorChoiceButton.onClick.RemoveListener(OnMayorChoice);
        }

        private void OnSlotsChanges(object sender, CallbackArg e)
        {
            // Any child change turns the badge on without rechecking the done state, and nothing
            // in this class turns it back off.
            backNotification.gameObject.SetActive(true);
        }

        private void UpdateMayorChoicePanel(object sender, CallbackArg e)
        {
            UpdateUI();
        }

        public void GoBack()
		{
			// Does nothing while the view system is busy, so a tap during a transition starts no
			// state change.
			if (Game.instance.views.IsIdle())
			{
                if (_previousView is LayoutTavern)
				{
					Game.instance.gameMachine.TransitionTo<StateTavern>();
					Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoTavern);
				}
                else
				{
					Game.instance.gameMachine.TransitionTo<StateWorkshop>();
					Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoShop);
				}
			}
		}

	    private void UpdateUI()
	    {
	        if (!Game.instance.visiting)
	        {
	            // The constant is scaled to a percent before formatting, so a discount of 0.1
	            // appears as 10.
	            mayorChoiceButton.text = string.Format(Game.instance.text.GetText("mayor_percent_off_investments", true, true),
	                (Game.instance.data.constants.cityMayorPickDiscount * 100));

                mayorChoiceButton.title = Game.instance.text.GetText("mayors_choice", true, true);
	            
	            // The panel shows only when a pick is set and the city already holds an
	            // improvement of that family.
	            if (!string.IsNullOrEmpty(Game.instance.user.City.mayorPick) && Game.instance.user.City.improvements.ContainsFamily(Game.instance.user.City.mayorPick))
	            {
	                mayorChoicePanel.gameObject.SetActive(true);

	                _mayorPickData = Game.instance.user.City.GetNextFamilyImprovementData(Game.instance.user.City.mayorPick);
	                _isMaxed = false;
	                // A null next improvement marks the family as maxed, and the current
	                // improvement's data is used for the image, shadow and detail view.
	                if (_mayorPickData == null)
	                {
	                    _isMaxed = true;
	                    _mayorPickData = Game.instance.user.City.GetImprovementData(Game.instance.user.City.mayorPick);
	                }

	                mayorChoiceImage.LoadAsync("building_" + _mayorPickData.assetName);

                    // The old shadow is cleared first so that reruns on pick changes don't stack
                    // several shadows.
                    Utils.DestroyChildren(mayorChoiceShadowRoot, true);

	                var shadowAsset = Game.instance.assets.CloneGameObject(_mayorPickData.assetName + "_shadow_mc");

                    // A null clone leaves the shadow root empty while the rest of the panel still
                    // shows.
                    if (shadowAsset != null)
	                {
                        shadowAsset.transform.SetParent(mayorChoiceShadowRoot, false);
                    }
	            }
	            else
	            {
	                mayorChoicePanel.gameObject.SetActive(false);
	            }
	        }
	        else
	        {
	            // Visiting hides every control that acts on the player's own city, including the
	            // mayor panel, so OnMayorChoice cannot be reached.
	            back.gameObject.SetActive(false);
                fameControl.gameObject.SetActive(false);
                mayorChoicePanel.gameObject.SetActive(false);
	        }
	    }

	    private void OnMayorChoice()
	    {
	        // Uses the data cached by the last UpdateUI run, so the view reflects the pick as of
	        // that run.
	        var detail = Game.instance.views.ViewCreate<ViewDetail>();
	        detail.isMaxed = _isMaxed;
            detail.building = _mayorPickData;
	        detail.ViewShow();
	    }
	}
}
