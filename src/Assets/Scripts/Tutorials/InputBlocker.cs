/*
 * Dims the screen for a tutorial and leaves one region open. Four RectTransform blockers are sized
 * around the region, and a per-instance copy of the focus image's material gets the same region as
 * a viewport rectangle in "_Rect". The Focus overloads turn a RectTransform or a Collider2D into
 * world-space min/max corners and pass them to FocusInternal, which maps them to screen, viewport
 * and local units and can place an animated pointer. Update drives the material alpha: a fade-in
 * toward _targetAlpha, started by FocusInternal or BlockAll, and a fade-out, started by UnLock,
 * that deactivates the object when alpha reaches zero.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{    
    public class InputBlocker : MonoBehaviour
    {
        public RectTransform topBlocker;
        public RectTransform bottomBlocker;
        public RectTransform leftBlocker;
        public RectTransform rightBlocker;

        public delegate void OnMouseClick();
        public OnMouseClick onClick;
        
        public Image tutorialFocus;
        public RectTransform rootContent;

        public GameObject pointer;
        public TextMeshProUGUI pointerHoldText;
        public Animation pointerAnimation;
        public Camera blockerCamera;

        public float fadeInSpeed = 6f;

        /// <summary>
        /// Inputs of the last applied FocusInternal call. When min, max, camera, camera position
        /// and blockAll all match, the call returns at once; UnLock and BlockAll clear _lastCamera
        /// so the next Focus reapplies in full.
        /// </summary>
        private Vector3 _lastMin;
        private Vector3 _lastMax;
        private Camera _lastCamera;
        private Vector3 _lastCameraPos;
        private bool _lastBlockAll;
        
        private bool _inFadein;
        private bool _inFadeout;
        private float _targetAlpha = INPUT_BLOCKER_DEFAULT_ALPHA;
        public const float INPUT_BLOCKER_DEFAULT_ALPHA = 0.8f;
        private float _pointerScale;

        private void Awake()
        {
            // Works on a copy of the material so the alpha and _Rect changes below stay on this
            // image and don't alter the shared asset.
            tutorialFocus.material = Instantiate(tutorialFocus.material);

            if (pointer != null)
            {
                _pointerScale = pointer.transform.localScale.x;
            }
        }

        private void Update()
        {
            if (_inFadein)
            {
                float currentAlpha = tutorialFocus.material.color.a;
                if (_targetAlpha > currentAlpha)
                {
                    // Moves alpha by fadeInSpeed per second and clamps it at the target; with the
                    // default speed 6, going from 0 to 0.8 takes about 0.13 s, and the clamp lets
                    // the exact equality check below succeed.
                    currentAlpha = Mathf.Min(currentAlpha + Time.deltaTime * fadeInSpeed, _targetAlpha);
                }
                else
                {
                    currentAlpha = Mathf.Max(currentAlpha - Time.deltaTime * fadeInSpeed, _targetAlpha);
                }

                tutorialFocus.material.color = new Color(0f, 0f, 0f, currentAlpha);
                if (currentAlpha == _targetAlpha)
                    _inFadein = false;
            }
            else if (_inFadeout)
            {
                // Fade-out runs at half speed toward zero: from 0.8 at speed 6 that takes about
                // 0.27 s, after which the whole blocker is deactivated.
                float alpha = Mathf.Max(tutorialFocus.material.color.a - Time.deltaTime * fadeInSpeed * 0.5f, 0f);

                tutorialFocus.material.color = new Color(0f, 0f, 0f, alpha);
                if (alpha == 0f)
                {
                    _inFadeout = false;
                    gameObject.SetActive(false);
                }
            }
            
        }

        public void Focus(RectTransform focusRect, Camera controlCamera, bool blockAll, bool showPointer)
        {
            Vector3[] corners = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 0
            // and 2 are the min and max corners.
            focusRect.GetWorldCorners(corners);
            FocusInternal(corners[0], corners[2], controlCamera, blockAll, showPointer);
        }

        public void Focus(GameObject objectToFocus, Camera worldCamera, bool blockAll, bool showPointer)
        {
            Debug.Assert(objectToFocus.GetComponent<Collider2D>() != null);
            FocusInternal(objectToFocus.GetComponent<Collider2D>().bounds.min, objectToFocus.GetComponent<Collider2D>().bounds.max, worldCamera, blockAll, showPointer);
            Game.instance.inputManager.FocusOnObject(objectToFocus);
        }

        public void ResetBackgroundOpacity()
        {
            _targetAlpha = InputBlocker.INPUT_BLOCKER_DEFAULT_ALPHA;
        }

        public void FocusInternal(Vector3 min, Vector3 max, Camera controlCamera, bool blockAll, bool showPointer)
        {
            // A moved camera counts as a change, so following a scrolling view reapplies the mask
            // even when the target itself is still.
            if (min == _lastMin && max == _lastMax && controlCamera == _lastCamera && _lastCameraPos == controlCamera.transform.position && _lastBlockAll == blockAll)
                return;
            
            tutorialFocus.gameObject.SetActive(true);

            Vector3 viewPortMin = controlCamera.WorldToScreenPoint(min);
            Vector3 viewPortMax = controlCamera.WorldToScreenPoint(max);

            // Screen points become 0–1 viewport fractions, which are then scaled by this blocker's
            // rect size into local units; for a 1920x1080 rect, viewport (0.25, 0.5) gives (480,
            // 540).
            Vector3 viewPortLowerLeft = controlCamera.ScreenToViewportPoint(viewPortMin);
            RectTransform rectTransform = gameObject.transform as RectTransform;
            Vector2 lowerLeft = Vector2.Scale(rectTransform.rect.size, new Vector2(viewPortLowerLeft.x, viewPortLowerLeft.y));
            Vector3 viewPortUpperRight = controlCamera.ScreenToViewportPoint(viewPortMax);
            Vector2 upperRight = Vector2.Scale(rectTransform.rect.size, new Vector2(viewPortUpperRight.x, viewPortUpperRight.y));

            float width = viewPortMax.x - viewPortMin.x;
            float height = viewPortMax.y - viewPortMin.y;

            // Padding of 5% of the focus's on-screen size in pixels; a 200x100 pixel focus gives
            // xOffset 10 and yOffset 5.
            float xOffset = 0.05f * width;
            float yOffset = 0.05f * height;

            // With blockAll, only the top blocker is stretched over rootContent's full height; the
            // other three keep their previous offsets.
            if (blockAll)
            {
                // Full coverage
                topBlocker.offsetMin = new Vector2(0, -rootContent.rect.size.y);
            }
            else
            {
                // Move blockers
                topBlocker.offsetMin = new Vector2(0, -(rectTransform.rect.size.y-(upperRight.y - yOffset)));
                bottomBlocker.offsetMin = new Vector2(0, lowerLeft.y + yOffset);
                leftBlocker.offsetMax = new Vector2(lowerLeft.x + xOffset, 0);
                rightBlocker.offsetMax = new Vector2(-(rectTransform.rect.size.x - (upperRight.x - xOffset)), 0);
            }

            // Update shader mask
            tutorialFocus.material.SetVector("_Rect", new Vector4(viewPortLowerLeft.x, viewPortLowerLeft.y, viewPortUpperRight.x, viewPortUpperRight.y));

            // A fade-in starts only if the blocker is hidden or fading out. When a fade-out is
            // interrupted, the current alpha is kept, so the fade reverses from there instead of
            // jumping to zero.
            if (!gameObject.activeInHierarchy || _inFadeout)
            {
                if (!_inFadeout)
                    tutorialFocus.material.color = new Color(0f, 0f, 0f, 0f);  // Fade in
                _inFadein = true;
                _inFadeout = false;
                _targetAlpha = INPUT_BLOCKER_DEFAULT_ALPHA;
                gameObject.SetActive(true);
            }

            // Remember last state
            _lastMin = min;
            _lastMax = max;
            _lastCamera = controlCamera;
            _lastCameraPos = controlCamera.transform.position;
            _lastBlockAll = blockAll;

            if (pointer != null)
            {
                pointer.SetActive(showPointer);
                if (showPointer)
                    UpdatePointer(viewPortUpperRight, viewPortLowerLeft, viewPortMin, viewPortMax);
            }
        }

        /// <summary>
        /// Places the pointer next to the focus, choosing the side by where the focus's viewport
        /// upper-right corner lies against a 0.8 threshold, flips it with a negative x scale and/or
        /// turns it 90 degrees, then restarts its animation. viewPortMax and viewPortMin are
        /// viewport points; bottomLeft and topRight are screen points.
        /// </summary>
        private void UpdatePointer(Vector3 viewPortMax, Vector3 viewPortMin, Vector3 bottomLeft, Vector3 topRight)
        {
            float height = topRight.y - bottomLeft.y;
            Vector3 pos = Vector3.zero;
            Vector3 euler = Vector3.zero;
            Vector3 scale = new Vector3(_pointerScale, _pointerScale, 1f);

            // loc up
            if (viewPortMax.x < 0.8)
            {
                // right down
                if (viewPortMax.y < 0.8)
                {
                    pos = topRight;
                }
                // right up
                else
                {
                    pos = topRight + new Vector3(0, -height, 0);
                    euler = new Vector3(0f, 0f, 90f);
                }
            }
            else
            {
                // left down
                if (viewPortMax.y > 0.8)
                {
                    pos = bottomLeft;
                    scale = new Vector3(-_pointerScale, _pointerScale, 1f);
                    euler = new Vector3(0f, 0f, 90f);
                }
                // left up
                else
                {
                    pos = bottomLeft + new Vector3(0f, height, 0);
                    scale = new Vector3(-_pointerScale, _pointerScale, 1f);
                }
            }
                      
            // pos is in screen pixels; blockerCamera converts it to world space, and z is fixed at
            // -1.
            pos = blockerCamera.ScreenToWorldPoint(pos);
            pointer.transform.position = new Vector3(pos.x, pos.y, -1f);
            pointer.transform.localScale = scale;
            pointer.transform.localEulerAngles = euler;
            pointerAnimation.Play("TutorialPointer", PlayMode.StopAll);
        }

        /// <summary>
        /// Hiding is deferred: this only starts the fade-out, and Update deactivates the object
        /// once alpha reaches zero.
        /// </summary>
        public void UnLock()
        {
            Game.instance.inputManager.UnFocus();

            _inFadeout = true;
            _inFadein = false;
            _lastCamera = null;

            if (pointer != null)
                pointer.SetActive(false);
        }

        public void OnClick()
        {
            if (onClick != null)
                onClick();
        }

        /// <summary>
        /// Covers the whole screen with no hole. The top blocker is stretched over rootContent, and
        /// _Rect gets -1 corners, outside the 0–1 range that Focus writes. Unless alpha is exactly
        /// 1, which is applied at once, the blocker fades from the material's current alpha rather
        /// than from zero.
        /// </summary>
        public void BlockAll(float alpha = INPUT_BLOCKER_DEFAULT_ALPHA)
        {
            gameObject.SetActive(true);
            topBlocker.offsetMin = new Vector2(0, -rootContent.rect.size.y);
            tutorialFocus.material.SetVector("_Rect", new Vector4(-1f, -1f, -1f, -1f));

            _inFadeout = false;
            _inFadein = true;
            _targetAlpha = alpha;
            _lastCamera = null;
            if (alpha == 1f)
                tutorialFocus.material.color = new Color(0f, 0f, 0f, 1f);
        }

        /// <summary>
        /// Stays true during a fade-out, until Update deactivates the object.
        /// </summary>
        public bool IsVisible()
        {
            return gameObject.activeInHierarchy;
        }
    }
}
