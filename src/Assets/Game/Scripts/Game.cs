using UnityEngine;
using Opencoding.Console;
using System.IO;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

#if LOCAL_CRYPTO
#endif

using System.Linq;

using TMPro;

namespace Bellanor
{
    public class Game : Disposable
    {
        public enum ServerSocketState
        {
            Connecting,
            Connected,
            Disconnecting,
            Disconnected
        }

        public enum DisconnectMode
        {
            Regular,
            StayActive
        }

        static Game _instance = null;

        Cookie _gameCookie = new Cookie();

        string _defaultLanguage = "en";

        private readonly Regex _regex = new Regex(@"[\u2E80-\uFFFF]");

        Scheduler _gameScheduler;
        int _frame;
        float _deltaTime;
        User _user;

        User _visitingUser;
        City _visitingCity;

        bool _exiting;
        bool _destroyImmediate;

        StaticData _data;
        TextData _text;

        Machine _gameMachine;

        ViewManager _views;
        AssetManager _assets;
        PersistentDataManager _persistentData;
        FxManager _fxManager;
        SettingsManager _settingsManager;
        SoundManager _soundManager;
        InputManager _inputManager;
        StartUpManager _startUpManager;
        Formulas _formulas;

        InfoPanel _infoPanel;

        Payments _paymentsManager;

        string _currentLanguage;
        
        // Game Socket
        public const int webSocketInvalidId = -1;

        private Font _asianFont;

        ServerSocketState _serverState = Game.ServerSocketState.Disconnected;

        WebSocket _serverSocket;
        string _serverSocketAddress;
        Queue<WebSocket.MessageEvent> _serverReceivedData = new Queue<WebSocket.MessageEvent>();
        object _serverReceivedDataLock = new object();

        Queue<string> _ServerSendedData = new Queue<string>();

        //Sequential Events
        SortedList<int, Bellanor.SequentialNetworkEvent> _sequentialNetworkEvents = new SortedList<int, Bellanor.SequentialNetworkEvent>(new DuplicateKeyComparer<int>(true));

        public bool inSequentialEvents { get { return _sequentialNetworkEvents.Count > 0; } }

        SequentialNetworkEvent _lastSequentialNetworkEvent;

        Queue<EventArgs> _webSocketStatusQueue = new Queue<EventArgs>();

        object _webSocketStatusQueueLock = new object();

        NetworkEventDispatcher _serverEventDispatcher = new NetworkEventDispatcher();

        int _webSocketSendId = webSocketInvalidId;
        int _webSocketAckdId = webSocketInvalidId;
        bool _serverBusy = false;

        public event EventHandler<ServerConnectedEvent> OnConnected;

        public class ServerDisconnectedEvent : EventArgs
        {
            public ServerDisconnectedEvent(ServerSocketState previousState, ushort code, bool volontary)
            {
                this.previousState = previousState;
                this.code = code;
                this.volontary = volontary;
            }

            public ServerSocketState previousState { get; private set; }
            public ushort code { get; private set; }
            public bool volontary { get; private set; }

            public static ushort DISCONNECTED_NORMAL = 1000;               // Close code when the connection was closed without error.
            public static ushort DISCONNECTED_SHUTDOWN = 4001;             // Close code when the connection was closed because of a shutdown.
            public static ushort DISCONNECTED_DUPLICATE = 4002;            // Close code when the connection was closed because the user log in on another machine
            public static ushort DISCONNECTED_ACCOUNT_LOCKED = 4003;       // A user attempts to connect to an account that’s locked by an admin.
            public static ushort DISCONNECTED_ACCOUNT_BANNED = 4004;       // A user attempts to connect to an account that’s locked by admin for a specified duration.
            public static ushort DISCONNECTED_TIMEOUT = 4005;

            public static ushort DISCONNECTED_CORRUPTED_DATA = 4006;

            public static ushort DISCONNECTED_MAINTENANCE = 4007;

            public static ushort DISCONNECTED_SETTING_FILE_ERROR = 4100;

            public static ushort DISCONNECTED_STATIC_DATA_ERROR = 4101;

            public static ushort DISCONNECTED_STATIC_DATA_CODE_CRC_ERROR = 4102;

            public static ushort DISCONNECTED_FAT_ERROR = 4104;

            public static ushort DISCONNECTED_BUNDLE_ERROR = 4105;

            public static ushort DISCONNECTED_SERVER_LOCATION_ERROR = 4106;


            public static ushort DISCONNECTED_WHILE_PLAYING = 4200;
        }

        public event EventHandler<ServerDisconnectedEvent> OnDisconnected;

        public class ServerConnectedEvent : EventArgs
        {
            public ServerConnectedEvent()
            {
            }
        }

        public Game()
        {
            LoadDefaultLanguage();

            _gameMachine = new Machine("Game");
            _gameMachine.logEnable = true;
        }

        public static bool IsFinalVersion()
        {
            return !Bootstrap.instance.buildSettings.IsDevVersion();
        }

        public static void Init(SoundManager soundManager)
        {
            using (new SimpleScopeProfiler("Game Init"))
            {
                Logger.Log(LogCategory.Game, "Game.Init Begin");

                _instance = new Game();

                _instance._views = ViewManager.instance;
                _instance._formulas = GameObject.FindObjectOfType<Formulas>();
                _instance._assets = GameObject.FindObjectOfType<AssetManager>();
                _instance._persistentData = GameObject.FindObjectOfType<PersistentDataManager>();
                _instance._fxManager = GameObject.FindObjectOfType<FxManager>();
                _instance._settingsManager = GameObject.FindObjectOfType<SettingsManager>();
                _instance._soundManager = soundManager;
                _instance._inputManager = GameObject.FindObjectOfType<InputManager>();
                _instance._startUpManager = GameObject.FindObjectOfType<StartUpManager>();

                _instance._gameScheduler = new Scheduler();
                _instance._paymentsManager = new Payments();

                _instance.gameScheduler.RegisterUpdate(_instance.ServerUpdate, Scheduler.Priority.ServerEvent);
                _instance.gameScheduler.RegisterUpdate(_instance.UpdateFsm, Scheduler.Priority.Fsm);

                _instance.recentUnlockManager = new RecentUnlockManager();

                WindowManager.Init();

                _instance._gameMachine.TransitionTo<CheckPermission>();

                LoadingManager.instance.OnShutdown += _instance.LoadingManagerOnShutdown;

                _instance._infoPanel = GameObject.Find("InfoPanel").GetComponent<InfoPanel>();

                Logger.Log(LogCategory.Game, "Game.Init Done");
            }
        }

        public static void Shutdown()
        {
            if (_instance == null)
                return;

            _instance._exiting = true;
            _instance._destroyImmediate = true;
            _instance.Dispose();
            _instance._exiting = false;
            _instance._destroyImmediate = false;

            _instance = null;
        }

        protected override void Dispose(bool diposing)
        {
            if (diposing)
            {
                if (chat != null)
                {
                    chat.Dispose();
                    chat = null;
                }

                WindowManager.Shutdowm();

                Bootstrap.instance.GetComponent<PersistentDataManager>().enable = false;

                _views.Shutdown();
                _views = null;

                _formulas = null;
                _assets = null;
                _persistentData = null;
                _settingsManager = null;
                _fxManager = null;
                _soundManager = null;
                _inputManager = null;
                _startUpManager = null;
                _infoPanel = null;

                if (_serverSocket != null && _serverState != ServerSocketState.Disconnected)
                {
                    ServerDisconnect(false);
                }

                _gameScheduler.UnregisterAll();
                _gameScheduler = null;

                _gameMachine.Stop();
                _gameMachine.Dispose();
                _gameMachine = null;
            }

            base.Dispose(diposing);
        }

        public void DestroyObject(UnityEngine.Object obj)
        {
            if (obj == null)
                return;

            if (_instance._destroyImmediate)
                GameObject.DestroyImmediate(obj);
            else
                GameObject.Destroy(obj);
        }

        public static void Destroy(UnityEngine.Object obj)
        {
            if (obj == null)
                return;

            if (_instance != null)
            {
                if (_instance._destroyImmediate)
                    GameObject.DestroyImmediate(obj);
                else
                    GameObject.Destroy(obj);
            }
            else
            {
                Debug.Assert(_instance == null || !Application.isPlaying, "Cannot destroy an object in playmode, you probably missing cleanup");
                GameObject.DestroyImmediate(obj);
            }
        }

        public static Game instance
        {
            get
            {
                return _instance;
            }
        }

        public Scheduler gameScheduler
        {
            get
            {
                return _gameScheduler;
            }
        }

        public int frame
        {
            get
            {
                return _frame;
            }
        }

        public float deltaTime
        {
            get
            {
                return _deltaTime;
            }
        }

        public User user
        {
            get
            {
                return _user;
            }
        }

        public User visitingUser
        {
            get
            {
                return _visitingUser;
            }
        }

        public City visitingCity
        {
            get
            {
                return _visitingCity;
            }
        }

        public InventoryItemProxy currentChestOpening
        {
            get;
            set;
        }

        public bool visiting
        {
            get
            {
                return _visitingUser != null || _visitingCity != null;
            }
        }

        public User currentShopUser
        {
            get
            {
                if (_visitingUser != null)
                {
                    return _visitingUser;
                }
                else
                {
                    return _user;
                }
            }
        }

        public City currentCity
        {
            get
            {
                if (_visitingCity != null)
                {
                    return _visitingCity;
                }
                else
                {
                    return user.City;
                }
            }
        }

        public bool exiting
        {
            get
            {
                return _exiting;
            }
        }

        public StaticData data
        {
            get
            {
                return _data;
            }
        }

        public TextData text
        {
            get
            {
                return _text;
            }
        }

        public Machine gameMachine
        {
            get
            {
                return _gameMachine;
            }
        }

        public Chat chat
        {
            get;
            set;
        }

        public ViewManager views
        {
            get
            {
                return _views;
            }
        }

        public Cookie gameCookie
        {
            get
            {
                return _gameCookie;
            }
        }

        public string defaultLanguage
        {
            get
            {
                return _defaultLanguage;
            }
            set
            {
                _defaultLanguage = value;
            }
        }

        public string currentLanguage
        {
            get
            {
                return _currentLanguage;
            }
        }

        public bool IsAsianLanguage()
        {
            return currentLanguage == "ko" || currentLanguage == "zh" || currentLanguage == "ja" || currentLanguage == "tw";
        }

        public Font asianFont
        {
            get
            {
                if (_asianFont == null)
                {
                    GameObject asian_ttf = instance.assets.CloneGameObject("AsianTtf");
                    FontHolder fh = asian_ttf.GetComponent<FontHolder>();
                    _asianFont = fh.asianFont;

                    instance.DestroyObject(asian_ttf);
                }

                return _asianFont;
            }
        }

        public bool IsAsianLanguage(string s)
        {
            if (string.IsNullOrEmpty(s))
                return false;

            return _regex.IsMatch(s);
        }

        public AssetManager assets
        {
            get
            {
                return _assets;
            }
        }

        public RecentUnlockManager recentUnlockManager
        {
            get;
            set;
        }

        public PersistentDataManager persistentData
        {
            get
            {
                return _persistentData;
            }
        }

        public FxManager fxManager
        {
            get
            {
                return _fxManager;
            }
        }

        public SettingsManager settingsManager
        {
            get
            {
                return _settingsManager;
            }
        }

        public SoundManager soundManager
        {
            get
            {
                return _soundManager;
            }
        }

        public InputManager inputManager
        {
            get
            {
                return _inputManager;
            }
        }

        public StartUpManager startUpManager
        {
            get
            {
                return _startUpManager;
            }
        }

        public Formulas formulas
        {
            get
            {
                return _formulas;
            }
        }

        public InfoPanel infoPanel
        {
            get
            {
                return _infoPanel;
            }
        }

        public PlayerHudControl playerHud
        {
            get;
            set;
        }

        public object[] detailsArray
        {
            get;
            set;
        }

        public Payments paymentsManager
        {
            get
            {
                return _paymentsManager;
            }
        }



        private string GetLanguageFromOS()
        {
            SystemLanguage lang = Application.systemLanguage;

            switch (lang)
            {
                case SystemLanguage.French:
                    return "fr";

                case SystemLanguage.Russian:
                    return "ru";

                case SystemLanguage.German:
                    return "de";

                case SystemLanguage.Spanish:
                    return "es";

                case SystemLanguage.Portuguese:
                    return "pt";

                case SystemLanguage.Italian:
                    return "it";

                case SystemLanguage.ChineseSimplified:
                case SystemLanguage.Chinese:
                    return "zh";

                case SystemLanguage.ChineseTraditional:
                    return "tw";

                case SystemLanguage.Japanese:
                    return "ja";

                case SystemLanguage.Korean:
                    return "ko";

                default:
                    return _defaultLanguage;
            }
        }

        public void LoadDefaultLanguage()
        {
            if (_currentLanguage != null)
                return;

            string s = gameCookie.GetString("language", string.Empty);

            if (string.IsNullOrEmpty(s))
            {
                s = GetLanguageFromOS();
            }

            LoadLanguage(s);
        }

        public void ChangeLanguage(string lang, bool force = true, bool relog = true)
        {
            if (force)
            {
                LoadLanguage(lang);
                gameCookie.SetString("language", lang);
            }
            else if (!gameCookie.HasKey("language"))
            {
                LoadLanguage(lang);
            }

            if (relog)
            {
                instance.Relog();
            }
        }

        private static void MoveFallbackFontToFront(Predicate<TMP_FontAsset> match)
        {
            List<TMP_FontAsset> fonts = TMP_Settings.fallbackFontAssets;
            int index = fonts.FindIndex(x => x != null && match(x));
            if (index <= 0)
                return;

            TMP_FontAsset previous = fonts[0];
            fonts[0] = fonts[index];
            fonts[index] = previous;
        }

        private void LoadLanguage(string lang)
        {
            if (_currentLanguage == lang)
                return;

            TextAsset textAsset = null;

            for (int i = 0; i < Bootstrap.instance.Languages.Count; ++i)
            {
                if (i == 0)
                {
                    textAsset = Bootstrap.instance.Languages[0];
                    continue;
                }

                if (Bootstrap.instance.Languages[i].name.EndsWith(lang))
                {
                    textAsset = Bootstrap.instance.Languages[i];
                }
            }

            if (textAsset == null)
                return;

            _text = new TextData();
            using (BinaryReader binaryReader = new BinaryReader(new MemoryStream(textAsset.bytes)))
            {
                _text.DeSerialize(binaryReader);
            }

            _currentLanguage = lang;

            if (IsAsianLanguage())
            {
                switch (currentLanguage)
                {
                    case "ko":
                        MoveFallbackFontToFront(x => x.name.StartsWith("ko"));
                        break;
                    case "ja":
                        MoveFallbackFontToFront(x => x.name.StartsWith("ja"));
                        break;
                    case "zh":
                        MoveFallbackFontToFront(x => x.name.StartsWith("zh"));
                        break;
                    case "tw":
                        MoveFallbackFontToFront(x => x.name.Contains("tw"));
                        break;
                    default:
                        break;
                }
            }
        }

        public void LoadStaticData(LoadingReference staticData)
        {
            using (new SimpleScopeProfiler("Game.LoadStaticData()"))
            {
                TextAsset textAsset = staticData.GetAsset<TextAsset>();
                _data = new StaticData();
                using (BinaryReader binaryReader = new BinaryReader(new MemoryStream(textAsset.bytes)))
                {
                    _data.DeSerialize(binaryReader);
                }
            }
            _data.Init();
        }

        public void UpdateFsm()
        {
            if (_gameMachine.started)
            {
                _gameMachine.Update();
            }
        }

        public ServerSocketState serverState
        {
            get
            {
                return _serverState;
            }
        }

        public string serverSocketAddress
        {
            get { return _serverSocketAddress; }
        }

        void EnqueueServerReceivedData(WebSocket.MessageEvent args)
        {
            lock (_serverReceivedDataLock)
            {
                _serverReceivedData.Enqueue(args);
            }
        }

        bool DequeueServerReceivedData(ref WebSocket.MessageEvent args)
        {
            lock (_serverReceivedDataLock)
            {
                if (_serverReceivedData.Count != 0)
                {
                    args = _serverReceivedData.Dequeue();
                    return true;
                }

                args = null;
                return false;
            }
        }

        void ClearServerReceivedData()
        {
            lock (_serverReceivedDataLock)
            {
                _serverReceivedData.Clear();
            }
        }

        void EnqueueWebSocketStatus(EventArgs args)
        {
            lock (_webSocketStatusQueueLock)
            {
                _webSocketStatusQueue.Enqueue(args);
            }
        }

        bool DequeueWebSocketStatus(ref EventArgs args)
        {
            lock (_webSocketStatusQueueLock)
            {
                if (_webSocketStatusQueue.Count != 0)
                {
                    args = _webSocketStatusQueue.Dequeue();
                    return true;
                }
                args = null;
                return false;
            }
        }

        public NetworkEventDispatcher serverEventDispatcher
        {
            set
            {
                _serverEventDispatcher = value;
            }
            get
            {
                return _serverEventDispatcher;
            }
        }

        public event System.Action<int, List<INetworkEvent>> onWebSocketAcknowledged;

        public int webSocketSendId { get { return _webSocketSendId; } }

        public int webSocketAckdId { get { return _webSocketAckdId; } }

        DisconnectMode _disconnectMode;

        public DisconnectMode disconnectMode
        {
            get { return _disconnectMode; }
            set
            {
                _disconnectMode = value;

                if (_keepAliveMachine == null)
                {
                    _keepAliveMachine = new Machine("KeepAlive");
                    instance.gameScheduler.RegisterUpdate(this.UpdateKeepAliveFsm, Scheduler.Priority.Fsm);

                    _keepAliveMachine.TransitionTo<StateServerKeepAliveOn>();
                }

                KeepAlive();
            }
        }

        Machine _keepAliveMachine;
        public void UpdateKeepAliveFsm()
        {
            if (_keepAliveMachine.started)
            {
                _keepAliveMachine.Update();
            }
        }

        public void KeepAlive()
        {
            instance.ServerSend("command", "KeepAlive");
        }

        bool _serverProcessMessage = true;

        public bool ServerProcessMessage
        {
            set { _serverProcessMessage = value; }
            get { return _serverProcessMessage; }
        }

        private string _serverVersion;

        public string ServerVersion
        {
            set { _serverVersion = value; }
            get { return _serverVersion; }
        }

        private bool _serverIsDevelopment;


        public bool ServerIsDevelopment
        {
            set { _serverIsDevelopment = value; }
            get { return _serverIsDevelopment; }
        }

        public bool ServerIsDebug
        {
            get
            {
                return _serverVersion == null || _serverVersion.EndsWith(".00000");
            }
        }

        public void Update()
        {
            _deltaTime = Time.deltaTime;
            _gameScheduler.Update();
        }

        void ServerUpdate()
        {
            EventArgs e = null;
            while (DequeueWebSocketStatus(ref e))
            {
                if (e is ServerDisconnectedEvent)
                {
                    ServerDisconnectedEvent x = e as ServerDisconnectedEvent;
                    Utils.Fire(OnDisconnected, this, x);
                    InternalOnDisconnected(x);
                }
                else if (e is ServerConnectedEvent)
                {
                    InternalOnConnected(e as ServerConnectedEvent);
                }
            }

            if (ServerProcessMessage)
            {
                ServerProcessReceivedData();
                ServerProcessSendedEvent();
            }
        }

        void LogReceivedEvents(List<object> events, WebSocket.MessageEvent msg)
        {
            if (!Logger.Enable)
                return;

            if (events != null && events.Count == 1)
            {
                var d = events[0] as Dictionary<string, object>;
                string e = d["event"] as string;

                if (e == "ResourceChangeEvent" || e == "UpdateResourcesEvent")
                {
                    return;
                }
            }

            Logger.Log(LogCategory.Net, "ServerReceived: {0}", msg.data);
        }

        void ServerProcessReceivedData()
        {
            WebSocket.MessageEvent msg = null;

            while (ServerProcessMessage && DequeueServerReceivedData(ref msg))
            {
                string decryptString = string.Empty;

                decryptString = Crypto.Crypto.DecryptText(msg.data);

                // string verssion of data
                Dictionary<string, object> msgDictionary = (MiniJSON.Json.Deserialize(decryptString)) as Dictionary<string, object>;

                if (msgDictionary == null)
                {
                    Logger.Log(LogCategory.Net, "UpdateServerEvent: Skip WebSocket event data, it's not a Dictionary<string, object> : {0}", msg.data);
                    continue;
                }

                object eventsObject = null;

                msgDictionary.TryGetValue("events", out eventsObject);

                // Could contain 0, 1 or more events
                List<object> events = eventsObject as List<object>;

                List<INetworkEvent> networkEvents = new List<INetworkEvent>();

                LogReceivedEvents(events, msg);

                if (events != null)
                {
                    for (int i = 0; i < events.Count; ++i)
                    {
                        Dictionary<string, object> dict = events[i] as Dictionary<string, object>;
                        string eventName = dict["event"] as string;

                        Dictionary<string, object> eventData = dict.ContainsKey("data") ? dict["data"] as Dictionary<string, object> : null;

                        if (eventData == null)
                        {
                            Logger.Log(LogCategory.Net, "UpdateServerEvent: Skip Event {0} beacause is data is not a Dictionary<string, object> : {0}", eventName, eventData);
                            continue;
                        }

                        INetworkEvent networkEvent = NetworkEventRegistry.CreateEvent(eventName);
                        if (networkEvent == null)
                            continue;

                        networkEvent.data = eventData;

                        networkEvents.Add(networkEvent);

                        if (networkEvent is SequentialNetworkEvent)
                        {
                            SequentialNetworkEvent sequential = networkEvent as SequentialNetworkEvent;
                            _sequentialNetworkEvents.Add(sequential.priority, sequential);
                        }
                        else
                        {
                            NetworkEventExecuteResult result = networkEvent.Execute();

                            Debug.Warning(result != NetworkEventExecuteResult.Continue, "Only SequentialNetworkEvent should return continue");

                            _serverEventDispatcher.Dispatch(networkEvent);
                        }
                    }
                }

                // checked if it's a multiframe message, if so we ignore the ack and busy.
                if (!msgDictionary.ContainsKey("isLoop"))
                {
                    _webSocketAckdId++;
                    Utils.Fire(onWebSocketAcknowledged, _webSocketAckdId, networkEvents);
                    _serverBusy = false;
                }
            }

            while (ServerProcessMessage && _sequentialNetworkEvents.Count != 0)
            {
                SequentialNetworkEvent networkEvent = _sequentialNetworkEvents.Values[0];
                NetworkEventExecuteResult result = networkEvent.Execute();

                if (_lastSequentialNetworkEvent != networkEvent)
                {
                    _lastSequentialNetworkEvent = networkEvent;
                    _serverEventDispatcher.Dispatch(networkEvent);
                }

                //In the event the event handler recived multiple events we wish to wait till all are finished before we do the next
                if (result == NetworkEventExecuteResult.Continue)
                    break;

                _lastSequentialNetworkEvent = null;
                _sequentialNetworkEvents.RemoveAt(0);
            }
        }

        void ServerProcessSendedEvent()
        {
            if (!_serverBusy && _ServerSendedData.Count > 0)
            {
                _serverBusy = true;
                string data = _ServerSendedData.Dequeue();
                Logger.Log(LogCategory.Net, "Shopstory.ServerSend: {0}", data);
                string encryptString = string.Empty;
                encryptString = Crypto.Crypto.EncryptText(data);
                _serverSocket.Send(encryptString);
            }
        }
        public void EnqueueFakeSequentialNetworkEvent(SequentialNetworkEvent evt)
        {
            if (_sequentialNetworkEvents != null)
            {
                _sequentialNetworkEvents.Add(evt.priority, evt);
            }
        }

        public int ServerSend(params object[] data)
        {
            if (_serverState != ServerSocketState.Connected)
                return webSocketInvalidId;

            _webSocketSendId++;
            Debug.Assert(data.Length > 0);
            if (data.Length == 1)
            {
                if (data[0] is IDictionary<string, object>)
                {
                    _ServerSendedData.Enqueue(Json.Serialize(data[0]));
                }
                else
                {
                    // assume string
                    Debug.Assert(data[0] is string);
                    _ServerSendedData.Enqueue(data[0] as string);
                }
            }
            else
            {
                _ServerSendedData.Enqueue(Json.Construct(data));
            }
            return _webSocketSendId;
        }

        public void RawServerSend(string data)
        {
            _webSocketSendId++;
            _ServerSendedData.Enqueue(data);
        }

        public bool allowCheats
        {
            get
            {
                return DebugConsole.Activated;
            }
        }

        public static string DATA_DEFAULT_SERVER
        {
            get
            {
                string baseUrl = "https://bundles-cdn.example/android/{0}/bundles";
                return string.Format(baseUrl, Bootstrap.instance.buildSettings.GetChinaAndroidVersion());
            }
        }

        public const string WS_GAME_SERVER = "wss://game-server.example";

        public const string WS_DEFAULT_SERVER = "wss://game-server.example";

        public const string BASE_CDN_URL = "https://bundles-cdn.example/android/";

        string _wsServerAddress = WS_DEFAULT_SERVER;

        public string serverAddress
        {
            get { return _wsServerAddress; }
            set { _wsServerAddress = value; }
        }

        public const string CHEAT_PROMO_CODE = "number1";

        string _dataServerAddress = DATA_DEFAULT_SERVER;

        public string dataServerAddress
        {
            get { return _dataServerAddress; }
            set { _dataServerAddress = value; }
        }

        bool _clearBundlesCache = false;

        public bool clearBundlesCache
        {
            get { return _clearBundlesCache; }
            set { _clearBundlesCache = value; }
        }


        public void ServerConnect()
        {
            Debug.Assert(_serverState == ServerSocketState.Disconnected);
            _voluntaryDisconnect = false;
            _webSocketSendId = webSocketInvalidId;
            _webSocketAckdId = webSocketInvalidId;
            _serverBusy = false;

            _serverSocketAddress = serverAddress;
            if (Bootstrap.insideU77)
            {
                _serverSocketAddress = "ws://partner-server.example";
            }
            _serverSocket = WebSocket.CreateWS(_serverSocketAddress, "Game");

            _serverSocket.onOpen += ServerSocketOnOpen;
            _serverSocket.onClose += ServerSocketOnClose;
            _serverSocket.onMessage += ServerSocketOnMessage;
            _serverSocket.onError += ServerSocketOnError;

            ServerProcessMessage = true;

            try
            {
                _serverState = ServerSocketState.Connecting;
                _serverSocket.Connect();
            }
            catch (Exception e)
            {
                ServertDisconnected(0);
                Logger.Log(LogCategory.Net, "Shopstory.ServerConnect: Connect error: {0}", e.Message);
            }
        }

        public bool relogging = false;

        public bool trySoftReconnect = false;

        bool _voluntaryDisconnect = false;

        public void Relog()
        {
            relogging = true;
            ServerDisconnect(true);
        }

        public void GotoLoginScreen()
        {
            relogging = false;
            ServerDisconnect(true);
        }

        public bool ServerDisconnect(bool isVoluntary = false, ushort code = 0)
        {
            if (_serverSocket != null)
            {
                _voluntaryDisconnect = isVoluntary;
                Logger.Log(LogCategory.Net, "Shopstory.ServerDisconnect: Server State: {0}", _serverState);
                _serverState = ServerSocketState.Disconnecting;

                if (code == 0)
                {
                    _serverSocket.Close();
                }
                else
                {
                    _serverSocket.Close(code);
                }

                return true;
            }

            return false;
        }

        void ServerSocketOnOpen(WebSocket.OpenEvent e)
        {
            Logger.Log(LogCategory.Net, "Shopstory.ServerSocketOnOpen: ServerState: {0}", _serverState);
            Debug.Assert(_serverState == ServerSocketState.Connecting);
            ServerConnected();
        }

        void ServerSocketOnClose(WebSocket.CloseEvent e)
        {
            Logger.Log(LogCategory.Net, "Shopstory.ServerSocketOnClose: ServerState: {0}", _serverState);
            if (_serverState == ServerSocketState.Disconnecting)
            {
                ServertDisconnected(e.code);
            }
            else
            {
                ServertDisconnected(e.code);
            }
        }

        void ServerSocketOnMessage(WebSocket.MessageEvent e)
        {
            Debug.Assert(_serverState == ServerSocketState.Connected);
            // NOTE: It's called from another thread !
            EnqueueServerReceivedData(e);
        }

        void ServerSocketOnError(WebSocket.ErrorEvent e)
        {
            Logger.Log(LogCategory.Net, "Shopstory.ServerSocketOnError: ServerState: {0}", _serverState);
            switch (_serverState)
            {
                case ServerSocketState.Connecting:
                    {
                        break;
                    }
                case ServerSocketState.Connected:
                    {
                        break;
                    }
                case ServerSocketState.Disconnecting:
                case ServerSocketState.Disconnected:
                    {
                        break;
                    }

                default:
                    break;
            }
        }

        void ServerConnected()
        {
            _serverState = ServerSocketState.Connected;
            EnqueueWebSocketStatus(new ServerConnectedEvent());
        }

        void ServertDisconnected(ushort code)
        {
            _serverSocket.onOpen -= ServerSocketOnOpen;
            _serverSocket.onClose -= ServerSocketOnClose;
            _serverSocket.onMessage -= ServerSocketOnMessage;
            _serverSocket.onError -= ServerSocketOnError;

            _serverSocket = null;

            ClearServerReceivedData();
            _ServerSendedData.Clear();

            ServerDisconnectedEvent msg = new ServerDisconnectedEvent(_serverState, code, _voluntaryDisconnect);

            _serverState = ServerSocketState.Disconnected;

            EnqueueWebSocketStatus(msg);
        }

        void InternalOnConnected(ServerConnectedEvent e)
        {
            Debug.Assert(_user == null);
            _user = new User();

            Utils.Fire(OnConnected, this, e);
        }

        void InternalOnDisconnected(ServerDisconnectedEvent e)
        {
            // try the soft reconnect when an established connection was lost involuntarily.
            if ((e.previousState == ServerSocketState.Connected && !e.volontary)
                && e.code != ServerDisconnectedEvent.DISCONNECTED_DUPLICATE
                && e.code != ServerDisconnectedEvent.DISCONNECTED_ACCOUNT_LOCKED
                && e.code != ServerDisconnectedEvent.DISCONNECTED_ACCOUNT_BANNED
                && e.code != ServerDisconnectedEvent.DISCONNECTED_TIMEOUT
                && e.code != ServerDisconnectedEvent.DISCONNECTED_CORRUPTED_DATA
                && e.code != ServerDisconnectedEvent.DISCONNECTED_MAINTENANCE
                )
            {
                gameMachine.TransitionTo(new StateSoftReconnect(e));
                relogging = true;
                trySoftReconnect = true;
            }
            else if (!trySoftReconnect)
            {
                ShutDownGameAndUser(exiting, true, e);
            }
        }

        public void ShutDownGameAndUser(bool isExiting, bool goBackToLogin, ServerDisconnectedEvent e = null)
        {
            _destroyImmediate = true;

            ClearServerReceivedData();
            _ServerSendedData.Clear();
            _serverBusy = false;

            WindowManager.instance.DestroyAll();

            if (!isExiting)
            {
                views.UnloadLayout();
                if (goBackToLogin)
                {
                    gameMachine.TransitionTo<StateLogin>();

                    if (e != null && !e.volontary)
                    {
                        Bootstrap.instance.ShowConnectionErrorPopup(e.previousState, e.code);
                    }
                }
            }

            if (_user != null)
            {
                _user.Shutdown();
                _user = null;
            }

            _destroyImmediate = false;
        }

        void LoadingManagerOnShutdown(ushort code)
        {
            if (!exiting)
            {
                // may be disconnect called before we already to leave
                if (!ServerDisconnect(false, code))
                {
                    InternalOnDisconnected(new ServerDisconnectedEvent(ServerSocketState.Disconnected, code, false));
                }
            }
        }

        // Visiting
        UpdateVisitingUser _updateVisitingUserEvent = null;

        public void StartVisitUser(UpdateVisitingUser e)
        {
            _updateVisitingUserEvent = e;
            WindowManager.instance.DestroyAll();
            ViewManager.instance.OnViewLayoutUnloaded += SetVisitingUser;
            instance.views.SetLayout<LayoutVisit>();

            Bootstrap.instance.GetComponent<PersistentDataManager>().enable = false;
        }

        public void StopVisitUser()
        {
            Debug.Assert(_visitingUser != null);
            ViewManager.instance.OnViewLayoutUnloaded += UnSetVisitingUser;

            Bootstrap.instance.GetComponent<PersistentDataManager>().enable = true;
        }
        void SetVisitingUser()
        {
            ViewManager.instance.OnViewLayoutUnloaded -= SetVisitingUser;
            Debug.Assert(_updateVisitingUserEvent != null);
            Debug.Assert(_visitingUser == null);
            _visitingUser = new User();

            _visitingUser.UpdateFrom(_updateVisitingUserEvent.data);
            _updateVisitingUserEvent = null;
        }

        void UnSetVisitingUser()
        {
            ViewManager.instance.OnViewLayoutUnloaded -= UnSetVisitingUser;
            _visitingUser = null;
        }


        public void StartVisitCity(City city)
        {
            _visitingCity = city;
            WindowManager.instance.DestroyAll();
            instance.views.SetLayout<LayoutVisitCity>();
        }

        public void StopVisitCity()
        {
            _visitingCity = null;
        }
    }
}
