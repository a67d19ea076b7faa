using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WaitForSeconds = UnityEngine.WaitForSeconds;

namespace Bellanor
{
    public class LoadingManager : MonoBehaviour
    {
        public enum EditorMode
        {
            EditorModeImmediate = 0,
            EditorModeLocalBundle = 1,
            EditorModeServerBundle = 2,
            Embedded = 3,
        };

        public enum ManagerState
        {
            UnInitialized = 0,
            LoadingSettings = 1,
            LoadingServerLocation = 2,
            LoadingFat = 3,
            Initialized = 4,
        };

        public LoadingManager.EditorMode editorMode;
        public LoadingQuality editorAssetQuality = LoadingQuality.high;
        public bool editorClearCacheOnStart = false;

        public string editorBuildOutputGamePath = "Assets/../build/game/";
        public string editorBuildOutputBundlePath = "Assets/../build/bundles/";
        public string editorEmbeddedBundlePath = "Assets/StreamingAssets/bundles/";
       
        bool _staticDataLoaded = false;
        LoadingBundle _staticDataBundle = null;
        bool _loadingStaticData = false;

        List<LoadingBundle> _bundles = new List<LoadingBundle>();
        List<LoadingBundle> _levelBundles = new List<LoadingBundle>();

        string _serverBundlesPath;
        string _embeddedBundlesPath;

        ManagerState _state = ManagerState.UnInitialized;
        LoadingTarget _target;
        LoadingReference _fatRefence = null;

        Dictionary<Type, Dictionary<string, LoadingHandle>> _typeNameHandleMapping
            = new Dictionary<Type, Dictionary<string, LoadingHandle>>();

        List<LoadingHandle> _handles = new List<LoadingHandle>();

        public Action OnCurrentLoadedLevelChanged;

        LoadingBundle _loadingBundle = null;
        LoadingSetting _loadingSetting = null;
        LoadingReference _staticDataHash = null;
        LoadingReference _staticData = null;

        WWW _settingsWWW = null;
        WWW _serverLocationWWW = null;
        WWW _loadingBundleWWW = null;
        LoadingQuality _loadingQuality;

        LoadingQuality _assetQuality = LoadingQuality.high;

        public int initialLoadLevel = 5;

        int _currentLoadLevel = -1;
        int _requestedLoadLevel = -1;
        List<LoadingBundle> _requestedBundles = new List<LoadingBundle>();

        internal Action OnUpdateHandleAsyncLoading;

        private static LoadingManager _instance = null;

        long _bundleTimer;
        int _totalRequestedBundles;

        public static string GetFatFileName(LoadingQuality quality)
        {
            return string.Format("{0}_bundlefat", quality);
        }

        public static string GetStaticDataFileName()
        {
            return "staticdata";
        }

        public static string GetStaticDataFileNameHash()
        {
            return "staticdata_hash";
        }


        public void OnDestroy()
        {
            Logger.Log(LogCategory.All, string.Empty);
        }

        public event Action<ushort> OnShutdown;
        
        public ManagerState state { get { return _state; } }

        public bool isInitialized() { return _state == ManagerState.Initialized; }

        internal List<LoadingBundle> bundles { get { return _bundles; } }
        internal List<LoadingHandle> handles { get { return _handles; } }

        public int currentLoadLevel
        {
            get { return _currentLoadLevel; }
        }

        public int requestedLoadLevel
        {
            get { return _requestedLoadLevel; }
        }

        public LoadingSetting LoadingSetting
        {
            get { return _loadingSetting; }
        }

        public LoadingBundle loadingBundle
        {
            get { return _loadingBundle; }
        }

        public WWW loadingBundleWWW
        {
            get { return _loadingBundleWWW; }
        }

        public float loadingBundleProgress
        {
            get { return _loadingBundleWWW == null ? 0.0f : loadingBundleWWW.progress; }
        }

        public bool isDownloadingBundle
        {
            get { return loadingBundleProgress > 0.01f && loadingBundleProgress < 0.99f; }
        }

        public static LoadingManager instance
        {
            get
            {
                //Add lazy initialize: It could be instantiate successfully but instance null
                if (_instance == null)
                {
                    _instance = GameObject.FindObjectOfType<LoadingManager>();
                }
                return _instance;
            }
        }

        public LoadingQuality assetQuality
        {
            get { return _assetQuality; }
        }

        public LoadingTarget target
        {
            get { return _target; }
        }

        public string serverBundlesPath
        {
            get { return _serverBundlesPath; }
        }

        public string embeddedBundlesPath
        {
            get { return _embeddedBundlesPath; }
        }

        public void Initialize(string bundlesServerPath, LoadingQuality quality, bool clearCache)
        {

            Logger.Log(LogCategory.Loading, "LoadingManager::Initialize({0})", bundlesServerPath);

            if (_state != ManagerState.UnInitialized)
            {
                return;
            }


            _loadingQuality = quality;

            LoadingDebug.Assert(_state == ManagerState.UnInitialized);


            if (Game.instance != null && Game.instance.gameCookie != null
                && Game.instance.gameCookie.GetString("last_bundle_version") != Bootstrap.instance.buildSettings.GetVersion())
            {
                clearCache = true;

                Game.instance.gameCookie.SetString("last_bundle_version", Bootstrap.instance.buildSettings.GetVersion());
                Game.instance.gameCookie.Flush();
            }

            if (clearCache)
            {
                Caching.CleanCache();
            }

            if (Application.isEditor)
            {
                _target = LoadingUtils.GetTarget(Application.platform);
            }
            else
            {
                _target = LoadingUtils.GetTarget(Application.platform);
            }

            string platformPath = _target.ToString();
            string qualityPath = quality.ToString();

            if (Application.isEditor)
            {
                switch (editorMode)
                {
                    case EditorMode.EditorModeImmediate:
                        LoadingDebug.Error("EditorModeImmediate not supported in engine");
                        return;

                    case EditorMode.EditorModeLocalBundle:
                        {
                            string platformPath2 = LoadingUtils.GetFullPath(editorBuildOutputBundlePath);
                            string localServer = LoadingUtils.GetLocalWwwPath(platformPath2);
                            _serverBundlesPath = string.Format("{0}{1}/{2}/", localServer, platformPath, qualityPath);
                            _embeddedBundlesPath = string.Format("{0}{1}/{2}_embedded/", localServer, platformPath, qualityPath);
                        }
                        break;

                    case EditorMode.EditorModeServerBundle:
                        {
                            _serverBundlesPath = string.Format("{0}{1}/{2}/", bundlesServerPath, platformPath, qualityPath);
                            _embeddedBundlesPath = string.Format("{0}{1}/{2}_embedded/", bundlesServerPath, platformPath, qualityPath);
                        }
                        break;
                }
            }
            else
            {
                _serverBundlesPath = string.Format("{0}{1}/{2}/", bundlesServerPath, platformPath, qualityPath);
                _embeddedBundlesPath = string.Format("{0}/bundles/{1}/{2}/", Application.streamingAssetsPath, platformPath, qualityPath);
            }

            _state = ManagerState.LoadingSettings;

            string settingsPath;
            
            if (Bootstrap.instance.buildSettings.IsSupportBundleUpdate(target))
            {
                settingsPath = _serverBundlesPath + "settings.json";
            }
            else
            {
                settingsPath = _embeddedBundlesPath + "settings.json";
            }

            Logger.Log(LogCategory.Loading, "LoadingManager settingPath = {0}", settingsPath);

            _settingsWWW = new WWW(settingsPath);
            _serverLocationWWW = new WWW(string.Format("https://status.example:8888/whereami/{0}", Bootstrap.instance.buildSettings.GetWhereAmIVersion()));
        }

        public void Shutdown(ushort code)
        {
            Logger.Log(LogCategory.Loading, "LoadingManager::Shutdown({0})", code);

            Utils.Fire(OnShutdown, code);

            _typeNameHandleMapping.Clear();
            _handles.Clear();

            foreach (var bundle in _bundles)
            {
                bundle.ForceShutdown();
            }
            _bundles.Clear();
            _levelBundles.Clear();

            _loadingBundle = null;
            if (_loadingBundleWWW != null)
            {
                _loadingBundleWWW.Dispose();
                _loadingBundleWWW = null;
            }
            _requestedBundles.Clear();

            _currentLoadLevel = -1;
            _requestedLoadLevel = -1;

            _state = ManagerState.UnInitialized;
            ReleaseLoadStaticDataResources();

            if (code == Game.ServerDisconnectedEvent.DISCONNECTED_BUNDLE_ERROR)
            {
                Caching.CleanCache();
            }
        }


        void LoadFat(LoadingFat fat)
        {
            foreach (var fatBundle in fat.bundles)
            {
                LoadingBundle.BundleType type = fatBundle.dynamic ? LoadingBundle.BundleType.Dynamic : LoadingBundle.BundleType.Static;
                LoadingBundle.BundleLocation location = fatBundle.embedded ? LoadingBundle.BundleLocation.Embedded : LoadingBundle.BundleLocation.Server;


                LoadingBundle bundle = new LoadingBundle(fatBundle.name, (int)fatBundle.version, (uint)fatBundle.crc, type, location, (int)fatBundle.level);
                _bundles.Add(bundle);

                if (fatBundle.dynamic == false)
                    _levelBundles.Add(bundle);

                foreach (var fatAsset in fatBundle.assets)
                {
                    Type internalType = null;
                    if (fatAsset.type == "Sprite")
                    {
                        internalType = typeof(Sprite);
                    }
                    else if (fatAsset.type == "GameObject")
                    {
                        internalType = typeof(GameObject);
                    }
                    else if (fatAsset.type == "TextAsset")
                    {
                        internalType = typeof(TextAsset);
                    }

                    LoadingDebug.Assert(internalType != null, "Type not supported {0}", fatAsset.type);

                    LoadingHandle handle = new LoadingHandle(fatAsset.name, fatAsset.path, internalType, bundle);
                    AddHandles(handle);
                }
            }

            _levelBundles.Sort((LoadingBundle l, LoadingBundle r) => l.loadLevel.CompareTo(r.loadLevel));
        }

        void Update()
        {
            if (state == ManagerState.UnInitialized)
            {
                return;
            }

            UpdateLoadLevel();
            UpdateLoadBundle();

            if (OnUpdateHandleAsyncLoading != null)
                OnUpdateHandleAsyncLoading();

            if (_state == ManagerState.LoadingSettings)
            {
                if (_settingsWWW.error != null)
                {
                    Logger.Log(LogCategory.Loading, "LoadingManager settingsWWW.error = {0}", _settingsWWW.error);

                    _settingsWWW.Dispose();
                    _settingsWWW = null;
                    Shutdown(Game.ServerDisconnectedEvent.DISCONNECTED_SETTING_FILE_ERROR);
                }
                else if (_settingsWWW.isDone)
                {
                    _loadingSetting = JsonSerializer.Deserialize<LoadingSetting>(_settingsWWW.text);

#if !UNITY_EDITOR || EDITOR_GETALLUNITS
                    if (Game.instance.serverAddress == "wss://game-server.example")
                    {
                        Logger.Log(LogCategory.Loading, "LoadingManager : set server address to {0}", _loadingSetting.server);
                        Game.instance.serverAddress = _loadingSetting.server;
                    }
#endif

                    LoadingBundle.BundleLocation fatLocation = LoadingBundle.BundleLocation.Server;
                    if (!Bootstrap.instance.buildSettings.IsSupportBundleUpdate(target))
                    {
                        fatLocation = LoadingBundle.BundleLocation.Embedded;
                    }
                    string fatName = GetFatFileName(_loadingQuality);

                    LoadingBundle bundle = new LoadingBundle(fatName, 0, 0, LoadingBundle.BundleType.Static, fatLocation, 0);
                    _bundles.Add(bundle);

                    LoadingHandle handle = new LoadingHandle(fatName, null, typeof(TextAsset), bundle);
                    AddHandles(handle);

                    _fatRefence = new LoadingReference();
                    _fatRefence.LoadAsync(fatName, typeof(TextAsset));

                    _state = ManagerState.LoadingServerLocation;

                    _settingsWWW.Dispose();
                    _settingsWWW = null;
                }
            }
            else if (_state == ManagerState.LoadingServerLocation)
            {
                if (_serverLocationWWW == null || _serverLocationWWW.error != null)
                {
                    Logger.Log(LogCategory.Loading, "LoadingManager _serverLocationWWW.error = {0}", _serverLocationWWW != null ? _serverLocationWWW.error : "serverLocationWWW is Null");
                  
                    _state = ManagerState.LoadingFat;

                    if (_serverLocationWWW != null)
                    {
                        _serverLocationWWW.Dispose();
                        _serverLocationWWW = null;
                    }
                }
                else if (_serverLocationWWW.isDone)
                {
                    Logger.Log(LogCategory.Loading, "LoadingManager _serverLocationWWW.text = {0}", _serverLocationWWW.text);
                   
                    Game.instance.serverAddress = _serverLocationWWW.text;
                    _state = ManagerState.LoadingFat;
                    
                    _serverLocationWWW.Dispose();
                    _serverLocationWWW = null;
                }
            }
            else if (_state == ManagerState.LoadingFat)
            {
                if (_fatRefence.isLoaded)
                {
                    TextAsset fatText = _fatRefence.asset as TextAsset;

                    LoadingFat fat = LoadingFat.Load(fatText.text);
                    LoadFat(fat);

                    _fatRefence.Dispose();
                    _fatRefence = null;

                    _state = ManagerState.Initialized;

                    ForceLoadAssetBundle("ViewShop", typeof(GameObject));
                }
                else if (_fatRefence.isLoading == false)
                {
                    _fatRefence = null;
                    Shutdown(Game.ServerDisconnectedEvent.DISCONNECTED_FAT_ERROR);
                }
            }

            if (IsLoadingStaticData())
            {
                UpdateLoadStaticData();
            }
        }

        public void LoadStaticData()
        {
            Debug.Assert(_staticData == null);
            _staticDataLoaded = false;
            if (_staticData == null)
            {
                _loadingStaticData = true;
                StartCoroutine(LoadStaticDataCoroutine());
            }
        }

        IEnumerator LoadStaticDataCoroutine()
        {
            bool waitForServer = true;

            if (waitForServer)
            {
                while (Game.instance.ServerVersion == null)
                    yield return null;
            }

            LoadingBundle.BundleLocation fatLocation = LoadingBundle.BundleLocation.Server;
            if (!Bootstrap.instance.buildSettings.IsSupportBundleUpdate(target))
            {
                fatLocation = LoadingBundle.BundleLocation.Embedded;
            }
            _staticDataBundle = new LoadingBundle(GetStaticDataFileName(), 0, 0, LoadingBundle.BundleType.Static, fatLocation, 0);
            _bundles.Add(_staticDataBundle);

            LoadingHandle staticHandle = new LoadingHandle(GetStaticDataFileName(), null, typeof(TextAsset), _staticDataBundle);
            AddHandles(staticHandle);
            LoadingHandle staticHandleHash = new LoadingHandle(GetStaticDataFileNameHash(), null, typeof(TextAsset), _staticDataBundle);
            AddHandles(staticHandleHash);

            _staticDataHash = new LoadingReference();
            _staticDataHash.LoadAsync(GetStaticDataFileNameHash(), typeof(TextAsset));

            _staticData = new LoadingReference();
            _staticData.LoadAsync(GetStaticDataFileName(), typeof(TextAsset));
        }

        public void UpdateLoadStaticData()
        {
            if (_staticData == null || _staticDataHash == null)
                return;

            if (_staticData.isLoaded && _staticDataHash.isLoaded)
            {
                Game.instance.LoadStaticData(_staticData);
                ReleaseLoadStaticDataResources();

                _staticDataLoaded = true;
                _loadingStaticData = false;
            }
            else if (_staticData.isLoading == false && _staticDataHash.isLoading == false)
            {
                Shutdown(Game.ServerDisconnectedEvent.DISCONNECTED_STATIC_DATA_ERROR);
            }
        }

        private void ReleaseLoadStaticDataResources()
        {
            _staticDataLoaded = false;

            if (_staticData != null)
            {
                RemoveHandle(_staticData.handle);
                _staticData.Unload();
                _staticData = null;
            }
            if (_staticDataHash != null)
            {
                RemoveHandle(_staticDataHash.handle);
                _staticDataHash.Unload();
                _staticDataHash = null;
            }

            if (_staticDataBundle != null)
            {
                _staticDataBundle.ForceShutdown();
                _bundles.Remove(_staticDataBundle);
                _levelBundles.Remove(_staticDataBundle);
                _staticDataBundle = null;
            }
        }

        public bool IsStaticDataLoaded()
        {
            return _staticDataLoaded;
        }

        public bool IsLoadingStaticData()
        {
            return _loadingStaticData;
        }

        internal void AddHandles(LoadingHandle handle)
        {
            Dictionary<string, LoadingHandle> path2Handle;
            if (!_typeNameHandleMapping.TryGetValue(handle.type, out path2Handle))
            {
                path2Handle = new Dictionary<string, LoadingHandle>();
                _typeNameHandleMapping.Add(handle.type, path2Handle);
            }

            LoadingDebug.Assert(path2Handle.ContainsKey(handle.name) == false, "duplicated asset name: {0}", handle.name);

            path2Handle.Add(handle.name, handle);

            _handles.Add(handle);
        }

        internal void RemoveHandle(LoadingHandle handle)
        {
            if (handle != null)
            {
                Dictionary<string, LoadingHandle> path2Handle;

                if (_typeNameHandleMapping.TryGetValue(handle.type, out path2Handle))
                {
                    path2Handle.Remove(handle.name);
                }

                _handles.Remove(handle);
            }
        }

        internal LoadingHandle GetHandle(string name, Type type)
        {
            Dictionary<string, LoadingHandle> path2Handle = null;

            if (!_typeNameHandleMapping.TryGetValue(type, out path2Handle))
            {
                return null;
            }

            LoadingHandle handle = null;

            path2Handle.TryGetValue(name, out handle);

            return handle;
        }

        public bool AssetExist(string name, Type type)
        {
            LoadingHandle handle = GetHandle(name, type);

            return handle != null;
        }

        internal void AddBundleToLoad(LoadingBundle bundle)
        {
            _requestedBundles.Add(bundle);
            ++_totalRequestedBundles;
        }

        public bool AllRequestedBundleLoaded()
        {
            return _requestedBundles.Count == 0 && _loadingBundle == null;
        }

        public int GetLoadingBundlesCount()
        {
            if (_loadingBundle == null)
            {
                return _requestedBundles.Count;
            }
            else
            {
                return _requestedBundles.Count + 1;
            }
        }

        LoadingBundle GetNextBundleToLoad()
        {
            LoadingBundle result = null;

            if (_requestedBundles.Count > 0)
            {
                result = _requestedBundles[0];
                _requestedBundles.RemoveAt(0);
            }

            return result;
        }

        string GetBundlePath(LoadingBundle bundle)
        {
            if (bundle.location == LoadingBundle.BundleLocation.Server)
            {

                string serverPath = string.Format("{0}{1}", _serverBundlesPath, bundle.name);

                if (bundle == _staticDataBundle
                    && Game.instance.ServerVersion != null
                    && !Bootstrap.instance.buildSettings.IsDevVersion() && !Game.instance.ServerIsDebug)
                {
                    string oldver = Bootstrap.instance.buildSettings.GetVersion().Replace('.', '-');
                    string newver = Game.instance.ServerVersion.Replace('.', '-');

                    if (oldver != newver)
                    {
                        serverPath = serverPath.Replace(oldver, newver);
                    }
                }

                return serverPath;
            }
            else
            {
                string embededPath = string.Format("{0}{1}", _embeddedBundlesPath, bundle.name);

                return embededPath;
            }
        }

        public void ForceLoadAssetBundle(string name, Type type)
        {
            LoadingHandle handle = LoadingManager.instance.GetHandle(name, type);

            if (handle != null && handle.bundle.state == LoadingBundle.BundleState.Unloaded)
            {
                handle.bundle.IncrementRefCount();
                handle.bundle.LoadBundleAsync();
            }
        }

        public bool RequestBundleLevel(int level)
        {
            if (level <= _currentLoadLevel)
            {
                return true;
            }

            _requestedLoadLevel = level;

            foreach (LoadingBundle bundle in _levelBundles)
            {
                if (bundle.loadLevel <= _requestedLoadLevel)
                {
                    if (bundle.state == LoadingBundle.BundleState.Unloaded)
                    {
                        bundle.IncrementRefCount();
                        bundle.LoadBundleAsync();
                    }
                }
                else
                {
                    break;
                }
            }

            return false;
        }

        void UpdateLoadLevel()
        {
            if (_requestedLoadLevel != _currentLoadLevel)
            {
                bool loadLevelFinished = true;

                foreach (LoadingBundle bundle in _levelBundles)
                {
                    if (bundle.loadLevel <= _requestedLoadLevel)
                    {
                        if (bundle.state != LoadingBundle.BundleState.Loaded)
                        {
                            loadLevelFinished = false;
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                if (loadLevelFinished)
                {
                    _currentLoadLevel = _requestedLoadLevel;

                    Utils.Fire(OnCurrentLoadedLevelChanged);
                }
            }
        }

        public bool IsBundleLevelLoaded()
        {
            return _currentLoadLevel == _requestedLoadLevel;
        }

        void UpdateLoadBundle()
        {
            if (_loadingBundle == null)
            {
                _loadingBundle = GetNextBundleToLoad();
            }

            while (_loadingBundle != null)
            {
                if (_loadingBundleWWW == null)
                {
                    _loadingBundle.path = GetBundlePath(_loadingBundle);

                    Logger.Log(LogCategory.Loading, "Profile bundle loading: Start to load {0}", _loadingBundle.name);

                    _bundleTimer = DateTime.Now.Ticks;
#if !UNITY_EDITOR || EDITOR_GETALLUNITS // in editor unity updates the hashcode unnecessarily every time we open the editor.
                    _loadingBundleWWW = _loadingBundle.crc != 0 ? WWW.LoadFromCacheOrDownload(_loadingBundle.path, _loadingBundle.version, _loadingBundle.crc) : new WWW(_loadingBundle.path);
#else
                    _loadingBundleWWW = new WWW(_loadingBundle.path);
#endif
                }

                if (_loadingBundleWWW.error != null)
                {
                    _loadingBundle.OnLoadError(_loadingBundleWWW.error);

                    _loadingBundleWWW = null;

                    Shutdown(Game.ServerDisconnectedEvent.DISCONNECTED_BUNDLE_ERROR);
                }
                else if (_loadingBundleWWW.isDone)
                {
                    if (_loadingBundleWWW.assetBundle != null)
                    {
                        _loadingBundle.OnLoaded(_loadingBundleWWW.assetBundle);
                    }
                    else
                    {
                        _loadingBundle.OnLoadError("assetBundle is null");
                    }

                    long cost = DateTime.Now.Ticks - _bundleTimer;
                    Logger.Log(LogCategory.Loading, "Profile bundle loading: finish {0} in {1} ms", _loadingBundle.name, TimeSpan.FromTicks(cost).TotalMilliseconds);

                    if (_loadingBundle.name == "highstatic_00")
                    {
                        Game.instance.views.AsyncLoadLayoutView(typeof(ViewTutorial));
                        Game.instance.views.AsyncLoadLayoutView(typeof(ViewWorkshop));
                        Game.instance.views.AsyncLoadLayoutView(typeof(ViewShop));
                        Game.instance.views.AsyncLoadLayoutView(typeof(ViewTopPanel));
                        Game.instance.views.AsyncLoadLayoutView(typeof(ViewNavigation));
                        LoadStaticData();
                    }

                    _loadingBundleWWW.Dispose();
                    _loadingBundleWWW = null;

                    _loadingBundle = GetNextBundleToLoad();
                }
                else
                {
                    if (_totalRequestedBundles != 0)
                    {
                        int loadedBundle = _totalRequestedBundles - GetLoadingBundlesCount();
                        float stepPerBundle = 1.0f / _totalRequestedBundles;

                        float targetProcess = 0.3f + (loadedBundle * stepPerBundle + loadingBundleProgress * stepPerBundle) * 0.25f;

                        if (Bootstrap.instance.GetLoadingProgress() >= 0.3f && Bootstrap.instance.GetLoadingProgress() < targetProcess && Bootstrap.instance.GetLoadingProgress() <= 0.55f)
                        {
                            if (loadingBundleProgress > 0.0f)
                            {
                                Bootstrap.instance.SetProgressText(statusText);
                            }
                            Bootstrap.instance.SetLoadingProgress(targetProcess);
                        }
                    }
                    break;
                }
            }
        }

        private string _statusText = null;

        private string statusText
        {
            get
            {
                if (string.IsNullOrEmpty(_statusText))
                {
                    _statusText = Game.instance.text.GetText("loading_install", true, true);
                }
                return _statusText;
            }
        }
    }
}
