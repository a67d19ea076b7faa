/*
 * Drives the chat panel. Start restores the last chosen tab from the game cookie, builds the
 * message list from Game.instance.chat for the active channel, and subscribes to the chat
 * service's broadcast, delete and population events; OnDestroy removes those subscriptions. The
 * tab buttons switch between the world and city channels or the city announcement tab, which hides
 * the chat input and shows the mayor message editor and the notification list. Assigning a
 * different currentChannel, or changing the mayor tab state, triggers UpdateUI, which destroys and
 * re-clones every row. A first-use warning stays up until the player sends a message or opens the
 * announcement tab, and a server population request repeats on a timer.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace Bellanor
{ 
    public class ChatControl : Control
    { 
        public InputFieldController chatInput;
        public Text placeholder;
        public Button exitPanel;
        public ButtonController chatSendButton;
        public ButtonToggleController worldButton;
        public ButtonToggleController cityButton;
        public ButtonToggleController cityAnnouncementButton;

        public RectTransform chatList;
        public RectTransform notificationList;
        public ChatPlayerControl chatPlayerPrefab;
        public RectTransform chatContent;
        public LoginNotificationTextControl notificationPrefab;
        public RectTransform notificationContent;
        public TextMeshProUGUI noNotificationText;
        public Image worldNotificationImage;
        public Image cityNotificationImage;
        public Image cityAnnouncementImage;
        public Button warningButton;
        public TextMeshProUGUI warningText;
        public Font defaultFont;
        /// <summary>
        /// Fired from OnDestroy before the panel asks the chat view to close, so an owner can react
        /// to the panel going away.
        /// </summary>
        public Action onDestroy { get; set; }

        /// <summary>
        /// Running counter handed to each cloned row as its index; it only grows, including across
        /// full rebuilds in UpdateUI, so rows created by this panel never share an index.
        /// </summary>
        private int _chatIndex;
        /// <summary>
        /// Starts as City, which matters in Start: if the saved tab is also City, the setter sees
        /// no change and skips UpdateUI, so Start calls it directly.
        /// </summary>
        private Chat.Target _currentChannel = Chat.Target.City;

        /// <summary>
        /// Setting a different channel stores it and rebuilds the list; assigning the same value
        /// does nothing.
        /// </summary>
        private Chat.Target currentChannel
        {
            get
            {
                return _currentChannel;
            }
            set
            {
                if (_currentChannel != value)
                {
                    _currentChannel = value;                    
                    UpdateUI();
                }
            }
        }

        // If there is mayor message
        public RectTransform mayorContent;
        public InputFieldController mayorInput;
        public ButtonController mayorInputButton;
        public TextMeshProUGUI mayorTitle;

        public TextMeshProUGUI mayorTextPlaceholder;
        public Text mayorTextInput;
        public TextMeshProUGUI mayorMessage;
        public ButtonController mayorMessageSelection;

        /// <summary>
        /// True while the city announcement tab is shown; UpdateUI reads it to choose between the
        /// chat list and the notification list.
        /// </summary>
        private bool _isMayorTabEnabled = false;

        protected override void Start()
        {
            base.Start();
            // The saved tab defaults to World when no ChatTab value exists; the stored integer is
            // cast straight back to Chat.Target.
            Chat.Target target = (Chat.Target)Game.instance.gameCookie.GetInt("ChatTab", (int)Chat.Target.World);
            if (currentChannel != target)
            {
                currentChannel = target;
            }
            else
            {
                UpdateUI();
            }

            // Only the world and city buttons are toggled here; a saved value of any other target
            // leaves both untoggled.
            if (_currentChannel == Chat.Target.World)
            {
                worldButton.isToggled = true;
            }
            else if (_currentChannel == Chat.Target.City)
            {
                cityButton.isToggled = true;
            }

            // Each subscription here has a matching removal in OnDestroy; a new handler needs its
            // removal too, or the chat service keeps calling into a destroyed panel.
            Game.instance.chat.onBroadcast += OnBroadcast;
            Game.instance.chat.onChatDelete += UpdateUI;
            Game.instance.chat.onChannelPopulationChanged += OnPopulationChanged;
            Game.instance.user.City.mayorMessage.onChange += OnMayorMessageChange;

            worldButton.onClick.AddListener(OnWorldChannel);
            cityButton.onClick.AddListener(OnCityChannel);
            cityAnnouncementButton.onClick.AddListener(OnCityAnnouncementChannel);

            chatInput.onValueChanged.AddListener(OnValueChange);
            chatInput.onEndEdit.AddListener(OnChatSubmit);
            // Emoji filtering runs on each typed character through the input's validation hook.
            chatInput.onValidateInput += Utils.FilterEmoji;

            chatSendButton.onClick.AddListener(OnChatSend);            
            exitPanel.onClick.AddListener(OnExit);
            chatInput.textComponent.font = Game.instance.IsAsianLanguage() ? Game.instance.asianFont : defaultFont;

            // The announcement badge is set from the seen flag only when the announcement button
            // is inactive in the hierarchy.
            if(!cityAnnouncementButton.gameObject.activeInHierarchy)
            {
                cityAnnouncementImage.gameObject.SetActive(!Game.instance.user.City.HasSeenMayorMessage());
            }

            // Mayor message
            mayorContent.gameObject.SetActive(false);
            mayorInputButton.onClick.AddListener(OnSetMayorMessage);
            mayorInput.onValueChanged.AddListener(OnChangeMayorMessage);
            mayorInput.onEndEdit.AddListener(OnEndMayorMessage);
            mayorInput.onSelect += OnSelectMayorMessage;
            mayorInput.onDeselect += OnDeselectMayorMessage;
            mayorMessageSelection.onClick.AddListener(OnSelectMayorMessage);
            mayorTitle.text = Game.instance.text.GetText("mayor_message_header");
            mayorTextPlaceholder.text = Game.instance.text.GetText("mayor_message_placeholder");

            // Warning
            warningText.text = Game.instance.text.GetText("warning_first_chat_open");
            noNotificationText.text = Game.instance.text.GetText("no_notifications");
            // A stored 0, or no stored value, means the warning has never been dismissed;
            // OnWarning writes 1.
            int warningAlreadyShown = Game.instance.gameCookie.GetInt("warning_chat", 0);
            warningButton.gameObject.SetActive(warningAlreadyShown == 0);
            warningButton.onClick.AddListener(OnWarning);

            // Each population label falls back to 1 while the chat service has no entry for its
            // key (0 for world, 1 for city); OnPopulationChanged overwrites the labels when new
            // counts arrive.
            worldButton.buttonText.text = String.Format("{0} ({1})",
                                                    Game.instance.text.GetText("chat_world_title"),
                                                    Game.instance.chat.channelPopulations.ContainsKey(0) ? Game.instance.chat.channelPopulations[0] : 1);
            cityButton.buttonText.text = String.Format("{0} ({1})",
                                        Game.instance.text.GetText("chat_city_title"),
                                        Game.instance.chat.channelPopulations.ContainsKey(1) ? Game.instance.chat.channelPopulations[1] : 1);
            placeholder.text = Game.instance.text.GetText("chat_enter_text", true, false);
            placeholder.font = Game.instance.IsAsianLanguage() ? Game.instance.asianFont : defaultFont;
            ActivateChatInput();

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen, null, eSoundId.eInvalidSoundId, 1f, 1f);
            // Starts the self-rescheduling population request loop.
            UpdatePopulations();
        }

        /// <summary>
        /// Delay passed to TimerUtils.CallbackIn between population requests.
        /// </summary>
        private static int CHAT_UPDATE_INTERVAL = 60;

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The null checks cover chat or user objects that are already torn down when this
            // panel is destroyed.
            if (Game.instance.chat != null)
            {
                Game.instance.chat.onBroadcast -= OnBroadcast;
                Game.instance.chat.onChatDelete -= UpdateUI;
                Game.instance.chat.onChannelPopulationChanged -= OnPopulationChanged;
            }


            if (Game.instance.user != null && Game.instance.user.City != null)
            {
                Game.instance.user.City.mayorMessage.onChange -= OnMayorMessageChange;
            }

            worldButton.onClick.RemoveListener(OnWorldChannel);
            cityButton.onClick.RemoveListener(OnCityChannel);
            cityAnnouncementButton.onClick.RemoveListener(OnCityAnnouncementChannel);
            chatInput.onValueChanged.RemoveListener(OnValueChange);
            chatInput.onEndEdit.RemoveListener(OnChatSubmit);
            chatSendButton.onClick.RemoveListener(OnChatSend);

            mayorInputButton.onClick.RemoveListener(OnSetMayorMessage);
            mayorInput.onValueChanged.RemoveListener(OnChangeMayorMessage);
            mayorInput.onEndEdit.RemoveListener(OnEndMayorMessage);
            mayorInput.onSelect -= OnSelectMayorMessage;
            mayorInput.onDeselect -= OnDeselectMayorMessage;
            mayorMessageSelection.onClick.RemoveListener(OnSelectMayorMessage);

            exitPanel.onClick.RemoveListener(OnExit);
            warningButton.onClick.RemoveListener(OnWarning);

            chatInput.onValidateInput -= Utils.FilterEmoji;

            // Listeners are notified before OnExit asks the chat view to close.
            Utils.Fire(onDestroy);

            OnExit();
        }

        /// <summary>
        /// Rebuilds the visible list from scratch: existing rows are destroyed, then one row is
        /// cloned per broadcast. Each new row moves to sibling index 0, so the enumeration order is
        /// reversed on screen: if GetBroadcasts yields A, B, C, the list shows C, B, A from the
        /// top.
        /// </summary>
        private void UpdateUI()
        {
            if(!_isMayorTabEnabled)
            {
                chatList.gameObject.SetActive(true);
                notificationList.gameObject.SetActive(false);

                Utils.DestroyChildren(chatContent);

                foreach (Chat.Broadcast broadcast in Game.instance.chat.GetBroadcasts(_currentChannel))
                {
                    ChatPlayerControl chat = Control.Clone(chatPlayerPrefab);
                    chat.index = _chatIndex++;
                    chat.data = broadcast;
                    chat.SetParent(chatContent);
                    chat.transform.SetSiblingIndex(0);
                }
            }
            else
            {
                chatList.gameObject.SetActive(false);
                notificationList.gameObject.SetActive(true);

                Utils.DestroyChildren(notificationContent);
                // flip alternates per row (false, true, false, …) and goes into each
                // notification's data, so consecutive rows receive opposite values.
                bool flip = false;
                bool isNotificationAdded = false;
                foreach (Chat.Broadcast broadcast in Game.instance.chat.GetBroadcasts(Chat.Target.Notification))
                {
                    LoginNotificationTextControl.NotificationData _notification = new LoginNotificationTextControl.NotificationData(
                        broadcast, LoginNotificationTextControl.UIMode.Chat, flip);

                    LoginNotificationTextControl notification = Control.Clone(notificationPrefab);
                    notification.data = _notification;
                    notification.SetParent(notificationContent);
                    notification.transform.SetSiblingIndex(0);

                    flip = !flip;
                    isNotificationAdded = true;
                }

                // The empty-state text appears only when the notification channel yielded no
                // broadcasts.
                noNotificationText.gameObject.SetActive(!isNotificationAdded);
            }
        }

        /// <summary>
        /// Does nothing if the tab is already in the requested state. Switching shows either the
        /// chat content and input or the mayor panel, then rebuilds through UpdateUI, which picks
        /// the list from the new flag.
        /// </summary>
        private void UpdateMayorTab(bool enabled)
        {
            if(_isMayorTabEnabled != enabled)
            {
                _isMayorTabEnabled = enabled;                
                chatContent.gameObject.SetActive(!enabled);
                chatInput.gameObject.SetActive(!enabled);
                chatSendButton.gameObject.SetActive(!enabled);
                mayorContent.gameObject.SetActive(enabled);

                if (enabled)
                {
                    // Only the city's mayor can edit: the input, send button and selection button
                    // depend on mayorId matching the user's Id.
                    bool isMayor = Game.instance.user.City.mayorId == Game.instance.user.Id;
                    mayorInput.interactable = isMayor;
                    mayorInputButton.gameObject.SetActive(isMayor);
                    mayorMessageSelection.interactable = isMayor;

                    if(isMayor)
                    {
                        mayorTextInput.gameObject.SetActive(false);
                        // For the mayor, the placeholder shows only when no message is set; the
                        // editable text stays hidden until OnSelectMayorMessage.
                        mayorTextPlaceholder.gameObject.SetActive(string.IsNullOrEmpty(Game.instance.user.City.mayorMessage.value));
                    }
                    else
                    {
                        mayorTextInput.gameObject.SetActive(false);
                        mayorTextPlaceholder.gameObject.SetActive(false);
                    }

                    mayorMessage.text = Game.instance.user.City.mayorMessage;
                }

                UpdateUI();
            }
        }

        /// <summary>
        /// When the mayor message changes while the announcement tab isn't toggled, the badge
        /// lights; if the tab is open, the message counts as seen at once. The displayed text is
        /// refreshed in both cases.
        /// </summary>
        private void OnMayorMessageChange(object sender, CallbackArg e)
        {
            if(!cityAnnouncementButton.isToggled)
            {
                cityAnnouncementImage.gameObject.SetActive(true);
            }
            else
            {
                Game.instance.user.City.SetSeenMayorMessage();
            }
            mayorMessage.text = Game.instance.user.City.mayorMessage;
        }

        private void OnSetMayorMessage()
        {
            // Only non-empty input is sent to the server as a SetMayorMessage command.
            if (!string.IsNullOrEmpty(mayorInput.text))
            {
                Game.instance.ServerSend("command", "SetMayorMessage", "message", mayorInput.text);
            }
        }

        /// <summary>
        /// Ending an edit submits the message the same way the button does.
        /// </summary>
        private void OnEndMayorMessage(string str)
        {
            OnSetMayorMessage();
        }

        private void OnChangeMayorMessage(string str)
        {
            mayorInputButton.interactable = str.Trim().Length > 0;
        }

        /// <summary>
        /// Swaps the read-only message for the editor and focuses the input; OnDeselectMayorMessage
        /// reverses the swap.
        /// </summary>
        private void OnSelectMayorMessage()
        {
            mayorMessage.gameObject.SetActive(false);
            mayorTextInput.gameObject.SetActive(true);
            mayorTextPlaceholder.gameObject.SetActive(true);
            mayorInput.ActivateInputField();
        }

        private void OnDeselectMayorMessage()
        {
            mayorMessage.gameObject.SetActive(true);
            mayorTextInput.gameObject.SetActive(false);
            mayorTextPlaceholder.gameObject.SetActive(false);
        }

        /// <summary>
        /// Broadcasts for the current channel are prepended as single new rows, without a full
        /// rebuild. Any other broadcast only raises its channel's badge, and only when the matching
        /// setting is on. Notification-channel broadcasts light the announcement badge only for
        /// CityNotification data of type city_trade_fulfill.
        /// </summary>
        private void OnBroadcast(Chat.Broadcast broadcast)
        {
            if ((int)broadcast.targetType == (int)_currentChannel)
            {
                ChatPlayerControl chat = Control.Clone(chatPlayerPrefab);
                chat.index = _chatIndex++;
                chat.data = broadcast;
                chat.SetParent(chatContent);
                chat.transform.SetSiblingIndex(0);

                ActivateChatInput();

                // Fires ChatPlayerControl's static updateTime callback after a row is added.
                Utils.Fire(ChatPlayerControl.updateTime);
            }
            else
            {
                switch ((Chat.Target) (int)broadcast.targetType)
                {
                    case Chat.Target.City:
                        if (Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.CityChatNotif])
                            cityNotificationImage.gameObject.SetActive(true);
                        break;
                    case Chat.Target.World:
                        if (Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.WorldChatNotif])
                            worldNotificationImage.gameObject.SetActive(true);
                        break;
                    case Chat.Target.Notification:
                        if (broadcast.data != null && broadcast.data is CityNotification
                            && Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.NotifChatNotif])
                        {
                            CityNotification notification = broadcast.data as CityNotification;
                            if(notification.type == "city_trade_fulfill")
                            {
                                cityAnnouncementImage.gameObject.SetActive(true);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// type is compared only against Chat.Target.City; every other value, not just World,
        /// updates the world button label.
        /// </summary>
        private void OnPopulationChanged(long type, long pop)
        {
            if ((Chat.Target)type == Chat.Target.City)
            {
                cityButton.buttonText.text = String.Format("{0} ({1})",
                                                        Game.instance.text.GetText("chat_city_title"),
                                                        pop);
            }
            else
            {
                worldButton.buttonText.text = String.Format("{0} ({1})",
                                                        Game.instance.text.GetText("chat_world_title"),
                                                        pop);
            }
        }

        /// <summary>
        /// The text is trimmed before the empty check and before sending. A sent message also
        /// dismisses the first-chat warning.
        /// </summary>
        private void OnChatSend()
        {
            if (!string.IsNullOrEmpty(chatInput.text.Trim()))
            {
                Game.instance.chat.SendMessage(chatInput.text.Trim(), _currentChannel);
                chatInput.text = String.Empty;
                OnWarning();
            }
            else
            {
                ActivateChatInput();
            }
        }

        private void OnValueChange(string value)
        {
            // The send button is enabled only while the input holds a non-whitespace character.
            chatSendButton.interactable = chatInput.text.Trim().Length > 0;
        }

        private void OnWorldChannel()
        {
            // Leaving the announcement tab first means any rebuild triggered by the channel setter
            // below fills the chat list. The chosen tab is then saved, so the next Start reopens
            // it.
            UpdateMayorTab(false);
            worldNotificationImage.gameObject.SetActive(false);
            currentChannel = Chat.Target.World;
            Game.instance.gameCookie.SetInt("ChatTab", (int)currentChannel);
            ActivateChatInput();
        }

        private void OnCityChannel()
        {
            UpdateMayorTab(false);
            cityNotificationImage.gameObject.SetActive(false);
            currentChannel = Chat.Target.City;
            Game.instance.gameCookie.SetInt("ChatTab", (int)currentChannel);
            ActivateChatInput();
        }

        /// <summary>
        /// Opening the announcement tab marks the mayor message seen, clears its badge and
        /// dismisses the warning. currentChannel is left unchanged, so going back to the same chat
        /// tab gets its rebuild only from UpdateMayorTab(false).
        /// </summary>
        private void OnCityAnnouncementChannel()
        {
            Game.instance.user.City.SetSeenMayorMessage();
            cityAnnouncementImage.gameObject.SetActive(false);
            OnWarning();
            UpdateMayorTab(true);
            mayorMessage.gameObject.SetActive(true);
        }

        private void ActivateChatInput()
        {
        }

        /// <summary>
        /// Closes the chat view if it is open; OnDestroy also calls this.
        /// </summary>
        public void OnExit()
        {
            ViewChat view = Game.instance.views.GetView<ViewChat>();
            if (view != null)
            {
                view.ViewClose();
            }
        }

        /// <summary>
        /// Acts only while the warning is visible, then hides it and records the dismissal so later
        /// panels start with it hidden.
        /// </summary>
        private void OnWarning()
        {
            if (warningButton.gameObject.activeInHierarchy)
            {
                warningButton.gameObject.SetActive(false);
                Game.instance.gameCookie.SetInt("warning_chat", 1);
            }
        }

        private void Update()
        {
        }

        private void OnChatSubmit(string value)
        {
            OnChatSend();
        }

        /// <summary>
        /// Requests fresh populations from the server, then schedules itself again after
        /// CHAT_UPDATE_INTERVAL through a coroutine on this component, forming a repeating loop.
        /// </summary>
        private void UpdatePopulations()
        {
            Game.instance.ServerSend("command", "ChatUpdate");
            StartCoroutine(TimerUtils.CallbackIn(CHAT_UPDATE_INTERVAL, UpdatePopulations));
        }
    }
}
