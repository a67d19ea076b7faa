/*
 * Applies a successful sign-in in stages. Execute records the server version and development flag
 * and sets ServerProcessMessage to false. BeginAsyncLoading runs the user update on a background
 * thread. Update does nothing until that work is finished, so it has to be called repeatedly until
 * done is true. It then sets the secret key, logs analytics, builds the city and chat, and raises
 * done. If the loading manager is found UnInitialized, the sign-in is cancelled and done stays
 * false.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Threading;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class SignInEvent : NetworkEvent
    {
        [NetworkEventAttributeAlias("user")]
        public Dictionary<string, object> user;

        [NetworkEventAttributeAlias("modifier")]
        public Dictionary<string, object> modifier;

        [NetworkEventAttributeAlias("city")]
        public Dictionary<string, object> city;

        [NetworkEventAttributeAlias("secretKey")]
        public string secretKey;

        [NetworkEventAttributeAlias("serverVersion")]
        public string serverVersion;

        [NetworkEventAttributeAlias("serverDevelopment")]
        public bool serverDevelopment;

        /// <summary>
        /// Background thread running UpdateFrom. BeginAsyncLoading asserts it is null, and Update
        /// clears it once the user update has finished.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Written by the worker thread at the end of UpdateFrom and read by Update on the calling
        /// thread.
        /// </summary>
        private bool _updateUserDone;
        private bool _done;
        /// <summary>
        /// Nothing resets this once it is set, so a cancelled sign-in never reaches done.
        /// </summary>
        private bool _cancel;

        public SignInEvent()
        {
        }

        public bool done
        {
            get
            {
                return _done;
            }
        }

        private void UpdateFrom()
        {
            using (new SimpleScopeProfiler("USer UpdateFrom"))
            {
                Game.instance.user.UpdateFrom(user);
                _updateUserDone = true;
            }
        }

        public void Update()
        {
            if (LoadingManager.instance.state == LoadingManager.ManagerState.UnInitialized)
            {
                _cancel = true;
            }
            if (_updateUserDone && !_cancel)
            {
                using (new SimpleScopeProfiler("_updateUserDone"))
                {
                    _thread = null;
                    Game.instance.user.SecretKey = secretKey;
                    Analytics.LogSignIn(Game.instance.user.Id, Game.instance.user.SecretKey);
                    AppsFlyerWrapper.TrackSignIn(Game.instance.user.Id);
                    Bootstrap.instance.GetAppsFlyerConversionData();
                    Game.instance.user.Modifier.value = modifier;

                    Game.instance.user.City = new City();
                    Game.instance.user.City.UpdateFrom(city);

                    // Notifications are optional in the city payload. When the key is absent,
                    // initNotifications is not assigned here.
                    if (city.ContainsKey("notifications") == true)
                    {
                        Game.instance.user.City.initNotifications = city["notifications"] as List<object>;
                    }
                    Game.instance.chat = new Chat();
                    // Chat connects only when both the player name and the city name are
                    // non-empty. Otherwise the new Chat object exists but is not connected.
                    if (!string.IsNullOrEmpty(Game.instance.user.PlayerName) && !string.IsNullOrEmpty(Game.instance.user.City.name))
                    {
                        Game.instance.chat.Connect();
                    }
                    _done = true;
                }
            }
        }

        public void BeginAsyncLoading()
        {
            // A second call before Update has cleared _thread fails this assertion.
            Debug.Assert(_thread == null);
            _thread = new Thread(UpdateFrom);
            _thread.Start();
        }

        public override NetworkEventExecuteResult Execute()
        {
            Game.instance.ServerProcessMessage = false;

            Game.instance.ServerVersion = serverVersion;
            Game.instance.ServerIsDevelopment = serverDevelopment;
            return base.Execute();
        }
    }
}
