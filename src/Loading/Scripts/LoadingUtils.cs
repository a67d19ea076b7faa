/*
 * Builds file system paths and bundle paths for the loading code and maps the running platform to
 * a bundle target. Relative paths that start with Assets are resolved through
 * Application.dataPath. Root paths add "/../../../../", which climbs four directories above the
 * data folder.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
  public static class LoadingUtils
  {
    public const string RELATIVE_ROOT_PATH = "Assets/../../../../";
    public const string RELATIVE_BASE_PATH = "Assets";

    public static string GetRootFullPath( string relativePath )
    {
      return GetFullPath( RELATIVE_ROOT_PATH + relativePath );
    }
    
    public static string GetFullPath( string relativePath )
    {
      // The macOS editor keeps forward slashes. Every other platform converts them to backslashes
      // before Path.GetFullPath resolves the ".." steps.
      if (Application.platform == RuntimePlatform.OSXEditor)
      {
        return Path.GetFullPath(relativePath.ReplaceFirst(RELATIVE_BASE_PATH, Application.dataPath));
      }

      return Path.GetFullPath(relativePath.ReplaceFirst(RELATIVE_BASE_PATH, Application.dataPath).Replace("/", "\\"));
    }
    
    public static string GetRelativePath( string fullPath )
    {
      // Works in the opposite direction to GetFullPath: backslashes become slashes first, so a
      // Windows dataPath can match, and then each occurrence of dataPath is replaced by Assets.
      return fullPath.Replace( "\\", "/" ).Replace( Application.dataPath, RELATIVE_BASE_PATH );
    }

    public static string GetLocalWwwPath( string fullLocalPath )
    {
      string path = "file://" + fullLocalPath.Replace( '\\', '/' ).Replace( ":", string.Empty );     
      
      return path;
    }
    
    public static string GetBundlePath( string basePath, LoadingTarget target, LoadingQuality quality, string bundleName )
    {
      // basePath must end with its own separator. For example, "b/" with target android gives
      // "b/android/{quality}/{bundleName}".
      string path = string.Format( "{0}{1}/{2}/{3}", basePath, target.ToString(), quality.ToString(), bundleName );
      
      return path;
    }

    public static string GetBundlePath( string basePath, LoadingTarget target, LoadingQuality quality )
    {
      string path = string.Format( "{0}{1}/{2}", basePath, target.ToString(), quality );
      
      return path;
    }

    /// <summary>
    /// The macOS editor shares the win target with the Windows editor and player. Any platform not
    /// listed throws NotImplementedException.
    /// </summary>
    public static LoadingTarget GetTarget( RuntimePlatform platform )
    {
      switch( platform )
      {
        case RuntimePlatform.Android:
          {
            return LoadingTarget.android;
          }

        case RuntimePlatform.IPhonePlayer:
          {
            return LoadingTarget.ios;
          }

        case RuntimePlatform.OSXEditor:
          {
            return LoadingTarget.win;
          }

        case RuntimePlatform.OSXWebPlayer:
          {
            return LoadingTarget.web;
          }

        case RuntimePlatform.WindowsEditor:
          {
            return LoadingTarget.win;
          }

        case RuntimePlatform.WindowsPlayer:
        {
            return LoadingTarget.win;
        }

        case RuntimePlatform.WindowsWebPlayer:
          {
            return LoadingTarget.web;
          }

        case RuntimePlatform.WebGLPlayer:
          {
            return LoadingTarget.webgl;
          }
      }

      throw new System.NotImplementedException();
    }
  }
}
