using System;
using System.Collections.Generic;
using UnityEngine;
using Bellanor;

namespace Bellanor
{
  public class WindowStack : Control
  {
    private Stack<Control> _stack = new Stack<Control> ();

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
      if (current != null)
      {
        current.gameObject.SetActive (false);
      }

      if (control != null)
      {
        AddChild (control);
        _stack.Push (control);
        Utils.Fire (onPush);
      }
    }

    public void Pop ()
    {
      if (current != null)
      {
        Control.Destroy (_stack.Pop());
        Utils.Fire (onPop);
      }

      if (current != null)
      {
        current.gameObject.SetActive (true);
      }
    }

    public void PopAll (int toKeep = 0)
    {
      while (current != null && _stack.Count > toKeep)
      {
        Pop ();
      }
    }
  }
}
