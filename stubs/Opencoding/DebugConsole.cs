// Stand-in for Opencoding's in-game debug console (Opencoding.Console.DebugConsole). It is never
// activated (no cheat gesture or key exists here); when shown it keeps the messages logged to it.
// It is a plain object here (the game only reaches it through `instance`), so logging from any
// thread never creates scene objects.
using System.Collections.Generic;
using UnityEngine;

namespace Opencoding.Console
{
    public class DebugConsole
    {
        static readonly DebugConsole s_Instance = new DebugConsole();
        readonly List<string> _messages = new List<string>();

        /// <summary>Whether the console has been activated for this build (cheat commands allowed); it is not.</summary>
        public static bool Activated
        {
            get { return false; }
        }

        public static DebugConsole instance
        {
            get { return s_Instance; }
        }

        /// <summary>Whether the console is shown.</summary>
        public bool Active { get; set; }

        public string[] messages
        {
            get { lock (_messages) { return _messages.ToArray(); } }
        }

        public void LogMessage(string message)
        {
            lock (_messages)
            {
                _messages.Add(message);
            }
        }
    }
}

namespace Opencoding.LogHistory
{
    /// <summary>Stand-in for Opencoding's log history hook: the callbacks receive the engine's log messages.</summary>
    public static class LogHandler
    {
        public static void RegisterLogCallback(Application.LogCallback callback)
        {
            Application.logMessageReceived -= callback;
            Application.logMessageReceived += callback;
        }

        public static void UnRegisterLogCallback(Application.LogCallback callback)
        {
            Application.logMessageReceived -= callback;
        }
    }
}
