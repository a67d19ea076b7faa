using System;
using System.Net;
using System.Net.Sockets;
using Bellanor;
using Player;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bellanor.Tests
{
    // The program as a player runs it: the server stand-in on a free loopback port, then the game
    // started from Bootstrap by the player stand-in, frame by frame.
    public sealed class GameSession : IDisposable
    {
        public readonly GameServer.Server server;

        GameSession(bool startServer, Action<System.Collections.Generic.Dictionary<string, object>> prepare = null)
        {
            int port = FreePort();
            if (startServer)
            {
                server = new GameServer.Server(port, null);
                if (prepare != null) prepare(server.User); // a starting user made for a job
                server.Start();
            }
            Host.Start(new[] { "--server", "ws://127.0.0.1:" + port });
        }

        // Starts the game and signs in up to the shop (the server's starting user first changed by `prepare`, if given).
        public static GameSession InShop(Action<System.Collections.Generic.Dictionary<string, object>> prepare = null)
        {
            var session = new GameSession(true, prepare);
            Assert.True(session.RunUntil(() => session.InShopNow, 3000), "the shop was not reached");
            return session;
        }

        // Starts the game pointed at a port where nothing listens.
        public static GameSession WithoutServer()
        {
            return new GameSession(false);
        }

        public bool InShopNow
        {
            get
            {
                return Bellanor.Game.instance != null && Bellanor.Game.instance.user != null
                    && Bellanor.Game.instance.gameMachine.InIn<StateWorkshop>()
                    && !Bellanor.Game.instance.views.IsInTransition();
            }
        }

        // The player's path of a part: "name#k" where k same-named active siblings come before it (rows of a list).
        public static string PathOf(UnityEngine.Component part)
        {
            string path = null;
            for (UnityEngine.Transform t = part.transform; t != null; t = t.parent)
            {
                string name = t.name;
                if (t.parent != null)
                {
                    int before = 0, same = 0;
                    for (int i = 0; i < t.parent.childCount; i++)
                    {
                        UnityEngine.Transform s = t.parent.GetChild(i);
                        if (s.name != name || !s.gameObject.activeSelf) continue;
                        if (i < t.GetSiblingIndex()) before++;
                        same++;
                    }
                    if (same > 1) name += "#" + before;
                }
                path = path == null ? name : name + "/" + path;
            }
            return path;
        }

        public User user { get { return Bellanor.Game.instance.user; } }

        public bool RunUntil(Func<bool> condition, int maxFrames = 600)
        {
            return Host.RunUntil(condition, maxFrames);
        }

        public void Frames(int n)
        {
            Host.Frames(n);
        }

        public string Tree()
        {
            return Host.Tree();
        }

        // Presses the button at the path (as the player's `click`), then lets the game answer.
        public void Click(string path)
        {
            Assert.True(Host.Click(path), "no active button at " + path + "\n" + Host.Tree());
        }

        // A long press on the control at path (as the player's `hold`).
        public void Hold(string path)
        {
            Assert.True(Host.Hold(path, 1.5f), "nothing to hold at " + path);
        }

        // Taps the world object at the path (as the player's `tap`: a press and a release on it through the game's input).
        public void Tap(string path)
        {
            Assert.True(Host.Tap(path), "nothing tappable at " + path + "\n" + Host.Tree());
        }

        // Drags the world object at the path by (dx, dy) screen pixels (as the player's `drag`: pressed on it, moved, released).
        public void Drag(string path, float dx, float dy)
        {
            Assert.True(Host.Drag(path, dx, dy), "nothing to drag at " + path + " by " + dx + ", " + dy + "\n" + Host.Tree());
        }

        public void Type(string path, string text)
        {
            Assert.True(Host.Type(path, text), "no input field at " + path);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Host.Stop();
            if (server != null)
            {
                server.Stop();
            }
        }
    }
}
