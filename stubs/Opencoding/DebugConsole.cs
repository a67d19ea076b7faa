// Stand-in for Opencoding's in-game debug console (Opencoding.Console.DebugConsole). The game shows it
// (instance.Active, from its own gesture in the settings); once shown, its user may activate it there:
// the shown console is a screen object "DebugConsole" whose button "activateButton" is the console's own
// activation (Activate()), which is what DebugConsole.Activated reports: no key, setting or date activates
// it. The activation lasts for the run (until the engine is reset).
// Apart from its screen, it is a plain object (the game only reaches it through `instance`), so logging
// from any thread never creates scene objects.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Opencoding.Console
{
    public class DebugConsole
    {
        static readonly DebugConsole s_Instance = new DebugConsole();
        readonly List<string> _messages = new List<string>();
        bool _activated;
        bool _active;
        GameObject _screen;

        static DebugConsole()
        {
            Engine.Resetting += () =>
            {
                s_Instance._activated = false;
                s_Instance._active = false;
                s_Instance._screen = null;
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

        /// <summary>Whether the console is shown: its screen, with the button of its activation, is up while it is.</summary>
        public bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
                if (value && _screen == null)
                {
                    _screen = new GameObject("DebugConsole");
                    GameObject button = new GameObject("activateButton");
                    button.transform.SetParent(_screen.transform, false);
                    button.AddComponent<Button>().onClick.AddListener(() => Activate());
                }
                else if (!value && _screen != null)
                {
                    Object.Destroy(_screen);
                    _screen = null;
                }
            }
        }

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
