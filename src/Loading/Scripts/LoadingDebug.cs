/*
 * Turns failed checks and reported errors into thrown exceptions, so a failure stops the caller
 * instead of being logged and skipped; Error throws on every call.
 */
using System;
using UnityEngine;

namespace Bellanor
{
  public static class LoadingDebug
  {
    public static void Error( string format, params object[] args )
    {
      string message = string.Format( format, args );
      throw new Exception( message );
    }

    public static void Assert( bool condition )
    {
      if( condition == false )
      {
        throw new Exception( "Bellanor.Loading: assert" );
      }
    }

    public static void Assert( bool condition, string format, params object[] args )
    {
      if( condition == false )
      {
        // The format arguments are formatted only when the condition fails.
        string message = string.Format( format, args );
        throw new Exception( "Bellanor.Loading: " + message );
      }
    }
  }
}
