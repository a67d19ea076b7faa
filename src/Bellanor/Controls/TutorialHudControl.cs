/*
 * Shows the current tutorial's objective text in a panel the player can fold open and shut, and
 * watches single-goal objectives every frame so the tutorial finishes when they complete. It
 * listens to the navigation view's TutorialController, and each new tutorial passes through the
 * tutorial setter into UpdateUI, which picks a specific objective, opens or closes the panel and
 * sets the text. _show records whether the panel is open, and only ToggleObjective flips it, also
 * playing the matching clip, so panel state and animation stay in step. Update polls the specific
 * objective and, on completion, finishes the tutorial and clears it both here and on the
 * controller.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class TutorialHudControl : Control
    {
        public RectTransform content;
        public ButtonController button;
        public TextMeshProUGUI objectiveText;
        public ButtonController helpButton;
        public Image alert;

        public Animation  anim;
        public AnimationClip showObjective;
        public AnimationClip hideObjective;

        /// <summary>
        /// Set only when the tutorial has exactly one goal of the unlock-item, worker level-up or
        /// player level-up type; otherwise it is null and the tutorial's own description is shown.
        /// </summary>
        private IObjective           _currentSpecificObjective;
        private TutorialController   _tutorialController;
        private bool                 _show;
        /// <summary>
        /// Set when the object is disabled in the middle of the hide animation, so the hide clip
        /// plays again on the next enable.
        /// </summary>
        private bool                 _playAnimOnEnable;
        private Tutorial             _tutorial;

        /// <summary>
        /// Every assignment, including null, rebuilds the HUD through UpdateUI.
        /// </summary>
        public Tutorial tutorial
        {
            get
            {
                return _tutorial;
            }
            set
            {
                _tutorial = value;
                UpdateUI();
            }
        }

        protected override void Start()
        {
            base.Start();

            // Depends on the ViewNavigation layout view already existing when Start runs.
            _tutorialController = Game.instance.views.GetLayoutView<ViewNavigation>().tutorialController;
            _tutorialController.onTutorialChange += OnTutorialChange;
            // Assigning through the property shows whatever tutorial is already active at start.
            tutorial = _tutorialController.tutorial;
            button.onClick.AddListener(OnClick);
            helpButton.onClick.AddListener(OnHelp);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_tutorialController != null)
            {
                _tutorialController.onTutorialChange -= OnTutorialChange;
            }
            button.onClick.RemoveListener(OnClick);
            helpButton.onClick.RemoveListener(OnHelp);
        }

        protected override void   OnEnable()
        {
            base.OnEnable();

            if (_playAnimOnEnable)
            {
                // The flag is only set while hidden, so this replays the hide clip and leaves the
                // panel in its closed pose.
                anim.Play(_show ? showObjective.name : hideObjective.name, PlayMode.StopAll);
                _playAnimOnEnable = false;
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (anim.isPlaying && !_show)
            {
                _playAnimOnEnable = true;
            }
        }

        private void OnTutorialChange(Tutorial tutorial)
        {
            this.tutorial = tutorial;
        }

        private void ToggleObjective()
        {
            // The clip is chosen from the state before the flip: a closed panel plays
            // showObjective and an open one plays hideObjective.
            anim.Play(!_show ? showObjective.name : hideObjective.name, PlayMode.StopAll);
            _show = !_show;
            // The alert marker appears only while the panel is closed and there is still an
            // unfinished tutorial or a specific objective to read.
            alert.gameObject.SetActive(!_show && ((tutorial != null && !tutorial.IsFinished) || _currentSpecificObjective != null));
        
            // toggle objectiveText off/on to refresh the transform heights and positions
            if(_show)
            {
                objectiveText.gameObject.SetActive(false);
                objectiveText.gameObject.SetActive(true);
            }
        }

        private void  OnClick()
        {
            // Clicks are ignored when there is nothing to show.
            if (tutorial != null && !tutorial.IsFinished || _currentSpecificObjective != null)
            {
                ToggleObjective();
            }
        }

        private void OnHelp()
        {
            if (tutorial != null)
            {
                tutorial.PlayHelpSequence();
            }
        }

        private void UpdateUI()
        {
            _currentSpecificObjective = null;
            // The panel needs a tutorial that does not ignore objectives and has a description.
            content.gameObject.SetActive(tutorial != null && !tutorial.IgnoreObjective && !string.IsNullOrEmpty(tutorial.description));

            if (tutorial != null && !tutorial.IgnoreObjective && !string.IsNullOrEmpty(tutorial.description))
            {
                // A new tutorial opens the panel automatically if it was closed.
                if (!_show && !string.IsNullOrEmpty(tutorial.description))
                {
                    ToggleObjective();
                }

                // Only single-goal tutorials get a specific objective; goal types not listed here
                // keep the plain description.
                if (tutorial.goals.Count == 1)
                {
                    if(tutorial.goals[0].eTutorialEventType == eTutorialEventType.UnlockItemGoal)
                    {
                        _currentSpecificObjective = new UnlockItemObjective(tutorial.goals[0].eventName, tutorial.description);
                    }
                    else if(tutorial.goals[0].eTutorialEventType == eTutorialEventType.LevelUpWorkerGoal)
                    {
                        _currentSpecificObjective = new LevelUpWorkerObjective(tutorial.goals[0].eventName);
                    }
                    else if(tutorial.goals[0].eTutorialEventType == eTutorialEventType.LevelUpPlayerGoal)
                    {
                        _currentSpecificObjective = new LevelUpPlayerObjective(tutorial.goals[0].eventName, tutorial.description);
                    }
                }

                // Checked at once, so an objective that is already met on arrival completes
                // without waiting a frame.
                UpdateSpecificObjective();
                UpdateText();
            }
            else if (_show)
            {
                ToggleObjective();
            }
        }
       
        private void UpdateText()
        {
            // Cleared first so the text stays empty when neither a specific objective nor a
            // tutorial description supplies any.
            objectiveText.text = string.Empty;

            if(_currentSpecificObjective != null)
            {
                if(!string.IsNullOrEmpty(_currentSpecificObjective.GetDescription()))
                {
                    string temp = _currentSpecificObjective.GetDescription();
                    if(objectiveText.text != temp)
                    {
                        objectiveText.text = temp;
                    }
                }
            }
            else if(tutorial != null && !string.IsNullOrEmpty(tutorial.description))
            {
                // The description is a text key, resolved through the text service.
                string tutorialText = Game.instance.text.GetText(tutorial.description, true);
                if(objectiveText.text != tutorialText)
                {
                    objectiveText.text = tutorialText;
                }
            }
        }
 
        private void UpdateSpecificObjective()
        {
            if(tutorial != null && _currentSpecificObjective != null)
            {
                // Update returns true once the objective's condition is met.
                bool isComplete = _currentSpecificObjective.Update();
                
                if(isComplete)
                {
                    tutorial.Finish();
                    // The setter runs UpdateUI, which with a null tutorial deactivates the content
                    // and closes the panel if it was open.
                    tutorial = null;
                    // Clears the controller's tutorial as well, so both sides agree that no
                    // tutorial is active.
                    _tutorialController.tutorial = null;
                    _currentSpecificObjective = null;
                    if(_show == true)
                    {
                        objectiveText.text = string.Empty;
                        ToggleObjective();
                    }
                }

                // Runs every frame while the objective is incomplete, so a description that
                // changes with progress is picked up; after completion it leaves the text empty.
                UpdateText();
            }
            else if(this.tutorial == null || this.tutorial.IsFinished)
            {
                if(_show)
                {
                    ToggleObjective();
                }
            }
        }

        void Update()
        {
            UpdateSpecificObjective();
        }
    }
}
