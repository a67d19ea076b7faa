/*
 * Awake builds the scene in a fixed order. It loads the language assets, clones each manager from
 * the Resources prefab named after its type, registers the network events and calls Game.Init. It
 * then reads the server addresses from the game cookie and starts LoadingManager with the data
 * address. Update forwards each frame to Game.instance. Loading progress and text go on to
 * controlLogin whenever one is set. A static cache of objects, kept per ObjectCacheType, is shared
 * through Register/Get calls and cleared when the current instance is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    // The program's start: the one object of the first scene. It creates the scene's managers,
    // registers the network events, starts the game (Game.Init) and the loading (LoadingManager),
    // and runs the game every frame.
    public class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// These are the keys of the static object cache below, and each key gets its own list.
        /// </summary>
        public enum ObjectCacheType
        {
            SortingManager,
            ActiveIsoSorting,
            ActiveCameraApsectRatio
        }

        public static bool insideU77 { get; private set; }
        public static bool insideKongregate { get; private set; }
        public static bool insideMiniclip { get; private set; }
        public static bool insideArmorGames { get; private set; }
        public static bool insideFacebookCanvas { get; private set; }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only while it still refers to the object
        /// being destroyed.
        /// </summary>
        public static Bootstrap instance { get; private set; }

        public BuildSettings buildSettings = new BuildSettings();
        public LoadingQuality quality = LoadingQuality.high;

        // Language files (TextData), "en" first; and their language codes.
        public List<TextAsset> Languages = new List<TextAsset>();
        public List<string> languages = new List<string>();

        public ControlLogin controlLogin;

        public bool debugDisplay { get; private set; }

        /// <summary>
        /// Holds the last value given to SetLoadingProgress. It is kept even when there is no
        /// controlLogin, so GetLoadingProgress still reports it.
        /// </summary>
        float _loadingProgress;

        /// <summary>
        /// Static, so registrations do not belong to one Bootstrap object. They last until the
        /// current instance's OnDestroy clears them.
        /// </summary>
        static readonly Dictionary<ObjectCacheType, List<object>> _objects = new Dictionary<ObjectCacheType, List<object>>();

        void Awake()
        {
            // Instantiate runs a clone's Awake at once, so instance is set before any manager
            // below is cloned.
            instance = this;

            LoadLanguages();

            CreateManager<ViewManager>();
            CreateManager<Formulas>();
            CreateManager<AssetManager>();
            // PersistentDataManager is added to this object itself rather than cloned from a
            // prefab like the others.
            gameObject.AddComponent<PersistentDataManager>();
            CreateManager<FxManager>();
            CreateManager<SettingsManager>();
            CreateManager<InputManager>();
            CreateManager<StartUpManager>();
            CreateManager<WindowManager>();
            CreateInfoPanel();
            CreateManager<LoadingManager>();
            CreateManager<Pool>();
            SoundManager soundManager = CreateManager<SoundManager>();

            RegisterCore.Initialize();

            // Game.Init runs after every manager above exists and gets the SoundManager clone.
            // ReadServerSettings must come after it, because it writes into Game.instance.
            Game.Init(soundManager);

            CreateManager<CrashHandler>();
            CreateManager<ScreenshotHelper>();

            ReadServerSettings();

            // This must follow ReadServerSettings, which sets dataServerAddress either from the
            // cookie or to the shipped bundles.
            LoadingManager.instance.Initialize(Game.instance.dataServerAddress, quality, Game.instance.clearBundlesCache);
        }

        void Update()
        {
            // Guards frames on which no Game exists yet or any longer.
            if (Game.instance != null)
            {
                Game.instance.Update();
            }
        }

        void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
                // The shared cache is cleared only by the instance that owns it.
                _objects.Clear();
            }
        }

        void LoadLanguages()
        {
            // Both lists are emptied first, so calling this again does not duplicate entries.
            Languages.Clear();
            languages.Clear();

            foreach (TextAsset language in Resources.LoadAll<TextAsset>("Languages"))
            {
                // Any asset whose name ends with "en" goes to the front. Found in the order "de",
                // "en", "fr", the list becomes en, de, fr.
                if (language.name.EndsWith("en"))
                {
                    Languages.Insert(0, language);
                }
                else
                {
                    Languages.Add(language);
                }
            }

            foreach (TextAsset language in Languages)
            {
                // Each code is the asset name, in the same order as Languages, so index i of one
                // list matches index i of the other.
                languages.Add(language.name);
            }
        }

        // A scene object: the prefab named after the component, as the scene held it.
        T CreateManager<T>() where T : Component
        {
            // The prefab must sit in Resources under the type's exact name, such as
            // "SoundManager". The method returns that component on the clone.
            GameObject prefab = Resources.Load<GameObject>(typeof(T).Name);
            GameObject go = Instantiate(prefab);
            go.name = typeof(T).Name;
            return go.GetComponent<T>();
        }

        void CreateInfoPanel()
        {
            InfoPanel infoPanel = CreateManager<InfoPanel>();
            GameObject go = infoPanel.gameObject;
            // If the prefab lacks a TextMeshProUGUI or an Animation, one is added, so both
            // components are present afterwards.
            if (go.GetComponent<TMPro.TextMeshProUGUI>() == null)
            {
                go.AddComponent<TMPro.TextMeshProUGUI>();
            }
            if (go.GetComponent<Animation>() == null)
            {
                go.AddComponent<Animation>();
            }
        }

        // The server and data addresses are settings (cookies ccserver / ccdataserver, as the dev options
        // store them). Without a data address, the data server of this build is its own shipped bundles.
        void ReadServerSettings()
        {
            Cookie cookie = Game.instance.gameCookie;

            // Without this cookie key, serverAddress keeps whatever value Game.Init gave it.
            if (cookie.HasKey(Cookie.server))
            {
                Game.instance.serverAddress = cookie.GetString(Cookie.server);
            }

            if (cookie.HasKey(Cookie.dataServer))
            {
                Game.instance.dataServerAddress = cookie.GetString(Cookie.dataServer);
            }
            else
            {
                Game.instance.dataServerAddress = "file://" + Application.streamingAssetsPath + "/bundles/";
            }
        }

        public void SetLoadingProgress(float value)
        {
            _loadingProgress = value;
            if (controlLogin != null)
            {
                controlLogin.SetProgress(value);
            }
        }

        public float GetLoadingProgress()
        {
            return _loadingProgress;
        }

        public void SetProgressText(string text)
        {
            if (controlLogin != null)
            {
                controlLogin.SetText(text);
            }
        }

        public void ShowConnectionErrorPopup(Game.ServerSocketState previousState, ushort code)
        {
            string title = GetText("connection_error_title", "Connection error");
            // A text entry made for this exact code wins over everything else. Code 7, for
            // example, looks up "disconnected_7". The null fallback leaves body null when there is
            // no such entry.
            string body = GetText("disconnected_" + code, null);
            // Codes from DISCONNECTED_SETTING_FILE_ERROR through
            // DISCONNECTED_SERVER_LOCATION_ERROR, inclusive, that have no entry of their own get
            // the loading-error text.
            if (body == null && code >= Game.ServerDisconnectedEvent.DISCONNECTED_SETTING_FILE_ERROR
                && code <= Game.ServerDisconnectedEvent.DISCONNECTED_SERVER_LOCATION_ERROR)
            {
                body = GetText("loading_error", "The game data could not be loaded.");
            }
            if (body == null)
            {
                // Otherwise the text depends on whether the socket was Connected before, which
                // gives "lost", or was never connected, which gives "failed".
                body = previousState == Game.ServerSocketState.Connected
                    ? GetText("connection_lost", "The connection to the server was lost.")
                    : GetText("connection_failed", "The server could not be reached.");
            }

            // The code is always appended in brackets, for example "The server could not be
            // reached. (7)".
            PopupUtils.OkPopupShow(title, string.Format("{0} ({1})", body, code), null, true);
        }

        static string GetText(string key, string fallback)
        {
            // Before Game has text loaded, and for empty entries, the fallback is used.
            string text = Game.instance.text != null ? Game.instance.text.GetText(key, false) : null;
            return string.IsNullOrEmpty(text) ? fallback : text;
        }

        // AppsFlyer's install attribution (UA.UpdateFrom) comes from its SDK, which is not part of this build.
        public void GetAppsFlyerConversionData()
        {
            Logger.Log(LogCategory.Game, "Bootstrap.GetAppsFlyerConversionData: no attribution SDK");
        }

        // The debug display: the frame rate that FpsDisplay measures, drawn over the game.
        public void ToggleDebugDisplay()
        {
            debugDisplay = !debugDisplay;

            // FpsDisplay is added on the first toggle and kept afterwards. Later toggles only
            // switch its enabled flag.
            FpsDisplay fps = GetComponent<FpsDisplay>();
            if (fps == null)
            {
                fps = gameObject.AddComponent<FpsDisplay>();
            }
            fps.enabled = debugDisplay;
        }

        void OnGUI()
        {
            if (debugDisplay)
            {
                FpsDisplay fps = GetComponent<FpsDisplay>();
                // The worst frame time is multiplied by 1000 so it shows as milliseconds.
                GUILayout.Label(string.Format("{0:0.0} fps (worst {1:0} ms)", fps.averagefps, fps.worseTime * 1000f));
            }
        }

        static List<object> GetList(ObjectCacheType type)
        {
            List<object> list;
            // A key gets its list on first use, so any ObjectCacheType can be read before anything
            // is registered.
            if (!_objects.TryGetValue(type, out list))
            {
                list = new List<object>();
                _objects.Add(type, list);
            }
            return list;
        }

        public static void RegisterObject(ObjectCacheType type, object obj)
        {
            List<object> list = GetList(type);
            // Registering the same object twice adds it only once.
            if (!list.Contains(obj))
            {
                list.Add(obj);
            }
        }

        public static void RegisterSingleObject(ObjectCacheType type, object obj)
        {
            List<object> list = GetList(type);
            // Any earlier objects under this key are dropped, which leaves exactly one.
            list.Clear();
            list.Add(obj);
        }

        public static void UnRegisterObject(ObjectCacheType type, object obj, bool mustBeRegistered)
        {
            bool removed = GetList(type).Remove(obj);
            // Removing an object that was never registered is allowed unless mustBeRegistered is
            // true.
            Debug.Assert(removed || !mustBeRegistered, "Bootstrap.UnRegisterObject: {0} not registered", type);
        }

        public List<object> GetObjects(ObjectCacheType type)
        {
            // Returns a copy, so callers can change the list without touching the cache.
            return new List<object>(GetList(type));
        }

        public object GetSingleObject(ObjectCacheType type)
        {
            List<object> list = GetList(type);
            // Returns null when nothing is registered. After several RegisterObject calls, the
            // earliest one still present is returned.
            return list.Count > 0 ? list[0] : null;
        }
    }
}
