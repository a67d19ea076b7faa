/*
 * Renders one row of the city finder list, backed by an Info holding either a City or, with city
 * null, an invitation string. City rows offer info, join and visit; invitation rows offer info,
 * accept and refuse. Info and visit both go through a GetCityInfo request whose one-shot listener
 * either opens a CityFinderDetailControl or moves to StateVisitCity. The detail panel's onJoin and
 * onVisit are wired back to this row and detached when that panel is destroyed. Join and accept
 * check the local join cooldown and confirm with a popup, while accept and refuse share one
 * ServerCommand whose response removes the invitation from the user's list.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// View of a failder item from the list view.
    /// </summary>
    public class CityFinderItemControl : SelectableObjectControl
    {
        /// <summary>
        /// Row payload: city for a listed city, or city null with a colon-separated invitation
        /// string read as city id, name, inviter and score, e.g. "c1:Name:Bob:42".
        /// </summary>
        public class Info
        {
            public City city;
            public int index;
            public string invitation;
            public Info(City city, int index = 0, string invitation = null)
            {
                this.city = city;
                this.index = index;
                this.invitation = invitation;
            }
        }
        public ButtonController infoButton;
        public ButtonController joinButton;
        public ButtonController visitButton;
        public ButtonController refuseButton;
        public ButtonController acceptButton;

        public TextMeshProUGUI cityName;
        public Text asianFallbackName;
        public Image cityMembersImage;
        public TextMeshProUGUI cityMembers; /// Number of Citizens
        public TextMeshProUGUI cityLevelReq; /// Level Requirement to Join

        public Color joinLevelReqColor;
        public Color inviteLevelReqColor;

        public CityFinderUnlockedItemControl unlockPrefab;
        public CityFinderDetailControl cityFinderDetailPrefab;

        /// <summary>
        /// Detail panel most recently opened from this row; each OnInfo or invitation lookup
        /// replaces it with a new clone.
        /// </summary>
        private CityFinderDetailControl _cityDetailControl;
        /// <summary>
        /// Created in Start and recreated by OnInfo and OnVisitCity; accept and refuse send through
        /// whichever instance is current at the time.
        /// </summary>
        private ServerCommand _command;
        /// <summary>
        /// City id taken from the invitation string in OnUpdateUI and used by OnInfo to look that
        /// city up.
        /// </summary>
        private string _invitationCityId;
        /// <summary>
        /// City built from the invitation lookup; it stays null until that reply arrives, and until
        /// then OnVisitCity does nothing for an invitation row.
        /// </summary>
        private City _invitationCity;

        /// <summary>
        /// These accessors cast data to Info and read from it directly, so they require data to be
        /// an Info.
        /// </summary>
        public City city
        {
            get
            {
                return (data as Info).city;
            }
        }

        private string invitation
        {
            get
            {
                return (data as Info).invitation;
            }
        }

        private int index
        {
            get
            {
                return (data as Info).index;
            }
        }

        protected override void Start()
        {
            base.Start();
            joinButton.text = Game.instance.text.GetText("join");
            acceptButton.text = Game.instance.text.GetText("accept");
            refuseButton.text = Game.instance.text.GetText("refuse");

            infoButton.onClick.AddListener(OnInfo);
            joinButton.onClick.AddListener(OnJoinCity);
            visitButton.onClick.AddListener(OnVisitCity);
            acceptButton.onClick.AddListener(OnAccept);
            refuseButton.onClick.AddListener(OnRefuse);

            _command = new ServerCommand();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            infoButton.onClick.RemoveListener(OnInfo);
            joinButton.onClick.RemoveListener(OnJoinCity);
            visitButton.onClick.RemoveListener(OnVisitCity);
            acceptButton.onClick.RemoveListener(OnAccept);
            refuseButton.onClick.RemoveListener(OnRefuse);
            // Both info listeners are removed, since a request may still be pending when the row
            // is destroyed.
            Game.instance.serverEventDispatcher.RemoveListener<GetCityInfoEvent>(OnInvitationCityInfoEvent);
            Game.instance.serverEventDispatcher.RemoveListener<GetCityInfoEvent>(OnCityInfoEvent);
        }

        protected override void OnUpdateUI()
        {
            // City rows take precedence. An invitation is shown only when city is null and the
            // string is non-empty; with neither, the row keeps whatever it showed before.
            if (city != null)
            {
                SetCityName(city.GetName());
                cityMembers.text = string.Format("{0}/{1}", city.pop, city.cap);
                cityLevelReq.text = string.Format(Game.instance.text.GetText("city_finder_level_req"), city.minLevel);
                // The label's colour depends on whether the formatted text is detected as
                // Asian-language text.
                cityLevelReq.color = Game.instance.IsAsianLanguage(cityLevelReq.text) ? inviteLevelReqColor : joinLevelReqColor;
                visitButton.gameObject.SetActive(true);
                joinButton.gameObject.SetActive(true);
                // Join is enabled only when the user's level reaches minLevel and a slot is free:
                // pop 20 with cap 20 disables it at any level.
                joinButton.interactable = Game.instance.user.Level >= city.minLevel && city.pop < city.cap;
                refuseButton.gameObject.SetActive(false);
                acceptButton.gameObject.SetActive(false);
            }
            else if (!string.IsNullOrEmpty(invitation))
            {
                // Fields are [0] city id and [1] the name passed to City.GetName. [2] is the
                // inviter only when there are more than three fields, and the score sent by accept
                // and refuse is [3] in that case, else [2]. "c1:Name:Bob:42" shows Bob;
                // "c1:Name:42" shows " - " and uses 42 as the score.
                string[] invitationData = invitation.Split(':');
                _invitationCityId = invitationData[0];
                SetCityName(City.GetName(invitationData[1]));
                cityMembers.text = string.Empty;
                cityLevelReq.text = string.Format(Game.instance.text.GetText("city_finder_invited_by"), invitationData.Length > 3 && !string.IsNullOrEmpty(invitationData[2]) ? invitationData[2] : " - ");
                cityLevelReq.color = inviteLevelReqColor;
                cityMembersImage.gameObject.SetActive(false);
                visitButton.gameObject.SetActive(false);
                joinButton.gameObject.SetActive(false);
                refuseButton.gameObject.SetActive(true);
                acceptButton.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Asian-language names go to the legacy Text fallback and clear the TMP label, and other
        /// names do the reverse, so only one of the two labels shows text.
        /// </summary>
        private void SetCityName(string name)
        {
            if (Game.instance.IsAsianLanguage(name))
            {
                cityName.text = string.Empty;
                asianFallbackName.text = name;
            }
            else
            {
                cityName.text = name;
                asianFallbackName.text = string.Empty;
            }
        }

        private void OnJoinCity()
        {
            if (city != null)
            {
                // canJoinCityLocalAt is a local time; while it lies in the future the remaining
                // span is reported and nothing is sent.
                if (Game.instance.user.canJoinCityLocalAt > System.DateTime.Now)
                {
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_join_cooldown"), Utils.FormatTimeSpan(Game.instance.user.canJoinCityLocalAt - System.DateTime.Now)), InfoPanel.MessageType.Error);
                }
                else if (Game.instance.user.lastJoin > 0)
                {
                    // The displayed wait is cityJoinCooldown minus 60 seconds, formatted as a
                    // span: a cooldown of 3600 shows 59 minutes.
                    string joinBody = string.Format(Game.instance.text.GetText("joining_city_body"), Utils.FormatTimeSpan((System.DateTime.Now.AddSeconds(Game.instance.data.constants.cityJoinCooldown - 60)) - System.DateTime.Now));

                    float loyaltyRatio = System.Convert.ToSingle(Game.instance.user.City.loyaltyRatio);
                    // The investment note is added only when the current city has at least two
                    // members and a positive loyalty ratio. perc = cityResidualInvestOnLeave × 100
                    // × ratio, e.g. 0.5 × 100 × 0.4 = 20, shown rounded to one decimal.
                    if (Game.instance.user.City.members.Count >= 2 && loyaltyRatio > 0f)
                    {
                        float perc = Game.instance.data.constants.cityResidualInvestOnLeave * 100f * loyaltyRatio;
                        string investText = string.Format(Game.instance.text.GetText("create_city_investments"), Utils.RoundToPrecision(perc, 1));
                        joinBody = string.Format("{0}\n{1}", joinBody, investText);
                    }

                    // A PvE note is added while the current city has a pveUid and pveEnd still
                    // lies ahead of the current Unix time.
                    if (!string.IsNullOrEmpty(Game.instance.user.City.pveUid) && Utils.NowUnixTime() < Game.instance.user.City.pveEnd)
                    {
                        joinBody = string.Format("{0}\n{1}", joinBody, Game.instance.text.GetText("city_change_no_pve"));
                    }

                    PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("joining_city_title"),
                                            joinBody,
                                            Game.instance.text.GetText("join"),
                                            string.Empty,
                                            () => //YES
                                            {
                                                JoinCity();
                                            },
                                            null, //NO
                                            false,
                                            false,
                                            false,
                                            null);
                }
                else
                {
                    JoinCity();
                }
            }
            else
            {
                // With no City, this row is an invitation (reached through the detail panel's
                // join), so join becomes accept.
                OnAccept();
            }
        }

        private void JoinCity()
        {
            // Subscribes to the user's city name before sending JoinCity; the handler waits on the
            // name change that follows.
            Game.instance.user.City.name.onChange += OnNameCityEvent;
            Game.instance.ServerSend("command", "JoinCity",
                         "cityId", city.id);
            // An empty name is replaced by a single space as a placeholder, so a real name
            // arriving later still counts as a change. If the placeholder itself raises onChange,
            // the handler sees " " and subscribes again.
            if (string.IsNullOrEmpty(Game.instance.user.City.name))
            {
                Game.instance.user.City.name.Set(" ");
            }
        }

        private void OnNameCityEvent(object sender, CallbackArg e)
        {
            // Unsubscribes first, then decides. A real name closes the current window and starts
            // the local join cooldown. The " " placeholder subscribes again to keep waiting, and
            // an empty name ends the wait.
            Game.instance.user.City.name.onChange -= OnNameCityEvent;
            if (Game.instance.user.City.name != " " && !string.IsNullOrEmpty(Game.instance.user.City.name))
            {
                WindowManager.instance.RemoveCurrentFullScreenWindow();
                Game.instance.user.canJoinCityLocalAt.Set(Game.instance.data.constants.cityJoinCooldown);
            }
            else if (Game.instance.user.City.name == " ")
            {
                Game.instance.user.City.name.onChange += OnNameCityEvent;
            }
        }

        private void OnInfo()
        {
            // City rows open the detail panel straight away and let it fetch its own data;
            // invitation rows first fetch the city by _invitationCityId.
            if (city != null)
            {
                _cityDetailControl = Clone<CityFinderDetailControl>(cityFinderDetailPrefab);
                // isInvite and data are set before the window is shown, and the detail panel reads
                // both when it updates.
                _cityDetailControl.isInvite = false;
                _cityDetailControl.data = city;
                _cityDetailControl.onJoin += OnJoinCity;
                _cityDetailControl.onVisit += OnVisitCity;
                _cityDetailControl.onDestroy += OnDetailDestroyed;
                WindowManager.instance.SetFullScreenWindow(_cityDetailControl);
            }
            else
            {
                Game.instance.serverEventDispatcher.AddListener<GetCityInfoEvent>(OnInvitationCityInfoEvent);
                _command = new ServerCommand();
                _command.Send("command", "GetCityInfo", "cityId", _invitationCityId);
            }
        }

        private void OnInvitationCityInfoEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            Game.instance.serverEventDispatcher.RemoveListener<GetCityInfoEvent>(OnInvitationCityInfoEvent);
            GetCityInfoEvent evt = e.evt as GetCityInfoEvent;

            // A null city in the reply is reported as the city no longer existing, and no panel
            // opens.
            if (evt.data["city"] != null)
            {
                // A new City is created and initialised with null before the reply fills it; it is
                // kept so OnVisitCity can visit it later.
                _invitationCity = new City();
                _invitationCity.Init(null);
                _invitationCity.UpdateForeignCity(evt.data["city"] as System.Collections.Generic.Dictionary<string, object>,
                        evt.data["investments"] as System.Collections.Generic.Dictionary<string, object>,
                        evt.data["improvements"] as System.Collections.Generic.List<object>);

                _cityDetailControl = Clone<CityFinderDetailControl>(cityFinderDetailPrefab);
                _cityDetailControl.isInvite = true;
                _cityDetailControl.data = _invitationCity;

                // Ranks and scores are filled here because an invite panel sends no request of its
                // own. Rank 0 shows as #1, and a missing rank object shows #0 with a score of 0.
                var jsonRankFame = evt.data["rank_fame"] as System.Collections.Generic.Dictionary<string, object>;
                var jsonRankInv = evt.data["rank_invest"] as System.Collections.Generic.Dictionary<string, object>;

                _cityDetailControl.fameRank.text = string.Format("{0} #{1}", Game.instance.text.GetText("ranked"), jsonRankFame != null ? (long)jsonRankFame["rank"] + 1 : 0);
                _cityDetailControl.investmentRank.text = string.Format("{0} #{1}", Game.instance.text.GetText("ranked"), jsonRankInv != null ? (long)jsonRankInv["rank"] + 1 : 0);
                _cityDetailControl.fameAmount.text = Utils.FormatNumber(jsonRankFame != null ? (long)jsonRankFame["score"] : 0);
                _cityDetailControl.investmentAmount.text = Utils.FormatNumber(jsonRankInv != null ? (long)jsonRankInv["score"] : 0);

                _cityDetailControl.onJoin += OnJoinCity;
                _cityDetailControl.onVisit += OnVisitCity;
                _cityDetailControl.onDestroy += OnDetailDestroyed;
                WindowManager.instance.SetFullScreenWindow(_cityDetailControl);
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_no_longer_exists"), InfoPanel.MessageType.Error);
            }
        }

        private void OnDetailDestroyed()
        {
            // Raised from the detail panel's OnDestroy; removes all three handlers this row added
            // to that panel.
            _cityDetailControl.onJoin -= OnJoinCity;
            _cityDetailControl.onVisit -= OnVisitCity;
            _cityDetailControl.onDestroy -= OnDetailDestroyed;
        }

        private void OnVisitCity()
        {
            // City rows refresh the City from the server before visiting. Invitation rows visit
            // the City built by the info lookup, and do nothing if that lookup has not completed.
            if (city != null)
            {
                Game.instance.serverEventDispatcher.AddListener<GetCityInfoEvent>(OnCityInfoEvent);
                _command = new ServerCommand();
                _command.Send("command", "GetCityInfo", "cityId", city.id);
            }
            else if (_invitationCity != null)
            {
                Game.instance.gameMachine.TransitionTo(new StateVisitCity(_invitationCity));
            }
        }

        private void OnCityInfoEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            // One-shot listener. The row's City is updated in place, so the list row and the visit
            // state share the same object.
            Game.instance.serverEventDispatcher.RemoveListener<GetCityInfoEvent>(OnCityInfoEvent);
            GetCityInfoEvent evt = e.evt as GetCityInfoEvent;

            city.UpdateForeignCity(evt.data["city"] as System.Collections.Generic.Dictionary<string, object>,
                    evt.data["investments"] as System.Collections.Generic.Dictionary<string, object>,
                    evt.data["improvements"] as System.Collections.Generic.List<object>);

            Game.instance.gameMachine.TransitionTo(new StateVisitCity(city));
        }

        /// <summary>
        /// Uses the same cooldown check and popup text as OnJoinCity but has no lastJoin shortcut:
        /// with no cooldown active, accepting always asks for confirmation.
        /// </summary>
        private void OnAccept()
        {
            if (Game.instance.user.canJoinCityLocalAt > System.DateTime.Now)
            {
                Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_join_cooldown"), Utils.FormatTimeSpan(Game.instance.user.canJoinCityLocalAt - System.DateTime.Now)), InfoPanel.MessageType.Error);
            }
            else
            {
                string joinBody = string.Format(Game.instance.text.GetText("joining_city_body"), Utils.FormatTimeSpan((System.DateTime.Now.AddSeconds(Game.instance.data.constants.cityJoinCooldown - 60)) - System.DateTime.Now));

                float loyaltyRatio = System.Convert.ToSingle(Game.instance.user.City.loyaltyRatio);
                if (Game.instance.user.City.members.Count >= 2 && loyaltyRatio > 0f)
                {
                    float perc = Game.instance.data.constants.cityResidualInvestOnLeave * 100f * loyaltyRatio;
                    string investText = string.Format(Game.instance.text.GetText("create_city_investments"), Utils.RoundToPrecision(perc, 1));
                    joinBody = string.Format("{0}\n{1}", joinBody, investText);
                }

                if (!string.IsNullOrEmpty(Game.instance.user.City.pveUid) && Utils.NowUnixTime() < Game.instance.user.City.pveEnd)
                {
                    joinBody = string.Format("{0}\n{1}", joinBody, Game.instance.text.GetText("city_change_no_pve"));
                }

                PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("joining_city_title"),
                                            joinBody,
                                            Game.instance.text.GetText("join"),
                                            string.Empty,
                                            () => //YES
                                            {
                                                // Both buttons stay disabled until OnServerResponse
                                                // re-enables them.
                                                acceptButton.interactable = false;
                                                refuseButton.interactable = false;
                                                string[] invitationData = invitation.Split(':');
                                                _command.onServerResponseEvent += OnServerResponse;
                                                // The city id comes from field [0]; the score is [3]
                                                // when there are more than three fields, else [2].
                                                _command.Send("command", "AcceptCityInvite", "cityId", invitationData[0], "score", invitationData.Length > 3 ? invitationData[3] : invitationData[2]);
                                                // Closes the current full-screen window right after
                                                // sending, without waiting for the reply.
                                                WindowManager.instance.RemoveCurrentFullScreenWindow();
                                            },
                                            null, //NO
                                            false,
                                            false,
                                            false,
                                            null);
            }
        }

        private void OnRefuse()
        {
            // Refuse sends only when the shared command is not already in a call; otherwise the
            // click is ignored.
            if (!_command.isInCall)
            {
                acceptButton.interactable = false;
                refuseButton.interactable = false;
                string[] invitationData = invitation.Split(':');
                _command.onServerResponseEvent += OnServerResponse;
                _command.Send("command", "RefuseInvitation", "score", invitationData.Length > 3 ? invitationData[3] : invitationData[2]);
            }
        }

        private void OnServerResponse()
        {
            // Shared by accept and refuse. It re-enables both buttons, detaches itself so it runs
            // once per send, and removes this row's invitation string from the user's invitations.
            acceptButton.interactable = true;
            refuseButton.interactable = true;
            _command.onServerResponseEvent -= OnServerResponse;
            Game.instance.user.invitations.Remove(invitation);
        }
    }
}
