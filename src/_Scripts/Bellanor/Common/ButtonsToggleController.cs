/*
 * Keeps a set of ButtonToggleControllers mutually exclusive. Each toggle's onToggle is routed into
 * OnToggle, which switches the chosen toggle on and all others off, records it as selected, and
 * fires OnChange. Init subscribes the toggles and applies any preset selection; during that first
 * pass OnChange fires only when SkipFireOnStart is false.
 */
using UnityEngine.EventSystems;

namespace Bellanor
{
    public class ButtonsToggleController : UIBehaviour
    {
        public ButtonToggleController[] toggles;
        public ButtonToggleController selected;

        public System.Action OnChange;
        public bool SkipFireOnStart;

        private bool _hasBeenInit;
        private bool _isInitializing;

        protected override void Start()
        {
            base.Start();
            Init();
        }
        
        protected override void OnDestroy()
        {
            for (int i = 0; i < toggles.Length; i++)
            {
                toggles[i].onToggle -= OnToggle;
            }
            selected = null;
        }

        public void Init()
        {
            if (_hasBeenInit)
            {
                return;
            }

            // With an empty array the flag stays false, so a later Init call runs again instead of
            // returning early.
            _hasBeenInit = toggles.Length > 0;

            _isInitializing = true;
            for (int i = 0; i < toggles.Length; i++)
            {
                toggles[i].onToggle += OnToggle;
            }

            if (selected != null)
            {
                OnToggle(selected);
            }
            _isInitializing = false;
        }

        /// <summary>
        /// Also callable directly to select a toggle. An instance that is not in the array switches
        /// every toggle off and leaves selected unchanged, yet OnChange still fires.
        /// </summary>
        public void OnToggle(ButtonToggleController instance)
        {
            for (int i = 0; i < toggles.Length; i++)
            {
                if (toggles[i] != instance)
                {
                    toggles[i].isToggled = false;
                }
                else
                {
                    toggles[i].isToggled = true;
                    selected = toggles[i];
                }
            }

            if (_isInitializing)
            {
                if (!SkipFireOnStart)
                {
                    Utils.Fire(OnChange);
                }
            }
            else
            {
                Utils.Fire(OnChange);
            }
        }

        public void AddToggle(ButtonToggleController toggle)
        {
            // Grows the array by one per call and subscribes the new toggle at once, whether or
            // not Init has run.
            System.Array.Resize(ref toggles, toggles.Length + 1);
            toggles[toggles.Length - 1] = toggle;

            toggle.onToggle += OnToggle;
        }
    }
}
