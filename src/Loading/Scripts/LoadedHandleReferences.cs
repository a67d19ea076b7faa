/*
 * Records which loading handles have been seen for sprites from static bundles, in a process-wide
 * dictionary used as a set. Other bundle types and other asset types are neither stored nor
 * reported as seen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
  public static class LoadedHandleReferences
  {
    private static Dictionary<LoadingHandle, int> _seenStaticSprites = new Dictionary<LoadingHandle, int>();

    public static void ClearReferences()
    {
      _seenStaticSprites.Clear();
    }

    public static void AddReference(LoadingHandle handle, LoadingBundle bundle, Type type)
    {
      if (bundle.type == LoadingBundle.BundleType.Static)
      {
        if (type == typeof(Sprite))
        {
          // The value 1 is never read, because only the key's presence matters, so adding the same
          // handle twice just overwrites the entry.
          _seenStaticSprites[handle] = 1;
        }
      }
    }

    public static bool SeenReference(LoadingHandle handle, LoadingBundle bundle, Type type)
    {
      if (bundle.type == LoadingBundle.BundleType.Static)
      {
        if (type == typeof(Sprite))
        {
          return _seenStaticSprites.ContainsKey(handle);
        }
      }

      return false;
    }
  }
}
