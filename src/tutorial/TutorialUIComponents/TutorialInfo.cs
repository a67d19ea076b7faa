/*
 * Drives one tutorial info panel: a character animation with a speech bubble that steps through
 * tutorial events. Assigning data chooses the events and the character, then shows the current
 * one. LateUpdate then advances on clicks, steps back on back requests and keeps highlights on the
 * input blocker. When the panel is finished, LateUpdate animates it out and destroys it. Owners
 * poll Finished.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
  public class TutorialInfo : MonoBehaviour
  {
    public SkeletonAnimation anim; 
    
    public RectTransform bubble;
    public TextMeshProUGUI text;
    public Transform spineRoot;
    public Button backButton;
    public Image nextButton;

    public AnimationClip slideIn;
    public AnimationClip slideOut;
    public AnimationClip bubbleIn;
    public AnimationClip bubbleOut;
    public Animator bubbleAnimator;
    [HideInInspector] public bool isFirst;
    [HideInInspector] public bool isLast;
    [HideInInspector] public bool forceBlockAll;
    /// <summary>
    /// This is a number of seconds counted from creation, not from the current event, after which
    /// the panel finishes on its own. Zero or below turns it off.
    /// </summary>
    [HideInInspector] public float timeout = -1f;
    [HideInInspector] public bool disableAutoComplete;
    
    private TutorialInfoData _data;
    private List<TutorialEvent> _events = new List<TutorialEvent>();

    private bool _finished;
    private float _time;
    /// <summary>
    /// Clicks during the first half second are ignored, and during that time the highlight also
    /// blocks all input.
    /// </summary>
    private const float MIN_TIME_SHOW_INFO = 0.5f;

    private int _currentInfoIndex;
    private string _animName;
    private bool _backClicked;
    private bool _isAnimatingOut;

    public TutorialInfoData data
    {
      get
      {
        return _data;
      }
      set
      {
        _data = value;

        // Highlight events are kept out of _events, and the last non-highlight type picks the
        // character. If every event is a highlight, key stays Highlight and the assert fails.
        var key = eTutorialInfoType.Highlight;
        foreach (var ev in data.events)
        {
          if (ev.tutorialType != eTutorialInfoType.Highlight)
          {
            _events.Add(ev);
            key = ev.tutorialType;
          }
        }

        switch (key)
        {
          case eTutorialInfoType.InfoLeft:
          case eTutorialInfoType.InfoLeftLowBubble:
            anim = Game.instance.assets.CloneGameObject<SkeletonAnimation>("InfoCousinLeft");
            break;
          case eTutorialInfoType.InfoRight:
            anim = Game.instance.assets.CloneGameObject<SkeletonAnimation>("InfoCousinRight");
            break;
          case eTutorialInfoType.InfoRightBarman:
            anim = Game.instance.assets.CloneGameObject<SkeletonAnimation>("InfoBarmanRight");
            break;
          case eTutorialInfoType.InfoRightCarpenter:
            anim = Game.instance.assets.CloneGameObject<SkeletonAnimation>("InfoCarpenterRight");
            break;
          default:
            Debug.Assert(false, "wrong enum" + key.ToString());
            break;
        }

        UpdateInfo();
      }
    }

    void Start()
    {
      // This reparents the character chosen by the data setter, so data must be assigned before
      // Start runs.
      anim.transform.SetParent(spineRoot, false);
      backButton.gameObject.SetActive(false);
      nextButton.gameObject.SetActive(false);
      AnimIn();
    }

    void OnBackClick()
    {
      _backClicked = true;
    }

    private void UpdateInfo()
    {
      text.text = _events[_currentInfoIndex].GetFormattedText();
      bubble.gameObject.SetActive(!string.IsNullOrEmpty(text.text));

      var anim = data.events[_currentInfoIndex].GetAnimation();
      if (_animName != anim)
      {
        _animName = anim;
        this.anim.AnimationName = _animName;
      }

      text.ForceMeshUpdate();
    
      // Each step blocks all input again with the event's alpha. The finish callback and OnDestroy
      // unlock it.
      WindowManager.instance.inputBlocker.BlockAll(_events[_currentInfoIndex].GetAlpha());
      Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
    }

    void LateUpdate()
    {
      _time += Time.deltaTime;

      // We don't block the input as we want the tutorial to continue anyhow if clicked outside of the highlight
      var clicked = Input.GetMouseButtonUp(0) && _time > MIN_TIME_SHOW_INFO; // Add a delay to not click loads of stuffs
      // A back request suppresses forward movement in the same frame. A click only moves forward
      // while later events remain.
      var needToShowNextInfo = !_backClicked && clicked && _currentInfoIndex < _events.Count - 1;
      var needToShowPreviousInfo = _backClicked && _currentInfoIndex > 0;

      if (needToShowNextInfo || needToShowPreviousInfo)
      {
        if (needToShowNextInfo)
        {
          _currentInfoIndex++;
        }
        else
        {
          _currentInfoIndex--;
        }

        UpdateInfo();
      }
      else if(!_finished && !disableAutoComplete)
      {
        _finished = clicked;
	    if (timeout > 0)
		{
			_finished |= (_time > timeout);
		}
      }

      _backClicked = false;

      if (_finished)
      {
        // AnimOut returns early once started, so calling it every frame after finishing starts it
        // only once.
        if (gameObject.activeInHierarchy)
        {
          AnimOut(() =>
          {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuClose);
            WindowManager.instance.inputBlocker.UnLock();
            Game.instance.DestroyObject(gameObject);
          });
        }
      }
      else
      {
        if (_events[_currentInfoIndex].showHighlight)
        {
          // The highlight blocks all input during the first half second or when forceBlockAll is
          // set, but never when disableAutoComplete is set.
          UpdateHighlight(_events[_currentInfoIndex].highLight, (_time < MIN_TIME_SHOW_INFO || forceBlockAll) && !disableAutoComplete);
        }
      }
    }

    void OnDestroy()
    {
      if (WindowManager.instance != null)
      {
        WindowManager.instance.inputBlocker.UnLock();
      }
    }

    public bool Finished()
    {
      return _finished;
    }

    void UpdateHighlight(string highLight, bool blockAll)
    {
      // A null name means no highlight. A name with no active object found is skipped this frame
      // and tried again next frame.
      if (highLight == null)
      {
        return;
      }

      var obj = GameObject.Find(highLight);
      if (obj != null)
      {
        HighLight(obj, blockAll, false);
      }
    }

    void HighLight(GameObject obj, bool blockAll, bool showPointer)
    {
      RectTransform rect = obj.GetComponent<RectTransform>();
      // UI objects are focused through their own camera. Other objects go through the iso camera,
      // which gets zoom 12 and a point six units above the object.
      if (rect != null)
      {
        // if an iso object has a canvasrender in it's hierarchy 
        // the camera will be find in IsoCameraInputBlocker
        Camera cam = WindowManager.FindCamera(rect);
        if (cam != null)
        {
          WindowManager.instance.inputBlocker.Focus(rect, cam, blockAll, showPointer);
        }
      }
      else if (IsoCamera.currentIsoCam != null)
      {
        IsoCamera.currentIsoCam.SetWantedZoomAndPosition(12f, obj.transform.position.x, obj.transform.position.y + 6, -1);
        WindowManager.instance.inputBlocker.Focus(obj, IsoCamera.currentIsoCam.GetComponent<Camera>(), blockAll, showPointer);
      }
    }

    public void AnimIn()
    {
      // Slide-in and bubble-in play only on the first panel, and only if it has an Animation
      // component.
      if (isFirst && GetComponent<Animation>() != null)
      {
        GetComponent<Animation>().Play(slideIn.name, PlayMode.StopAll);
        bubbleAnimator.Play(bubbleIn.name);
      }
    }

    public void AnimOut(System.Action onComplete)
    {
      if (_isAnimatingOut)
      {
        return;
      }

      _isAnimatingOut = true;
      bubbleAnimator.Play(bubbleOut.name);
      // Only the last panel waits for the slide-out. Otherwise onComplete runs right after
      // bubble-out starts.
      if (isLast && GetComponent<Animation>() != null && gameObject.activeInHierarchy)
      {
        StartCoroutine(AnimationUtils.PlayWithOptions(GetComponent<Animation>(), PlayMode.StopAll, slideOut.name, null, onComplete));
      }
      else
      {
        Utils.Fire(onComplete);
      }
    }
  }
}
