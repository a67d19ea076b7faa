/*
 * Adds a selected flag; every assignment, even of the unchanged value, stores it, fires
 * onSelectedChange, runs the OnSelectedChange hook and then redraws through UpdateUI.
 */
using System;
using UnityEngine;

namespace Bellanor
{
  public abstract class SelectableObjectControl : ObjectControl
  {
    [SerializeField]
    protected bool _selected = false;
    public bool selected
    {
      get
      {
        return _selected;
      }

      set
      {
        _selected = value;
        if (onSelectedChange != null)
        {
          onSelectedChange ();
        }
        OnSelectedChange ();

        UpdateUI ();
      }
    }

    public Action onSelectedChange;

    public void ClearCallbacks ()
    {
      onSelectedChange = null;
    }

    protected virtual void OnSelectedChange () {}
  }
}
