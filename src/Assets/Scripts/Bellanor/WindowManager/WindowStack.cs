/*
 * Stack of window controls in which only the top window is active. Push hides the previous top,
 * parents the new control under the stack and fires onPush. Pop destroys the top, reactivates the
 * one below and fires onPop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Bellanor;

namespace Bellanor
{
  public class WindowStack : Control
  {
    private Stack<Control> _stack = new Stack<Control> ();
    /// <summary>
    /// Frame of the last push; Pop compares it with the current frame.
    /// </summary>
    private int _pushFrame = -1;

    public Control current
    {
      get
      {
        return _stack.Count > 0 ? _stack.Peek() : null;
      }
    }

    public Action onPush;
    public Action onPop;

    public void Push (Control control)
    {
      // The old top is hidden even when control is null, in which case nothing is pushed and that
      // hidden window stays current.
      if (current != null)
      {
        current.gameObject.SetActive (false);
      }

      if (control != null)
      {
        AddChild (control);
        _stack.Push (control);
        _pushFrame = Time.frameCount;
        Utils.Fire (onPush);
      }
    }

    public void Pop ()
    {
      if (current != null)
      {
        Control top = _stack.Pop ();
        // a window pushed in this frame (by an action of the one below, which then closes) stays: the one below goes
        if (_pushFrame == Time.frameCount && _stack.Count > 0)
        {
          // Happens once per push: clearing _pushFrame makes a second Pop in the same frame remove
          // the top normally.
          Control below = _stack.Pop ();
          _stack.Push (top);
          top = below;
          _pushFrame = -1;
        }
        Control.Destroy (top);
        Utils.Fire (onPop);
      }

      if (current != null)
      {
        current.gameObject.SetActive (true);
      }
    }

    public void PopAll (int toKeep = 0)
    {
      // Four windows with toKeep 1 pop three times; the null check also ends the loop on an empty
      // stack.
      while (current != null && _stack.Count > toKeep)
      {
        Pop ();
      }
    }
  }
}
