/*
 * Gives one caller a counted use of an asset: LoadAsync or LoadImmediate looks up a LoadingHandle
 * through LoadingManager.instance.GetHandle by name and type, and SetHandle then passes this
 * reference to handle.Load. In async mode the reference subscribes to the handle's
 * OnHandleAsyncResult, and HandleAsyncResult forwards the outcome to OnAsyncResult. Callers such
 * as LoadingManager poll isLoaded and isLoading each frame. Unload or Dispose hands the reference
 * back through handle.Unload(this) and clears the handle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Object = UnityEngine.Object;

namespace Bellanor
{
    public class LoadingReference : IDisposable
    {
        LoadingHandle  _handle = null;
        LoadingBundle.LoadMode _loadMode;
        Object _immLoad;

        public Action<LoadResult> OnAsyncResult = null;

        public LoadingReference()
        {
            _handle = null;
            _loadMode = LoadingBundle.LoadMode.Invalid;
        }


        /// <summary>
        /// Shared by every instance and keyed by handle name; a later async load of the same name
        /// replaces the earlier entry.
        /// </summary>
        static Dictionary<string, LoadingHandle> _loadingHandles = new Dictionary<string, LoadingHandle>();

        internal LoadingHandle handle
        {
            get { return _handle; }
        }

        public LoadingBundle.LoadMode loadMode
        {
            get { return _loadMode; }
        }

        public bool isValid
        {
            get { return _immLoad != null || _handle != null; }
        }

        public bool isLoaded
        {
            get
            {
                return _immLoad != null ||
                    (_handle != null && _handle.asset != null);
            }
        }

        /// <summary>
        /// After a failed async load, Unload clears _handle, so isLoaded and isLoading are both
        /// false; LoadingManager reads that pair as an error and shuts down.
        /// </summary>
        public bool isLoading
        {
            get
            {
                return _handle != null && _handle.asset == null;
            }
        }

        public Object asset
        {
            get { return _immLoad != null ? _immLoad : _handle != null ? _handle.asset : null; }
        }

        public string name
        {
            get { return _handle != null ? _handle.name : _immLoad != null ? _immLoad.name : null; }
        }

        public T GetAsset<T>() where T : UnityEngine.Object
        {
            return this.asset as T;
        }

        public void LoadImmediate(string name, Type type)
        {
            LoadingHandle handle = LoadingManager.instance.GetHandle(name, type);
            LoadImmediate(handle);
        }

        public void LoadAsync(string name, Type type)
        {
            LoadingHandle handle = LoadingManager.instance.GetHandle(name, type);
            LoadAsync(handle);
        }

        public void LoadImmediate(LoadingHandle handle)
        {
            SetHandle(handle, LoadingBundle.LoadMode.Immediate);
        }

        public void LoadAsync(LoadingHandle handle)
        {
            SetHandle(handle, LoadingBundle.LoadMode.Async);
        }

        public void Unload()
        {
            if (_handle != null)
            {
                // The subscription is only removed while the handle is not already Unloaded.
                if (_handle.state != LoadingHandle.HandleState.Unloaded)
                {
                    _handle.OnHandleAsyncResult -= HandleAsyncResult;
                }

                _handle.Unload(this);

                _handle = null;
                _loadMode = LoadingBundle.LoadMode.Invalid;
            }
        }

        public void Dispose()
        {
            Unload();
        }


        /// <summary>
        /// A null handle, as when GetHandle finds no match, releases any current handle; only async
        /// mode then reports InvalidAsset. The same handle already Loaded is not loaded again;
        /// async mode just reports Loaded.
        /// </summary>
        void SetHandle(LoadingHandle handle, LoadingBundle.LoadMode mode)
        {
            if (handle == null)
            {
                Unload();

                if (OnAsyncResult != null && mode == LoadingBundle.LoadMode.Async)
                {
                    OnAsyncResult(LoadResult.InvalidAsset);
                }
            }
            else if (_handle == handle && _handle.state == LoadingHandle.HandleState.Loaded)
            {
                if (mode == LoadingBundle.LoadMode.Async && OnAsyncResult != null)
                {
                    OnAsyncResult(LoadResult.Loaded);
                }
            }
            else
            {
                // Any previous handle is released and unsubscribed first, so a reference holds at
                // most one handle.
                Unload();

                _handle = handle;
                _loadMode = mode;

                if (mode == LoadingBundle.LoadMode.Async)
                {
                    _handle.OnHandleAsyncResult += HandleAsyncResult;
                    _loadingHandles[handle.name] = handle;            
                }

                _handle.Load(this);
            }
        }

        /// <summary>
        /// Runs once per async load, because it unsubscribes itself; on any result other than
        /// Loaded, the handle is released before the callback runs.
        /// </summary>
        private void HandleAsyncResult(LoadResult result)
        {
            _loadingHandles.Remove(_handle.name);
            _handle.OnHandleAsyncResult -= HandleAsyncResult;

            if (result != LoadResult.Loaded)
            {
                Unload();
            }

            if (OnAsyncResult != null)
            {
                OnAsyncResult(result);
            }
        }

        public T Instanciate<T>() where T : UnityEngine.Object
        {
            return GameObject.Instantiate(this.GetAsset<T>()) as T;
        }
    }
}
