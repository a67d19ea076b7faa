/*
 * Renders one chat or city notification line and can fade it out. OnUpdateUI reads the broadcast
 * from the NotificationData held in data, picks a sender style (building, player, investment or
 * admin) through Init and NotifTypePlayer, and writes either a TextMeshPro string with color
 * prefixes or, for Asian text, a plain fallback Text. Initialize starts a state machine that moves
 * from FadeOutIn to FadeOut; the scheduler drives it only while the data asks for fading. When the
 * machine stops, the onFadedOut callback fires and the component destroys itself.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class ChatNotificationControl : ObjectControl
    {
        private enum NotificationType
        {
            Building,
            Player
        }

        public Image dot;
        public Sprite dotBuilding;
        public Sprite dotPlayer;
        public Sprite dotMayor;
        public TextMeshProUGUI text;
        public Text asianFallbackText;

        /// <summary>
        /// Payload assigned to the inherited data: fadeOut enables the timed fade, and onFadedOut
        /// receives this control once the fade finishes.
        /// </summary>
        public class NotificationData
        {
            public Chat.Broadcast broadcast;
            public bool fadeOut;
            public Action<ChatNotificationControl> onFadedOut;

            public NotificationData(Chat.Broadcast broadcast, bool fadeOut = false, Action<ChatNotificationControl> onFadedOut = null)
            {
                this.broadcast = broadcast;
                this.fadeOut = fadeOut;
                this.onFadedOut = onFadedOut;
            }
        }

        /// <summary>
        /// These accessors cast data with as, so data must hold a NotificationData; with null or
        /// any other type they throw a NullReferenceException.
        /// </summary>
        private Chat.Broadcast broadcast
        {
            get
            {
                return (data as NotificationData).broadcast;
            }
        }

        private bool fadeOut
        {
            get
            {
                return (data as NotificationData).fadeOut;
            }
        }

        private Action<ChatNotificationControl> onFadedOut
        {
            get
            {
                return (data as NotificationData).onFadedOut;
            }
        }

        private string formatedNotification;
        private string username;
        private string usernameColor;

        private string nameColorBuilding = StylesUtils.MATERIAL_CHAT_USER_BUILDING;
        private string nameColorPlayer = StylesUtils.MATERIAL_CHAT_USER_PLAYER;
        private string nameColorOtherUsers = StylesUtils.MATERIAL_CHAT_OTHER_USER;

        private Machine machine;

        /// <summary>
        /// Creates the machine only once per component, then queues FadeOutIn with a 300 wait and a
        /// 1 fade, both measured in accumulated Time.deltaTime seconds. Colors reset to opaque
        /// white so the line starts fully visible.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            if (machine == null)
            {
                machine = new Machine("notificationFadeOut");
            }
            Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
            machine.TransitionTo(new FadeOutIn(this, 300, 1));
            machine.onStop += OnMachineStop;
            Game.instance.gameMachine.onStateChanged += OnStateChanged;
            dot.color = Color.white;
            text.color = Color.white;
        }

        protected override void Shutdown()
        {
            base.Shutdown();
            if (machine != null)
            {
                machine.onStop -= OnMachineStop;
                Game.instance.gameMachine.onStateChanged -= OnStateChanged;
            }
            Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
        }

        /// <summary>
        /// Skips the long wait and moves straight to a one-second FadeOut, unless InIn reports the
        /// machine is already in FadeOut.
        /// </summary>
        public void NotificationFadeOut()
        {
            if (!machine.InIn<FadeOut>())
            {
                machine.TransitionTo(new FadeOut(this, 1));
            }
        }

        /// <summary>
        /// Hands this control to the owner's callback before the component removes itself.
        /// </summary>
        private void OnMachineStop(object sender, Machine.EventArgs e)
        {
            Utils.Fire(onFadedOut, this);
            Destroy(this);
        }

        /// <summary>
        /// Shows the navigation view's notifications panel only while the game state is a
        /// StateWorkshop.
        /// </summary>
        private void OnStateChanged(object sender, Machine.EventArgsStateChange e)
        {
            State state = Game.instance.gameMachine.state;
            ViewNavigation navInstance = Game.instance.views.GetLayoutView<ViewNavigation>();

            if (state is StateWorkshop)
            {
                navInstance.notificationsControl.gameObject.SetActive(true);
            }
            else
            {
                navInstance.notificationsControl.gameObject.SetActive(false);
            }
        }

        private void UpdateFsm()
        {
            // The machine advances only when the data requested fading and the machine has
            // started; with fadeOut false the line stays at full opacity.
            if (fadeOut && machine.started)
            {
                machine.Update();
            }
        }

        /// <summary>
        /// CityNotification payloads supply their own formatted text, name and type. Plain chat
        /// messages use the sender name and text, styled as Admin when senderId is empty and as
        /// Player otherwise, with isChat set so a colon follows the name.
        /// </summary>
        protected override void OnUpdateUI()
        {
            if (broadcast != null)
            {
                dot.gameObject.SetActive(true);

                if(broadcast.data != null && broadcast.data is CityNotification)
                {
                    CityNotification notification = broadcast.data as CityNotification;
                    notification.FormatNotification(false, true);
                    
                    formatedNotification = notification.formatedNotification;
                    Init(notification.initName, notification.notificationType, false, false);
                }
                else
                {
                    string initName = broadcast.senderName;
                    formatedNotification = broadcast.text;

                    if (string.IsNullOrEmpty(broadcast.senderId))
                    {
                        Init(initName, CityNotification.NotificationType.Admin, true, Game.instance.IsAsianLanguage(formatedNotification));
                    }
                    else
                    {
                        Init(initName, CityNotification.NotificationType.Player, true, Game.instance.IsAsianLanguage(formatedNotification));
                    }
                }
            }
            else
            {
                dot.gameObject.SetActive(false);
                username = string.Empty;
                text.text = string.Empty;
            }
        }

        /// <summary>
        /// Asian rendering is used when either the name or the passed flag indicates Asian text.
        /// Building and Admin set a fixed dot and color; Player and PlayerInvestment get them from
        /// NotifTypePlayer. The Asian path writes plain text with no color prefixes, while the
        /// other path prefixes the name with usernameColor and the message with extraColor.
        /// Example: name Ann and chat text hi on the Asian path give "Ann : hi".
        /// </summary>
        private void Init(string name, CityNotification.NotificationType type, bool isChat = false, bool isAsian = false)
        {
            bool isAsianLanguage = Game.instance.IsAsianLanguage(name) || isAsian;

            switch (type)
            {
            case CityNotification.NotificationType.Building:
                dot.sprite = dotBuilding;
                usernameColor = nameColorBuilding;
                break;
            case CityNotification.NotificationType.Player:
                name = NotifTypePlayer(name, false);
                break;
            case CityNotification.NotificationType.PlayerInvestment:
                name = NotifTypePlayer(name, true);
                break;
            case CityNotification.NotificationType.Admin:
                name = name.Replace("#", string.Empty);
                dot.sprite = dotBuilding;
                usernameColor = nameColorBuilding;
                break;
            }

            username = name;
            string extraColor = StylesUtils.MATERIAL_WOBLACK;
            if (isAsianLanguage)
            {
                text.gameObject.SetActive(false);
                asianFallbackText.gameObject.SetActive(true);
                asianFallbackText.font = Game.instance.asianFont;
                text.text = string.Empty;
                asianFallbackText.text = string.Format("{0} {1}{2}", username, isChat ? ": " : string.Empty, formatedNotification);
            }
            else
            {
                username = usernameColor + name;
                text.gameObject.SetActive(true);
                asianFallbackText.gameObject.SetActive(false);
                text.text = string.Format("{0} {1}{2}{3}", username, isChat ? ": " : string.Empty, extraColor, formatedNotification);
                // Makes TextMeshPro rebuild its mesh now with the new text.
                text.ForceMeshUpdate();
            }
        }

        /// <summary>
        /// Drops a '#' suffix unless '#' is the first character, so bob#12 becomes bob while #12
        /// stays as is. The "you" and mayor checks compare the lowercased full original name,
        /// suffix included, with the user's PlayerName and the city's mayorPlayerName. Investment
        /// notifications always get the building dot.
        /// </summary>
        private string NotifTypePlayer(string name, bool isBuilding)
        {
            string originalName = name;

            int index = name.IndexOf('#');
            if (index >= 0)
            {
                name = index >= 1 ? name.Substring(0, index) : name;
            }

            bool you = false;

            if (originalName.ToLower() == Game.instance.user.PlayerName)
            {
                you = true;
                name = String.Format("{0} {1}", Game.instance.text.GetText("notification_you", true, false), name);
            }

            usernameColor = you ? nameColorPlayer : nameColorOtherUsers;
            dot.sprite = isBuilding ? dotBuilding :
                Game.instance.user.City.mayorPlayerName == originalName.ToLower() ? dotMayor : dotPlayer;
            return name;
        }

        /// <summary>
        /// Waits until accumulated deltaTime reaches _fadeOutInTime, then hands over to FadeOut;
        /// _fadeOutTime is only passed through.
        /// </summary>
        private class FadeOutIn : State
        {
            private float _time;
            private float _fadeOutInTime;
            private float _fadeOutTime;

            private ChatNotificationControl _notification;

            public FadeOutIn(ChatNotificationControl notification, float fadeOutInTime, float fadeOutTime)
            {
                _notification = notification;
                _fadeOutInTime = fadeOutInTime;
                _fadeOutTime = fadeOutTime;
            }

            protected override State.Result Update()
            {
                if (_time >= _fadeOutInTime)
                {
                    return State.Result.TransitionTo(new FadeOut(_notification, _fadeOutTime));
                }

                _time += UnityEngine.Time.deltaTime;
                return State.Result.Continue;
            }
        }

        private class FadeOut : State
        {
            private float _time;
            private float _fadeOutTime;
            private ChatNotificationControl _notification;

            public FadeOut(ChatNotificationControl notification, float fadeOutTime)
            {
                _notification = notification;
                _fadeOutTime = fadeOutTime;
            }

            /// <summary>
            /// Stops when the control or its graphics are gone, or once the text alpha has reached
            /// 0. Alpha is recomputed from elapsed time rather than the current color, and
            /// Mathf.Lerp clamps its factor. With a one-second fade, 0.25 s gives alpha 0.75 and
            /// anything past 1 s gives 0, which ends the fade on the next update.
            /// </summary>
            protected override State.Result Update()
            {
                if(_notification == null || !_notification.IsActive() || _notification.text == null ||_notification.dot == null)
                {
                    return State.Result.Stop;
                }

                if(_notification.text.color.a == 0)
                {
                    return State.Result.Stop;
                }

                _time += UnityEngine.Time.deltaTime;
                _notification.text.color = new Color(_notification.text.color.r,
                                                    _notification.text.color.g,
                                                    _notification.text.color.b,
                                                    Mathf.Lerp(1, 0, _time / _fadeOutTime));
                _notification.dot.color = new Color(_notification.dot.color.r,
                                                    _notification.dot.color.g,
                                                    _notification.dot.color.b,
                                                    Mathf.Lerp(1, 0, _time / _fadeOutTime));
                return State.Result.Continue;
            }
        }
    }
}
