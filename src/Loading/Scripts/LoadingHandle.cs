/*
 * Tracks one asset inside a LoadingBundle using a reference count and a small state machine. Load
 * takes a reference. In immediate mode it loads synchronously; in async mode it waits for the
 * bundle through OnAsyncResult, then starts an AssetBundleRequest. UpdateAsync polls that request
 * while subscribed to LoadingManager's per-update event and reports the outcome through
 * OnHandleAsyncResult. The first reference pins the bundle, and the last release unsubscribes,
 * drops the asset and releases the bundle.
 */
using System;
using UnityEngine;

namespace Bellanor
{
  public class LoadingHandle
  {
    public enum HandleState
    {
      Unloaded = 0,
      LoadingBundle = 1,
      LoadingAsset = 2,
      Loaded = 3,
    }

    public string name
    {
      get 
      {
        return _name;
      }
    }

    public string path
    {
      get 
      {
        return _path;
      }
    }

    public System.Type type
    {
      get 
      {
        return _type;
      }
    }

    public LoadingHandle.HandleState state
    {
      get 
      {
        return _state;
      }
    }

    public UnityEngine.Object asset
    {
      get
      {
        return _asset;
      }
    }

    public int refCount
    {
      get
      {
        return _refCount;
      }
    }

    public LoadingBundle bundle
    {
      get 
      {
        return _bundle;
      }
    }

    /// <summary>
    /// Reflects only whether an asset is held, not the state, so it turns false once the last
    /// reference is released and _asset is cleared.
    /// </summary>
    public bool isLoaded 
    {
      get
      {
        return _asset != null;
      }
    }

    /// <summary>
    /// Receives Loaded or LoadError when an async load ends, and Loaded again when an
    /// already-loaded handle is requested asynchronously.
    /// </summary>
    internal System.Action<LoadResult> OnHandleAsyncResult;

    private string _name;
    private string _path;
    private System.Type _type;
    private LoadingHandle.HandleState _state;
    private UnityEngine.Object _asset;
    private int _refCount;
    private LoadingBundle _bundle;

    /// <summary>
    /// True exactly while UpdateAsync is subscribed to the manager's update event, so every
    /// subscription gets one matching removal.
    /// </summary>
    private bool _updateAsync;
    private AssetBundleRequest _assetBundleRequest;

    public LoadingHandle( string name, string path, System.Type type, LoadingBundle bundle )
    {
      _name = name;
      _path = path;
      _type = type;
      _state = LoadingHandle.HandleState.Unloaded;
      _asset = null;
      _refCount = 0;
      _bundle = bundle;
    }

    /// <summary>
    /// Wraps an asset that is already available: it starts Loaded and immediately takes one
    /// reference, so refCount is 1 and the bundle is pinned. Path stays null, so later loads look
    /// up by name.
    /// </summary>
    public LoadingHandle( string name, UnityEngine.Object asset, LoadingBundle bundle )
    {
      _name = name;
      _type = asset.GetType();
      _state = LoadingHandle.HandleState.Loaded;
      _asset = asset;
      _refCount = 0;
      _bundle = bundle;

      IncrementRefCount();
    }

    private void BeginProfile()
    {
    }

    private void EndProfile( bool immediate )
    {
    }

    internal void Load( LoadingReference reference )
    {
      // The load-mode check is waived in the editor outside play mode and for handles that already
      // hold an asset.
      LoadingDebug.Assert (
        ( Application.isEditor && Application.isPlaying == false ) ||
        this.isLoaded == true ||
        ( ( bundle.loadMode & reference.loadMode ) == reference.loadMode ),
        "Load mode {0} not supported on bundle {1}",
        reference.loadMode.ToString(),
        bundle.name
      );

      // Counting comes first so that the first reference pins the bundle before any asset request
      // is made.
      IncrementRefCount();

      if( reference.loadMode == LoadingBundle.LoadMode.Immediate ) // BLOCKING!!!
      {
        // Handle should be a loaded state since the parent bundle was immediate...
        LoadingDebug.Assert( bundle.state == LoadingBundle.BundleState.Loaded, "try to load immediate '{0}' on an unloaed bundle '{1}'", name, bundle.name );
        LoadingDebug.Assert( state != LoadingHandle.HandleState.LoadingBundle, "bundle should be loaded '{0}'", bundle.name );
        
        // LoadingAsset means an async request is in flight; the synchronous load overrides it, and
        // the still-subscribed UpdateAsync then takes its else branch, unsubscribes and reports
        // Loaded.
        if( state == LoadingHandle.HandleState.Unloaded || state == LoadingHandle.HandleState.LoadingAsset )
        {
          BeginProfile();

          // Handles built from an asset have no path, so name serves as the lookup key.
          _asset = bundle.LoadAssetImmediate( path ?? name, type );

          EndProfile( true );

          _state = LoadingHandle.HandleState.Loaded;
        }
        else
        {
          LoadingDebug.Assert( state == LoadingHandle.HandleState.Loaded );
          LoadingDebug.Assert( asset != null );
        }
      }
      else
      {
        LoadingDebug.Assert( reference.loadMode == LoadingBundle.LoadMode.Async );
        
        // Work starts only from Unloaded; in LoadingBundle or LoadingAsset a callback is already
        // pending, so an extra reference simply joins it.
        if( state == LoadingHandle.HandleState.Unloaded )
        {
          if( bundle.state == LoadingBundle.BundleState.Unloaded )
          {
            LoadingDebug.Assert( state == LoadingHandle.HandleState.Unloaded );
            
            _state = LoadingHandle.HandleState.LoadingBundle;
            bundle.OnAsyncResult += OnBundleAsyncLoaded;
            bundle.LoadBundleAsync();
          }
          else if( bundle.state == LoadingBundle.BundleState.Loaded )
          {
            // When LoadedHandleReferences reports this handle, bundle and type as seen, the asset
            // is loaded synchronously and reported at once instead of waiting for update ticks.
            if( LoadedHandleReferences.SeenReference( this, bundle, type ) == true )
            {
               BeginProfile();

              _asset = bundle.LoadAssetImmediate( path ?? name, type );

              EndProfile( true );

              _state = LoadingHandle.HandleState.Loaded;

              if( OnHandleAsyncResult != null )
              {
                OnHandleAsyncResult( LoadResult.Loaded );
              }
            }
            else
            {
              StartAsyncBundleRequest();
            }
          }
          else if ( bundle.state == LoadingBundle.BundleState.LoadError )
          {
            throw new NotImplementedException();
          }
          else
          {
            LoadingDebug.Assert( bundle.state == LoadingBundle.BundleState.Loading );

            // The bundle load is already running, so the handle only subscribes and does not call
            // LoadBundleAsync again.
            _state = LoadingHandle.HandleState.LoadingBundle;
            bundle.OnAsyncResult += OnBundleAsyncLoaded;
          }
        }
        else if( state == LoadingHandle.HandleState.Loaded )
        {
          // A new async caller still expects OnHandleAsyncResult, so UpdateAsync is registered
          // once and fires it on the next update.
          if( _updateAsync == false )
          {
            _updateAsync = true;
            LoadingManager.instance.OnUpdateHandleAsyncLoading += UpdateAsync;
          }
        }
      }
    }
    
    internal void Unload()
    {
      DecrementRefCount();
    }

    internal void Unload( LoadingReference reference )
    {
      DecrementRefCount();
    }

    /// <summary>
    /// The bundle counts handles, not references: only the 0→1 transition notifies it.
    /// </summary>
    private void IncrementRefCount()
    {
      LoadingDebug.Assert( _refCount >= 0 );
      ++_refCount;

      if ( _refCount == 1 )
      {
        bundle.IncrementRefCount( this );
      }
    }

    /// <summary>
    /// On reaching zero, both callbacks are unsubscribed so that no pending result can restart
    /// loading; then the asset and state are reset and the bundle is released. For example, after
    /// two Loads and one Unload the bundle stays held, and the second Unload releases it.
    /// </summary>
    private void DecrementRefCount()
    {
      LoadingDebug.Assert( _refCount > 0 );
      --_refCount;

      if( _refCount == 0 )
      {
        if( _updateAsync == true )
        {
          LoadingManager.instance.OnUpdateHandleAsyncLoading -= UpdateAsync;
          _updateAsync = false;
        }

        // Removing a handler that is not subscribed has no effect on a C# event, so this is fine
        // even when no bundle wait is pending.
        bundle.OnAsyncResult -= OnBundleAsyncLoaded;

        _asset = null;
        _state = LoadingHandle.HandleState.Unloaded;

        bundle.DecrementRefCount( this );
      }
    }

    private void OnBundleAsyncLoaded( bool success )
    {
      // The bundle callback is one-shot for each wait.
      bundle.OnAsyncResult -= OnBundleAsyncLoaded;

      if( success == true )
      {
        StartAsyncBundleRequest();
      }
      else
      {
        // On failure the state goes back to Unloaded while the reference count is left unchanged.
        _state = LoadingHandle.HandleState.Unloaded;

        if( OnHandleAsyncResult != null )
        {
          OnHandleAsyncResult( LoadResult.LoadError );
        }
      }
    }

    private void StartAsyncBundleRequest()
    {
      LoadingDebug.Assert ( 
        state == LoadingHandle.HandleState.Unloaded ||
        state == LoadingHandle.HandleState.LoadingBundle ||
        state == LoadingHandle.HandleState.LoadingAsset
      );

      // This guard stops a second asset request from starting while one is already running.
      if( _state != LoadingHandle.HandleState.LoadingAsset )
      {
        BeginProfile();
        
        _assetBundleRequest = bundle.LoadAssetAsync( path ?? name, type );
        _state = LoadingHandle.HandleState.LoadingAsset;

        _updateAsync = true;
        LoadingManager.instance.OnUpdateHandleAsyncLoading += UpdateAsync;
      }
    }

    private void UpdateAsync()
    {
      if( state == LoadingHandle.HandleState.LoadingAsset )
      {
        if( _assetBundleRequest.isDone == true )
        {
          _asset = _assetBundleRequest.asset;
          EndProfile( false );

          _updateAsync = false;
          LoadingManager.instance.OnUpdateHandleAsyncLoading -= UpdateAsync;

          _state = LoadingHandle.HandleState.Loaded;
        }
      }
      else
      {
        // Reached when the handle is already Loaded (a re-request from Load) or was reset; it only
        // needs to unsubscribe.
        _updateAsync = false;
        LoadingManager.instance.OnUpdateHandleAsyncLoading -= UpdateAsync;
      }

      // This branch covers both a just-finished request and the Loaded re-request, and records the
      // handle for the synchronous path in Load.
      if( state == LoadingHandle.HandleState.Loaded )
      {
        if( OnHandleAsyncResult != null )
        {
          OnHandleAsyncResult( LoadResult.Loaded );
        }

        LoadedHandleReferences.AddReference( this, bundle, type );
      }
    }
  }
}
