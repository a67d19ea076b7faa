using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Base class for world objects that receive pointer input from InputManager. Each public entry
    /// point returns immediately while enableInput is false. Otherwise it forwards to a protected
    /// virtual hook that subclasses override. A release without a drag also invokes the OnMouseUp
    /// delegate after the hook. Start sets enableInput from the game's visiting flag.
    /// </summary>
    public abstract class InputBehaviour : MonoBehaviour
    {
        public const float MOUSE_DRAG_THRESHOLD = 1875f;
        
        private bool _enableInput = true;

        protected InputBehaviour()
        {
        }

        public delegate void clickEvent();
        /// <summary>
        /// Subscribers are notified only on a release counted as a click, never on a release after
        /// a drag.
        /// </summary>
        public clickEvent OnMouseUp;

        /// <summary>
        /// Setting this before Start has no lasting effect, because Start overwrites the backing
        /// field.
        /// </summary>
        public bool enableInput
        {
            get
            {
                return _enableInput;
            }
            set
            {
                _enableInput = value;
            }
        }

        protected virtual void OnInputMouseDown()
        {    
        }
        
        protected virtual void OnInputMouseUpAsButton()
        {
        }
        
        protected virtual void OnInputMouseUpAfterDrag()
        {
        }
        
        protected virtual void OnInputLongPress()
        {
        }

        protected virtual void OnInputMouseEnter()
        {
        }

        protected virtual void OnInputMouseExit()
        {
        }

        /// <summary>
        /// Input stays disabled when Game.instance is null or the player is visiting. A subclass
        /// overriding Start must call the base to keep this rule.
        /// </summary>
        protected virtual void Start()
        {
            _enableInput = Game.instance != null && !Game.instance.visiting;
        }

        /// <summary>
        /// InputManager calls this when the button is released without moving past its drag
        /// threshold.
        /// </summary>
        public void OnMouseUpWithThreshold()
        {
            if(!_enableInput)
                return;

            // The virtual hook runs first, then the OnMouseUp delegate, so subscribers see any
            // state the subclass changed.
            OnInputMouseUpAsButton();
            
            if (OnMouseUp != null)
            {
                OnMouseUp();
            }
        }
        
        public void OnMouseUpAfterDrag()
        {
            if(!_enableInput)
                return;

            OnInputMouseUpAfterDrag();
        }

        public void OnMouseDownWithThreshold()
        {
            if(!_enableInput)
                return;

            OnInputMouseDown();

        }

        /// <summary>
        /// InputManager also calls this when a press on this object turns into a drag, not only
        /// when the pointer leaves.
        /// </summary>
        public void OnMouseExit()
        {
            if(!_enableInput)
                return;

            OnInputMouseExit();
            
        }

        public void OnMouseEnter()
        {
            if(!_enableInput)
                return;

            OnInputMouseEnter();
            
        }

        /// <summary>
        /// Reached once per press, after the button is held still past InputManager's long-press
        /// time.
        /// </summary>
        public void OnLongPress()
        {
            if(!_enableInput)
                return;

            OnInputLongPress();
        }
    }
}
