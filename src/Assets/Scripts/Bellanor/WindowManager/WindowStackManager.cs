/*
 * Keeps a stack of UI windows and animates them in and out. AddWindow can play a control's
 * in-animation through a small state machine before pushing it onto the WindowStack. RemoveWindow
 * can play an out-animation, then pop when it ends. The stack's push and pop events set the dimmed
 * background and the camera blur. Start must run before windows are added, since it creates the
 * machine and subscribes the handlers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Bellanor;

namespace Bellanor
{
  public class WindowStackManager : MonoBehaviour
  {
    public WindowStack stack;

    public Control current
    {
      get
      {
        return stack.current;
      }
    }

    public Canvas baseCanvas;
    public CanvasScaler baseCanvasScaler;
    public Camera baseCamera;
    public CameraBlur cameraBlur;

    public Image background;
    public Image clickCatcher;
    public Button closeButton;

    public bool disableClose
    {
      get;
      set;
    }

    public bool playAnim
    {
      get;
      set;    
    }

    public bool isInTransition
    {
      get
      {
        // True only while the animation machine has a started state.
        return _animMachine != null && _animMachine.started;
      }
    }

    public float enableClosingAfter = 0.5f;

    private float _canCloseTimer;
    private bool _canClose;

    /// <summary>
    /// Controls added with ignoreBlur, with the most recent on top. RemoveWindow pops an entry only
    /// when it matches the window being removed.
    /// </summary>
    private Stack<Control> _ignoreBlurControls = new Stack<Control>(); 

    public float currentDepth
    {
      get
      {
        // Returns 0 while any ignore-blur window is open, otherwise one below the base camera's
        // depth; a camera depth of 5 gives 4.
        return _ignoreBlurControls.Count > 0 ? 0f : baseCamera.depth - 1;
      }
    }

    private int _closeCount;
    private int _popCount;

    void Start ()
    {
      playAnim = true;

      stack.onPop += OnStackPop;
      stack.onPush += OnStackPush;

      closeButton.onClick.AddListener (OnClose); 

      _animMachine = new Machine ("AnimMachine");
    }

    void OnDestroy ()
    {
      stack.onPop -= OnStackPop;
      stack.onPush -= OnStackPush;
      closeButton.onClick.RemoveListener (OnClose);
    }

    void Update ()
    {
      // After each push, the close button does nothing until enableClosingAfter seconds have built
      // up; 0.5 s is about 30 frames at 60 fps.
      if (!_canClose)
      {
        _canCloseTimer += Time.deltaTime;
        if (_canCloseTimer >= enableClosingAfter)
        {
          _canClose = true;
        }
      }

      if (_animMachine.started)
      {
        _animMachine.Update ();
      }
    }

    private bool _ignoreBlur;

    public void AddWindow (Control control, bool ignoreBlur = false)
    {
      WindowTransition wt = control.GetComponent<WindowTransition> ();

      // Stored for OnStackPush and OnStackPop to read, so the blur choice follows the latest add
      // or remove call.
      _ignoreBlur = ignoreBlur;
      if (ignoreBlur)
      {
        _ignoreBlurControls.Push (control);
      }

      if (playAnim && wt != null && wt.transitionIn != null)
      {
        _animMachine.TransitionTo (new PlayAnim (control.GetComponent<Animation> (), wt.transitionIn.name, null));
      }
      else
      {
        // When there is no in-animation, any running transition is stopped so it does not keep
        // playing over the new window.
        if (_animMachine != null && _animMachine.started)
        _animMachine.Stop ();
      }

      stack.Push (control);
    }

    public void RemoveWindow (bool fromBackButton)
    {
      Control c = stack.current;
      if (c != null)
      {
        // A back-button removal first asks the window whether it allows going back.
        if (fromBackButton && !c.CanGoBack())
        {
          return;
        }

        _ignoreBlur = false;
        if (_ignoreBlurControls.Count > 0 && _ignoreBlurControls.Peek () == c)
        {
          _ignoreBlurControls.Pop ();
          _ignoreBlur = true;
        }

        WindowTransition wt = c.GetComponent<WindowTransition> ();

        if (playAnim && wt != null && wt.transitionOut != null)
        {
          // Removals that arrive during an out-animation are counted. Only the first starts an
          // animation, and its callback pops all counted windows at once; two quick closes give a
          // count of 2, one animation and two pops.
          _popCount++;

          if (!_clickCatcherEnabled)
          {
            _clickCatcherEnabled = true;
            clickCatcher.gameObject.SetActive (true);
            _animMachine.TransitionTo (new PlayAnim (c.GetComponent<Animation> (), wt.transitionOut.name, delegate 
            {
              for (int i = 0; i < _popCount; i++)
              { 
                stack.Pop ();
              }

              _clickCatcherEnabled = false;
              clickCatcher.gameObject.SetActive (false);
              _popCount = 0;
            }));
          }
        }
        else
        {
          // Without an out-animation the window is popped at once.
          stack.Pop ();
        }
      }
     
    }

    public void RemoveAllWindow (int toKeep = 0)
    {
      // The ignore-blur list is cleared only when every window is removed.
      if (toKeep == 0)
      {
        _ignoreBlurControls.Clear ();
      }
      stack.PopAll (toKeep);
    }

    void OnStackPush ()
    {
      ResetClose ();
      background.enabled = true;
      // The background dims to 75% black while any ignore-blur window is open and is transparent
      // otherwise.
      background.color = _ignoreBlurControls.Count > 0 ? new Color (0f, 0f, 0f, 0.75f) : new Color (0f, 0f, 0f, 0f); 

      if (cameraBlur != null && !_ignoreBlur)
      {
        cameraBlur.Blur ();
      }
    }

    void OnStackPop ()
    {
      // The background is hidden once the stack is empty.
      background.enabled = stack.current != null;
      background.color = _ignoreBlurControls.Count > 0 ? new Color (0f, 0f, 0f, 0.75f) : new Color (0f, 0f, 0f, 0f); 

      if (cameraBlur != null && !_ignoreBlur)
      {
        cameraBlur.ResumeNormalRender ();
      }
    }

    void OnClose ()
    {
      if (!disableClose)
      {
        // Each press adds to _closeCount even when nothing closes. A second press after a push
        // therefore closes the window before the delay ends.
        if (_canClose || _closeCount > 0)
        {
          Game.instance.soundManager.PlaySound (eSoundId.eSFX_MenuClose);
          RemoveWindow (false);
        }
      }
      _closeCount++;
    }

    void ResetClose ()
    {
      _canClose = false;
      _canCloseTimer = 0f;
      _closeCount = 0;
    }

    Machine _animMachine;
    bool _clickCatcherEnabled;

    /// <summary>
    /// A state that plays a named clip. It continues while the clip plays, stops once the clip
    /// finishes or the Animation is gone, and passes its callback to Utils.Fire on transition out.
    /// </summary>
    class PlayAnim : State
    {
      public PlayAnim(Animation anim, string animName, Action callback)
      {
        _anim = anim;
        _animName = animName;
        _callback = callback;
      }

      protected override void TransitionIn (State previous)
      {
        base.TransitionIn (previous);
        // StopAll halts any other clip on the same Animation first.
        _anim.Play (_animName, PlayMode.StopAll);
      }

      protected override State.Result Update ()
      {
        if (_anim == null || !_anim.isPlaying)
        {
          return Result.Stop; 
        }

        return Result.Continue;
      }

      protected override void TransitionOut (State next)
      {
        base.TransitionOut (next);
        Utils.Fire (_callback);
      }

      private Animation _anim;
      private string _animName;
      private Action _callback;
    }
  }
}
