// Game server stand-in: the transport. A WebSocket server on 127.0.0.1 that speaks the client's protocol
// (frames through Crypto.Crypto, JSON through MiniJSON): {"command":...} in, {"events":[{"event","data"}]} out,
// exactly one reply without isLoop per command, in order; pushes carry "isLoop":true.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using MiniJSON;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace GameServer
{
    public partial class Server
    {
        public readonly int Port;
        readonly string userFile;
        readonly string worldFile;
        readonly object gate = new object();
        WebSocketServer socket;
        readonly List<Session> sessions = new List<Session>();

        /// <summary>The in-memory user (the user dict of SignInEvent), changed by the commands.</summary>
        public Dictionary<string, object> User { get; private set; }
        /// <summary>The user's modifier dict (SignInEvent.modifier).</summary>
        public Dictionary<string, object> Modifier { get; private set; }
        /// <summary>The server's own world: other players, cities, market, rankings, chat.</summary>
        public Dictionary<string, object> World { get; private set; }
        readonly List<string> frames = new List<string>();

        /// <summary>A copy of every frame received ("&lt; " + text) and sent ("&gt; " + text) so far, in order.</summary>
        public List<string> Frames() { lock (gate) return new List<string>(frames); }

        public Server(int port, string userFile, string worldFile = null)
        {
            Port = port;
            this.userFile = userFile ?? DefaultFile("user.json");
            this.worldFile = worldFile ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(this.userFile)), "world.json");
            if (!File.Exists(this.worldFile)) this.worldFile = DefaultFile("world.json");
            RegisterShop();
            RegisterHeroes();
            RegisterWorld();
            Load();
        }

        static string DefaultFile(string name)
        {
            string here = Path.Combine(AppContext.BaseDirectory, "Data", name);
            if (File.Exists(here)) return here;
            string dir = AppContext.BaseDirectory;
            for (int i = 0; i < 8 && dir != null; i++, dir = Path.GetDirectoryName(dir))
            {
                string p = Path.Combine(dir, "stubs", "GameServer", "Data", name);
                if (File.Exists(p)) return p;
            }
            return here;
        }

        /// <summary>Reads the starting user and the world again (drops every change).</summary>
        public void Load()
        {
            lock (gate)
            {
                Modifier = null;
                startCity = null;
                var root = Json.Deserialize(File.ReadAllText(userFile)) as Dictionary<string, object>;
                if (root == null) throw new InvalidDataException("user file is not a JSON object: " + userFile);
                if (root.ContainsKey("user") && root["user"] is Dictionary<string, object> u)
                {
                    User = u;
                    Modifier = root.ContainsKey("modifier") ? root["modifier"] as Dictionary<string, object> : null;
                    startCity = root.ContainsKey("city") ? root["city"] as Dictionary<string, object> : null;
                }
                else
                {
                    User = root;
                }
                User.Remove("_comment");
                if (Modifier == null) Modifier = (User.ContainsKey("modifier") ? User["modifier"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
                User["modifier"] = Modifier;
                World = (File.Exists(worldFile) ? Json.Deserialize(File.ReadAllText(worldFile)) as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
                lastStored.Clear();
                if (World.ContainsKey("visitorEverySeconds")) VisitorEverySeconds = (int)L(World["visitorEverySeconds"]);
                if (World.ContainsKey("visitorStaysSeconds")) VisitorStaysSeconds = (int)L(World["visitorStaysSeconds"]);
                if (World.ContainsKey("bulkEverySeconds")) BulkEverySeconds = (int)L(World["bulkEverySeconds"]);
                LoadFacts();
                StartWorld();
                ComputeModifier();
            }
        }

        Dictionary<string, object> startCity;

        public void Start()
        {
            socket = new WebSocketServer(IPAddress.Loopback, Port);
            socket.AddWebSocketService<Session>("/", () => new Session(this));
            socket.Start();
            StartVisitors();
        }

        public void Stop()
        {
            StopVisitors();
            if (socket != null) socket.Stop();
            socket = null;
            lock (gate) sessions.Clear();
        }

        /// <summary>Sends a push (isLoop) with one event to every connected client.</summary>
        public void Push(string eventName, Dictionary<string, object> data)
        {
            Push(new List<object> { Ev(eventName, data) });
        }

        /// <summary>Sends a push (isLoop) with these events ({"event","data"} dicts) to every connected client.</summary>
        public void Push(List<object> events)
        {
            lock (gate)
            {
                string text = Json.Serialize(new Dictionary<string, object> { { "events", events }, { "isLoop", true } });
                foreach (var s in sessions.ToArray()) s.SendFrame(text);
            }
        }

        /// <summary>Closes every connection with this code (e.g. 4002..4007).</summary>
        public void Kick(ushort code, string reason = "")
        {
            lock (gate)
                foreach (var s in sessions.ToArray()) s.CloseWith(code, reason);
        }

        internal void Opened(Session s) { lock (gate) sessions.Add(s); }
        internal void Closed(Session s) { lock (gate) sessions.Remove(s); }

        internal void Received(Session s, string frame)
        {
            lock (gate)
            {
                frames.Add("< " + frame);
                var events = new List<object>();
                var cmd = Json.Deserialize(frame) as Dictionary<string, object>;
                string name = cmd != null && cmd.ContainsKey("command") ? cmd["command"] as string : null;
                try
                {
                    if (name != null) Answer(s, name, cmd, events);
                }
                catch (Exception e)
                {
                    // a command the server cannot carry out changes nothing more; its reply still goes
                    Console.Error.WriteLine("GameServer: " + name + ": " + e.Message);
                }
                s.SendFrame(Json.Serialize(new Dictionary<string, object> { { "events", events } }));
            }
        }

        void Answer(Session s, string name, Dictionary<string, object> cmd, List<object> events)
        {
            if (name == "SignIn") { SignIn(s, cmd, events); return; }
            if (name == "KeepAlive" || name == "ReportError") return;
            if (!s.signedIn)
            {
                events.Add(Ev("SignInErrorEvent", D("reason", "not_signed_in", "estimateTime", 0L)));
                return;
            }
            Action<Dictionary<string, object>, List<object>> handler;
            if (handlers.TryGetValue(name, out handler)) handler(cmd, events);
        }

        internal void Sent(string frame) { lock (gate) frames.Add("> " + frame); }

        internal class Session : WebSocketBehavior
        {
            readonly Server server;
            internal bool signedIn;
            public Session(Server server) { this.server = server; }

            protected override void OnOpen() { server.Opened(this); }
            protected override void OnClose(CloseEventArgs e) { server.Closed(this); }
            protected override void OnError(WebSocketSharp.ErrorEventArgs e) { server.Closed(this); }

            protected override void OnMessage(MessageEventArgs e)
            {
                server.Received(this, Crypto.Crypto.DecryptText(e.Data));
            }

            internal void SendFrame(string text)
            {
                server.Sent(text);
                if (State == WebSocketState.Open) Send(Crypto.Crypto.EncryptText(text));
            }

            internal void CloseWith(ushort code, string reason) { Sessions.CloseSession(ID, code, reason); }
        }
    }
}
