// Stand-in for Opencoding's in-game debug console (Opencoding.Console.DebugConsole). The game shows it
// (instance.Active, from its own gesture in the settings); once shown, its user may activate it there
// (Activate(), the console's own activation), which is what DebugConsole.Activated reports: no key,
// setting or date activates it. The activation lasts for the run (until the engine is reset).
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
        bool _activated;

        static DebugConsole()
        {
            Engine.Resetting += () =>
            {
                s_Instance._activated = false;
                s_Instance.Active = false;
                lock (s_Instance._messages) s_Instance._messages.Clear();
            };
        }

        /// <summary>Whether the console's user has activated it (cheat commands allowed).</summary>
        public static bool Activated
        {
            get { return s_Instance._activated; }
        }

        /// <summary>The console's own activation, offered to its user while it is shown; false when it is not shown.</summary>
        public bool Activate()
        {
            if (!Active)
            {
                return false;
            }
            _activated = true;
            return true;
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
