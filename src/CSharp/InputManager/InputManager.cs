/*
 * Each frame, Update casts a ray from the current IsoCamera through the mouse and turns
 * left-button activity into calls on the chosen InputBehaviour. A press sends a down. A release
 * sends either a click or an after-drag, depending on how far the mouse moved since the press.
 * Holding still past LONG_PRESS_TIME sends one long press. Presses and releases over UI are
 * skipped. FocusOnObject restricts picking to a single behaviour. UIExclusive mode, a missing
 * camera, or screenshotMode stop all processing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Bellanor
{
    public class InputManager : MonoBehaviour
    {
        public enum Mode
        {
            Game,
            UIExclusive,
        }

        /// <summary>
        /// This is compared against a squared pixel distance. 0.0625 * 10000 = 625, so a press
        /// becomes a drag once the mouse has moved 25 pixels (sqrt 625).
        /// </summary>
        private const float MOUSE_DRAG_THRESHOLD = 0.0625f * 10000f;
        /// <summary>
        /// Seconds the button must be held without dragging before a long press fires.
        /// </summary>
        private const float LONG_PRESS_TIME = 0.25f;

        protected bool _isMouseDown;
        protected Vector3 _startMousePosition;

        public Action onModeChanged;
        public Action onMouseUpNotOverUi;
        public Action onMouseDownNotOverUi;

        /// <summary>
        /// While set, picking returns only this behaviour, and only when the ray hits an object
        /// that has it in its children.
        /// </summary>
        private InputBehaviour _focusInput;
        /// <summary>
        /// Behaviour that received the last down. It gets OnMouseExit if the press starts dragging,
        /// and is cleared on any release.
        /// </summary>
        private InputBehaviour _inputBehaviorDown;
        
        private bool _isUiOver;
        private IsoCamera _worldCamera;
        
        public bool screenshotMode;

        private float _deltaTime;

        private Mode _mode;

        /// <summary>
        /// With a focus, the hits are scanned for the focused behaviour and nothing else is
        /// returned. Without one, the first hit whose IsoSorting has a positive pickingOffset wins
        /// outright. Otherwise the hit with the smallest z wins. For example, hits at z 3 and z 1
        /// without offsets pick z 1. Only the winning GameObject's children are then searched, so a
        /// winner without an InputBehaviour yields null even if other hits have one.
        /// </summary>
        private InputBehaviour FindTopMostCollider(Ray worlddPos)
        {
            var hits = Physics2D.GetRayIntersectionAll(worlddPos);
            GameObject inputGo = null;
            float nearestZPosition = 10000f;

            if (_focusInput != null)
            {
                foreach (var currentTransform in hits)
                {
                    var inputBehaviour =
                        currentTransform.transform.GetComponentInChildren<InputBehaviour>();
                    if (inputBehaviour == _focusInput)
                    {
                        return inputBehaviour;
                    }
                }
            }
            else
            {
                foreach (RaycastHit2D currentTransform in hits)
                {
                    var isoSorting = currentTransform.transform.gameObject.GetComponent<IsoSorting>();
                    if (isoSorting != null)
                    {
                        var zPosition = isoSorting.transform.position.z;
                        // A positive offset stops the loop, so hits later in the array are never
                        // compared by z.
                        if (isoSorting.pickingOffset > 0)
                        {
                            inputGo = currentTransform.transform.gameObject;
                            break;
                        }
                        // The inputGo null test accepts the first hit whatever its z, so the 10000
                        // seed never rejects anything.
                        if (inputGo == null || zPosition < nearestZPosition)
                        {
                            inputGo = currentTransform.transform.gameObject;
                            nearestZPosition = zPosition;
                        }
                    }
                    else if (inputGo == null || currentTransform.transform.transform.position.z < nearestZPosition)
                    {
                        inputGo = currentTransform.transform.gameObject;
                        nearestZPosition = currentTransform.transform.position.z;
                    }
                }

                if (inputGo != null)
                {
                    var inputBehaviour = inputGo.GetComponentInChildren<InputBehaviour>();
                    if (inputBehaviour != null)
                    {
                        return inputBehaviour;
                    }
                }
            }

            return null;
        }

        public bool uiIsOver
        {
            get
            {
                return _isUiOver;
            }
        }

        /// <summary>
        /// This also runs when Update returns early because of UIExclusive, no camera or screenshot
        /// mode, so uiIsOver stays current on click frames.
        /// </summary>
        private void LateUpdate()
        {
            // hack a weird unity bug when mouse move is in same frame of the click
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0))
            {
                _isUiOver = UiIsOver();
            }
        }

        public Mode mode
        {
            get
            {
                return _mode;
            }
            set
            {
                // The event fires only on an actual change. Assigning the same mode again does
                // nothing.
                if(value != _mode)
                {
                    _mode = value;
                    Utils.Fire(onModeChanged);
                }
            }
        }

        private void Update()
        {
            // The camera is fetched anew every frame, so switching the active IsoCamera takes
            // effect immediately.
            _worldCamera = IsoCamera.currentIsoCam;
            if (_mode == Mode.UIExclusive || _worldCamera == null || screenshotMode)
            {
                return;
            }
            var ray = _worldCamera.GetComponent<Camera>().ScreenPointToRay(Input.mousePosition);

            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0))
            {
                _isUiOver = UiIsOver();
            }

            // A press over UI is not tracked. _isMouseDown stays as it was and _startMousePosition
            // keeps the previous press position.
            if (Input.GetMouseButtonDown(0) && !_isUiOver)
            {
                Utils.Fire(onMouseDownNotOverUi);
                _isMouseDown = true;
                var inputBehaviour = FindTopMostCollider(ray);
                if (inputBehaviour != null)
                {
                    inputBehaviour.OnMouseDownWithThreshold();
                    _inputBehaviorDown = inputBehaviour;
                }
                _startMousePosition = Input.mousePosition;
            }
            else if (Input.GetMouseButtonUp(0) && !_isUiOver)
            {
                Utils.Fire(onMouseUpNotOverUi);
                var inputBehaviour = FindTopMostCollider(ray);
                if (inputBehaviour != null)
                {
                    // Movement is measured from the position saved at the last press that was not
                    // over UI.
                    if (HasMouseMoved())
                    {
                        inputBehaviour.OnMouseUpAfterDrag();
                    }
                    else
                    {
                        inputBehaviour.OnMouseUpWithThreshold();
                    }
                }

                _isMouseDown = false;
                _deltaTime = 0;
            }
            else if (Input.GetMouseButton(0))
            {

                // Time accumulates only while the mouse has not dragged. After the long press
                // fires, the counter is set to negative infinity, so adding frame times can never
                // pass the limit again. The release resets it to 0.
                if (!_isUiOver && !HasMouseMoved())
                {
                    _deltaTime += Time.deltaTime;
                    if (_deltaTime > LONG_PRESS_TIME)
                    {
                        var inputBehaviour = FindTopMostCollider(ray);
                        if (inputBehaviour != null)
                        {
                            inputBehaviour.OnLongPress();
                        }
                        _deltaTime = Mathf.NegativeInfinity;
                    }
                }
                else if (_inputBehaviorDown != null)
                {
                    _inputBehaviorDown.OnMouseExit();
                    _inputBehaviorDown = null;
                }
            }
            // Every release, even over UI, sets the camera back to Free mode and drops the pressed
            // behaviour.
            if (Input.GetMouseButtonUp(0))
            {
                _worldCamera.GetComponent<IsoCamera>().cameraMode = IsoCamera.CameraMode.Free;
                _inputBehaviorDown = null;
            }
        }

        /// <summary>
        /// Looks only on the object itself, not its children. When it has no InputBehaviour, the
        /// focus becomes null and picking works normally again.
        /// </summary>
        public void FocusOnObject(GameObject objectToFocus)
        {
            _focusInput = objectToFocus.GetComponent<InputBehaviour>();
        }

        public void UnFocus()
        {
            _focusInput = null;
        }

        /// <summary>
        /// Any hit reported by any UI raycaster counts as being over UI. Without an EventSystem,
        /// the pointer is never over UI.
        /// </summary>
        private bool UiIsOver()
        {
            var pointerEventData = new PointerEventData(EventSystem.current);
            pointerEventData.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            List<RaycastResult> raycastResultList = new List<RaycastResult>();

            if (EventSystem.current == null) {
                return false;
            }

            EventSystem.current.RaycastAll(pointerEventData, raycastResultList);

            return raycastResultList.Count > 0;
        }

        private bool HasMouseMoved()
        {
            return (Input.mousePosition - _startMousePosition).sqrMagnitude >= MOUSE_DRAG_THRESHOLD;
        }
    }
}
