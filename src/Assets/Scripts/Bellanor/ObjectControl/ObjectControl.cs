/*
 * Base for controls that show one data object: assigning a different reference to data calls
 * OnDataChanged with old and new values, then redraws via UpdateUI, which runs OnUpdateUI and then
 * the onUpdateUI listener.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  public abstract class ObjectControl : Control
  {
    /// <summary>
    /// Skips the redraw for the next real change only and is cleared by it; assigning the same
    /// reference leaves it set.
    /// </summary>
    public bool isSilentUpdate { get; set; }

    protected object _data;
    public virtual object data
    {
      get
      {
        return _data;
      }

      set
      {
        // Compares references, so an equal but newly boxed value still counts as a change.
        if (_data != value)
        {
          object old = _data;
          _data = value;
          OnDataChanged (old, _data);
          if (!isSilentUpdate)
          {
            UpdateUI ();
          }

          isSilentUpdate = false;
        }
      }
    }

    protected virtual void OnDataChanged (object oldValue, object newValue)
    {
      
    }

    public Action onUpdateUI;
    public void UpdateUI ()
    {
      OnUpdateUI ();
      if (onUpdateUI != null)
      {
        onUpdateUI ();
      }
    }

    protected abstract void OnUpdateUI ();
  }
}
