/*
 * Describes one asset bundle and tracks its load life cycle. Construction leaves it Unloaded with
 * a reference count of zero. LoadBundleAsync marks it Loading and queues it with LoadingManager,
 * and OnLoaded or OnLoadError then move it to Loaded or LoadError and report the outcome through
 * OnAsyncResult. LoadAssetImmediate and LoadAssetAsync require the Loaded state and read from the
 * stored AssetBundle. A reference must be counted before loading starts, and a count that falls
 * back to zero calls UnLoadBundle.
 */
using System;
using UnityEngine;

namespace Bellanor
{
  public class LoadingBundle
  {
    public enum BundleLocation
    {
      Invalid = 0,
      Embedded = 1,
      Server = 2,
    }

    public enum BundleType
    {
      Invalid = 0,
      Static = 1,
      Dynamic = 2,
    }

    /// <summary>
    /// Flags lets one bundle permit both modes: static bundles get Immediate | Async (value 3),
    /// while dynamic bundles get Async (value 2) only.
    /// </summary>
    [Flags]
    public enum LoadMode
    {
      Invalid = 0,
      Immediate = 1,  // BLOCKING!!!
      Async = 2,
    }

    public enum BundleState
    {
      Invalid = 0,
      Unloaded = 1,
      Loading = 2,
      Loaded = 3,
      LoadError = 4,
    }

    public string name
    {
      get
      {
        return _name;
      }
    }

    public int version
    {
      get
      {
        return _version;
      }
    }

    public uint crc
    {
      get 
      {
        return _crc;
      }
    }

    public BundleLocation location
    {
      get 
      {
        return _location;
      }
    }

    public BundleType type
    {
      get 
      {
        return _type;
      }
    }

    public BundleState state
    {
      get
      { 
        return _state; 
      }
      
      // The internal setter lets code in the same assembly set the state directly, without the
      // asserted transitions used below.
      internal set
      { 
        _state = value; 
      }
    }

    public int refCount
    {
      get
      { 
        return _refCount; 
      }
    }

    public LoadMode loadMode
    {
      get 
      {
        return _loadMode;
      }
    }

    public int loadLevel
    {
      get 
      {
        return _loadLevel;
      }
    }

    /// <summary>
    /// Asks Unity's cache whether this bundle name and version are stored; the crc plays no part in
    /// this check.
    /// </summary>
    public bool cached
    {
      get 
      {
        return Caching.IsVersionCached(name, version);
      }
    }

    public string error
    {
      get 
      {
        return _error;
      }
    }

    public string path
    {
      get 
      {
        return _path;
      }
      set 
      {
        _path = value;
      }
    }

    /// <summary>
    /// Receives true after a successful load and false after a load error. It is called only when
    /// something in the assembly has assigned it.
    /// </summary>
    internal System.Action<bool> OnAsyncResult;

    private string _name;
    private int _version;
    private uint _crc;
    private LoadingBundle.BundleLocation _location;
    private LoadingBundle.BundleType _type;
    private LoadingBundle.BundleState _state;
    private int _refCount;
    private LoadingBundle.LoadMode _loadMode;
    private AssetBundle _assetBundle;
    private int _loadLevel;
    private string _error;
    private string _path;

    public LoadingBundle( string name, int version, uint crc, BundleType type, BundleLocation location, int loadLevel )
    {

      _name = name;
      _version = version;
      _crc = crc;
      _type = type;	
      _location = location; 
      _loadLevel = loadLevel;
      
      _state = BundleState.Unloaded;
      _refCount = 0;
      
      if( type == LoadingBundle.BundleType.Dynamic )
      {
        _loadMode = LoadingBundle.LoadMode.Async;
      }
      else
      {
        _loadMode = LoadingBundle.LoadMode.Immediate | LoadingBundle.LoadMode.Async;
      }
    }

    internal void LoadBundleAsync()
    {
      // Loading may start only from Unloaded, so a second call while Loading fails here with an
      // exception.
      LoadingDebug.Assert( _state == LoadingBundle.BundleState.Unloaded );
      // At least one reference is required, which means IncrementRefCount must come before this
      // call.
      LoadingDebug.Assert( _refCount != 0 );
      
      _state = LoadingBundle.BundleState.Loading;

      LoadingManager.instance.AddBundleToLoad( this );
    }
    
    internal void UnLoadBundle()
    {
    }

    public void ForceShutdown()
    {
      // Unload(false) frees the bundle but keeps assets already loaded from it alive. Nulling the
      // field makes a repeated call do nothing.
      if (_assetBundle != null)
      {
        _assetBundle.Unload(false);
        _assetBundle = null;
      }
    }

    internal UnityEngine.Object LoadAssetImmediate( string name, System.Type type )
    {
      LoadingDebug.Assert( _state == LoadingBundle.BundleState.Loaded );
      
      UnityEngine.Object loadedObject = null;
      
      loadedObject = _assetBundle.LoadAsset( name, type );

      // An asset name that isn't in the bundle, or a wrong type, returns null, and this assert
      // turns that into an exception.
      LoadingDebug.Assert( loadedObject != null );

      return loadedObject;
    }

    internal AssetBundleRequest LoadAssetAsync( string name, System.Type type )
    {
      LoadingDebug.Assert( _state == LoadingBundle.BundleState.Loaded );
      
      AssetBundleRequest assetBundleRequest = _assetBundle.LoadAssetAsync( name, type );

      LoadingDebug.Assert( assetBundleRequest != null );

      return assetBundleRequest;
    }

    internal void IncrementRefCount( LoadingHandle handle = null )
    {
      LoadingDebug.Assert( _refCount >= 0 );
      ++_refCount;
    }

    internal void DecrementRefCount( LoadingHandle handle )
    {
      // Unmatched decrements throw here instead of pushing the count below zero.
      LoadingDebug.Assert( _refCount > 0 );
      --_refCount;
      
      // Only the transition to zero unloads, so every IncrementRefCount needs a matching
      // DecrementRefCount before the bundle is released.
      if( _refCount == 0 )
      {
        UnLoadBundle();
      }
    }

    internal void OnLoadError( string error )
    {
      // An error is accepted only while Loading. The message is stored in error before listeners
      // receive false, so they can read it.
      LoadingDebug.Assert( _state == LoadingBundle.BundleState.Loading );

      Logger.Log( LogCategory.Loading, "LoadingBundle.OnLoadError : error='{0}'name='{1}' path='{2}' crc={3}", error, name, path, crc );

      _state = LoadingBundle.BundleState.LoadError;
      _error = error;

      if( OnAsyncResult != null )
      {
        OnAsyncResult( false );
      }
    }

    internal void OnLoaded( AssetBundle assetBundle )
    {
      Logger.Log( LogCategory.Loading, "LoadingBundle.OnLoaded: name='{0}' path='{1}' crc='{2}'", _name, _path, this.crc );
      
      // The log line comes before this check, so it is written even when the state check then
      // throws.
      LoadingDebug.Assert( _state == LoadingBundle.BundleState.Loading );
      
      _state = LoadingBundle.BundleState.Loaded;
      _assetBundle = assetBundle;

      if( OnAsyncResult != null )
      {
        OnAsyncResult( true );
      }
    }
  }
}
