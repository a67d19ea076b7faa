/*
 * Receives log messages through a log-history callback while enabled, drops plain logs, warnings
 * and known noise, and tags each remaining message with a short hash of its stack trace or
 * message. In development builds the logs are queued, and OnGUI shows them one at a time in a
 * popup that can continue or mute that hash. In other builds only the first such message is sent
 * to the server and to Analytics, together with device details. Disable scopes suppress all of
 * this while any are open.
 */
namespace Bellanor
{
	using System.Collections.Generic;
	using UnityEngine;

	public class CrashHandler : MonoBehaviour 
	{
        /// <summary>
        /// Set while the component is enabled; Debug.DialogAssert reports only when it is non-null.
        /// </summary>
        public static CrashHandler instance
        {
            get;
            private set;
        }

	    public class Log
	    {
	        public Log(string message, string stackTrace, LogType logType )
	        {
	            this.message = message;
	            this.stackTrace = stackTrace;
	            this.logType = logType;

	            // Hashing the stack trace when there is one groups repeats from the same call
	            // path, even when their messages differ.
	            if (string.IsNullOrEmpty(stackTrace))
	            {
	                // The short cast keeps the low 16 bits, giving at most four hex digits; for
	                // example, a hash of 0x12345678 becomes 5678.
	                clientHash = ((short) message.GetHashCode()).ToString("X");
	            }
	            else
	            {
		            clientHash = ((short) stackTrace.GetHashCode()).ToString("X");
	            }
	        }

	        public string message
	        {
	            get;
	            private set;
	        }

	        public string stackTrace
	        {
	            get;
	            private set;
	        }

	        public LogType logType
	        {
	            get;
	            private set;
	        }

	        public string clientHash
	        {
	            get;
	            private set;
	        }
	    }

	    /// <summary>
	    /// Open one with a using block to mute reporting for its duration; because it is a counter,
	    /// nested or overlapping scopes work, and reporting resumes only after all of them are
	    /// disposed.
	    /// </summary>
	    public class Disable : System.IDisposable
	    {
	        public Disable()
	        {
	            System.Threading.Interlocked.Increment(ref _disableCounter);
	        }

	        public void Dispose()
	        {
	            System.Threading.Interlocked.Decrement(ref _disableCounter);
	        }
	    }

	    private static int _disableCounter = 0;

	    private void OnEnable ()
	    {
	        instance = this;
            Opencoding.LogHistory.LogHandler.RegisterLogCallback(AddMessage);
	    }

	    private void OnDisable ()
	    {
	        Opencoding.LogHistory.LogHandler.UnRegisterLogCallback(AddMessage);
            instance = null;
		}

        Queue<Log>  _logs = new Queue<Log>();
        object _logsLock = new object();

        public void AddMessage(string message, string stackTrace, LogType type)
	    {
	        if (type == LogType.Log || type == LogType.Warning)
	        {
	            return;
	        }

            // DialogAssert reports the assertion before it throws, so the later exception log,
            // whose message starts with the type name, is skipped to avoid a second entry.
            if (type == LogType.Exception && message.StartsWith(typeof(Debug.AssertException).Name))
	        {
	            return;
	        }
            
	        if (_disableCounter != 0)
	            return;

			// Messages starting with any of these prefixes are dropped as known noise.
			if (message.StartsWith("Failed downloading https://graph.facebook.com")
                || message.StartsWith("Cannot load from https://fbcdn")
                || message.StartsWith("Default audio device was changed")
                || message.StartsWith("Fullscreen mode can only be enabled in the web player")
                || message.StartsWith("Could not find requested mode.")
                || message.StartsWith("Warning: PlayerPrefs will not be saved")
                || message.StartsWith("Exception: No such proxy method: UnityEngine.AndroidJavaRunnableProxy.toString()")
                || message.StartsWith("<I> ")
                || message.StartsWith("System paste buffer is not accessible in WebPlayer")
                || message.StartsWith("Stale touch detect!")
                || message.StartsWith("<RI> ")
	            )
	        {
	            return;
	        }

            Log log = new Log(message, stackTrace, type);
            EnqueueLog(log);
        }

        /// <summary>
        /// Hashes muted with the popup's second button; they are held only in memory for this
        /// component's lifetime.
        /// </summary>
        List<string> _skipHashLog = new List<string>();

        Log _currentLog = null;
        /// <summary>
        /// Set on the first report and never cleared, so this component sends at most one report.
        /// </summary>
        bool _crashSended = false;

        AlertPopupControl _alertPopupControl;

	    void OnGUI ()
        {
            // Queued logs whose hash is muted are skipped; _currentLog stays set until a popup
            // button clears it, so only one log is shown at a time.
            if (_currentLog == null)
            {
                _currentLog = DequeueLog();


                while (_currentLog != null)
                {
                    if (!_skipHashLog.Contains(_currentLog.clientHash))
                        break;

                    _currentLog = DequeueLog();
                }
            }

            if (_currentLog != null)
            {
				// OnGUI runs several times per frame, so the popup is created only when none is
				// open.
				if(_alertPopupControl == null)
                {
                    string displayMessage = _currentLog.message;

                    if (_currentLog.stackTrace != null)
                    {
                        // Only the first 400 characters of a long trace are shown.
                        if (_currentLog.stackTrace.Length > 400)
                        {
                            displayMessage += "\n " + _currentLog.stackTrace.Substring(0, 400);
                        }
                        else
                        {
                            displayMessage += "\n " + _currentLog.stackTrace;
                        }
                    }

                    // The first callback just clears the current log so the next queued one can
                    // show; the second callback also adds its hash to the skip list.
                    _alertPopupControl = PopupUtils.OkCancelPopupShow("Error: " + _currentLog.clientHash, displayMessage, (() =>
                    {
                        _currentLog = null;
                        _alertPopupControl = null;
                    }),
                    (() =>
                    {
                        _skipHashLog.Add(_currentLog.clientHash);
                        _currentLog = null;
                        _alertPopupControl = null;
                    }),
                    true, false, false, true, false);

                    _alertPopupControl.config.button1.text = "Continue";
                    _alertPopupControl.config.button2.text = "Don't show again";

                    _alertPopupControl.body.alignment = TMPro.TextAlignmentOptions.TopLeft;
                }
            }
        }

		private void EnqueueLog(Log log)
		{
            // Development builds queue the log for the popup; other builds never queue it, so no
            // popup appears there.
            if (Bootstrap.instance.buildSettings.IsDevVersion())
            {
                lock (_logsLock)
                {
                    _logs.Enqueue(log);
                }
            }

            if (!Bootstrap.instance.buildSettings.IsDevVersion())
            {
                if (!_crashSended)
                {
                    _crashSended = true;

                    Dictionary<string, string> dictionary = new Dictionary<string, string>();

                    dictionary.Add("clientHash", log.clientHash);
                    dictionary.Add("version", Bootstrap.instance.buildSettings.GetVersion());
                    dictionary.Add("platform", LoadingUtils.GetTarget(Application.platform).ToString());

                    if (Game.instance.ServerVersion != null)
                    {
                        dictionary.Add("serverVersion", Game.instance.ServerVersion);
                    }

                    dictionary.Add("message", log.message);
                    dictionary.Add("stack", log.stackTrace);

                    dictionary.Add("operatingSystem", SystemInfo.operatingSystem);
                    dictionary.Add("processorType", SystemInfo.processorType);
                    dictionary.Add("deviceModel", SystemInfo.deviceModel);
                    dictionary.Add("deviceName", SystemInfo.deviceName);
                    dictionary.Add("systemMemorySize", SystemInfo.systemMemorySize.ToString());
                    dictionary.Add("graphicsDeviceName", SystemInfo.graphicsDeviceName);
                    dictionary.Add("graphicsMemorySize", SystemInfo.graphicsMemorySize.ToString());

                    // The same dictionary goes to the server as a ReportError command and to
                    // Analytics as a crash entry.
                    Game.instance.RawServerSend(Json.Construct("command", "ReportError", "err", dictionary));

                    Analytics.LogAssert(Json.Construct("crash", dictionary));
                }
            }
		}
        
		private Log DequeueLog()
		{
			lock (_logsLock) 
			{
				if(_logs.Count == 0)
					return null;

				return _logs.Dequeue();
			}
		}
	}
}
