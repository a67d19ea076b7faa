/*
 * Shows a full-screen detail panel for the City held in data, greying out hero, worker and
 * resource icons whose unlock bits are clear and counting the set ones. OnUpdateUI fills
 * everything it can from the City. When isInvite is false, it registers a one-shot GetCityInfo
 * listener and sends the request, and OnCityInfoEvent later fills ranks, scores and the member
 * list. When isInvite is true, no request is sent and members are built from the City as given.
 * Join and visit clicks are only forwarded through onJoin and onVisit, and onDestroy tells the
 * owner when to detach.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Detail view for a city shown from the city finder or the invitations.
    /// </summary>
    public class CityFinderDetailControl : ObjectControl 
    {
        public TextMeshProUGUI cityName;
        public TextMeshProUGUI minReqLevelText;
        public ButtonController exitButton;

        public TextMeshProUGUI fameAmount;
        public TextMeshProUGUI fameRank;
        public TextMeshProUGUI investmentAmount;
        public TextMeshProUGUI investmentRank;

        public ButtonController visitButton;
        public ButtonController joinButton;

        public TextMeshProUGUI heroesText;
        public TextMeshProUGUI wokersText;
        public TextMeshProUGUI resourcesText;
        /// <summary>
        /// Icon arrays follow the order of the matching StaticData lists (workers differ, see
        /// OnUpdateUI), and their lengths are the denominators of the x/y counts.
        /// </summary>
        public Image[] heroes;
        public Image[] workers;
        public Image[] resources;

        public TextMeshProUGUI membersText;
        public ListView listView;
        /// <summary>
        /// Locked icons get this material; unlocked icons get null, which makes the Image fall back
        /// to its default material.
        /// </summary>
        public Material desaturate;

        /// <summary>
        /// Raised through Utils.Fire; the item control subscribes to all three and removes them
        /// again when onDestroy fires.
        /// </summary>
        public System.Action onJoin { get; set; }
        public System.Action onVisit { get; set; }
        public System.Action onDestroy { get; set; }
        /// <summary>
        /// Set by the creator before the panel is shown; true means the City came from an
        /// invitation lookup the caller already made, so no request is sent here.
        /// </summary>
        public bool isInvite { get; set; }
        private ServerCommand _command;

        /// <summary>
        /// Casts data to City, giving null if data is of another type.
        /// </summary>
        private City city
        {
            get
            {
                return data as City;
            }
        }

        protected override void Start()
        {
            base.Start();
            exitButton.onClick.AddListener(OnExit);
            visitButton.onClick.AddListener(OnVisit);
            joinButton.onClick.AddListener(OnJoin);

            // These HUD counters are incremented here and decremented in OnDestroy, so each open
            // panel adds exactly one and takes back exactly one, letting several panels stack.
            Game.instance.playerHud.shortMenu++;
            Game.instance.playerHud.showGoldMode++;
            Game.instance.playerHud.showGemsMode++;
        }

        protected override void OnDestroy()
        {
            // Fired first so the owner can unsubscribe its handlers before this panel's own
            // teardown runs.
            Utils.Fire(onDestroy);
            exitButton.onClick.RemoveListener(OnExit);
            visitButton.onClick.RemoveListener(OnVisit);
            joinButton.onClick.RemoveListener(OnJoin);
            // Drops the info listener in case the panel closes before the server has answered.
            Game.instance.serverEventDispatcher.RemoveListener<GetCityInfoEvent>(OnCityInfoEvent);

            Game.instance.playerHud.shortMenu--;
            Game.instance.playerHud.showGoldMode--;
            Game.instance.playerHud.showGemsMode--;
            base.OnDestroy();
        }

        protected override void OnUpdateUI()
        {
            // Visiting is disabled while the game is already in a visit.
            visitButton.interactable = !Game.instance.visiting;

            cityName.text = city.name;
            minReqLevelText.text = string.Format("{0}: {1}", Game.instance.text.GetText("city_finder_req_level_title"), city.minLevel);

            int unlockedHeroesCount = 0;
            long unlockedHeroes = city.unlockedHeroes;
            for (int i = 0; i < StaticData.CUSTOMERS.Count; i++)
            {
                // Customer i is marked by bit i+1 of the mask, taken modulo 32: customer 0 tests
                // bit 1, customer 30 tests bit 31, and a customer at index 31 wraps to bit 0.
                bool unlocked = (unlockedHeroes & (1 << ((i + 1) % 32))) > 0;
                if (unlocked)
                {
                    unlockedHeroesCount++;
                    heroes[i].material = null;
                }
                else
                {
                    heroes[i].material = desaturate;
                }
            }

            // Worker icons skip the entries named giant and jack: those get no icon slot and are
            // never counted.
            int unlockedWorkersCount = 0;
            long unlockedWorkers = city.unlockedWorkers;
            // index holds the number of skipped workers as a negative offset, so each later worker
            // moves back one icon slot per skip. With WORKERS = [a, giant, b], a uses workers[0],
            // giant makes index -1, and b at i = 2 uses workers[1].
            int index = 0;
            for (int i = 0; i < StaticData.WORKERS.Count; i++)
            {
                string worker = StaticData.WORKERS[i];
               
                // The unlock bit still follows the worker's position in StaticData.WORKERS, not
                // its icon slot.
                bool unlocked = (unlockedWorkers & (1 << ((i + 1) % 32))) > 0;
                bool isnotGolem = worker != "giant" && worker != "jack";
                if (unlocked && isnotGolem)
                {
                    unlockedWorkersCount++;
                    workers[i + index].material = null;
                }
                else if (isnotGolem)
                {
                    workers[i + index].material = desaturate;
                }
                else
                {
                    index--;
                }
            }

            int unlockedResourcesCount = 0;
            long unlockedResources = city.unlockedResources;
            for (int i = 0; i < StaticData.RESOURCES.Count; i++)
            {
                bool unlocked = (unlockedResources & (1 << ((i + 1) % 32))) > 0;
                if (unlocked)
                {
                    unlockedResourcesCount++;
                    resources[i].material = null;
                }
                else
                {
                    resources[i].material = desaturate;
                }
            }

            heroesText.text = string.Format("{0}: {1}/{2}", Game.instance.text.GetText("heroes"), unlockedHeroesCount, heroes.Length);
            wokersText.text = string.Format("{0}: {1}/{2}", Game.instance.text.GetText("employees"), unlockedWorkersCount, workers.Length);
            resourcesText.text = string.Format("{0}: {1}/{2}", Game.instance.text.GetText("resources").FormatTitle(), unlockedResourcesCount, resources.Length);

            // Rank labels show only the prefix until OnCityInfoEvent supplies the number.
            fameRank.text = string.Format("{0} #", Game.instance.text.GetText("ranked"));
            investmentRank.text = string.Format("{0} #", Game.instance.text.GetText("ranked"));

            membersText.text = string.Format("{0}: {1}/{2}", Game.instance.text.GetText("members"), city.pop, city.cap);

            // The listener is added before the send so the reply cannot arrive unobserved; every
            // call to OnUpdateUI on this path sends a fresh request.
            if (!isInvite)
            {
                Game.instance.serverEventDispatcher.AddListener<GetCityInfoEvent>(OnCityInfoEvent);
                _command = new ServerCommand();
                _command.Send("command", "GetCityInfo", "cityId", city.id);
            }
            else
            {
                // Each member entry is flagged as mayor when its id equals mayorId.
                var members = new System.Collections.Generic.List<object>();
                foreach (CityMember member in city.members)
                {
                    members.Add(new CityFinderMemberControl.Info(member, member.id == city.mayorId));
                }
                listView.SwapData(members, false);
            }
        }

        private void OnCityInfoEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            // One-shot: removed first so a later GetCityInfoEvent meant for another requester is
            // not handled here.
            Game.instance.serverEventDispatcher.RemoveListener<GetCityInfoEvent>(OnCityInfoEvent);
            GetCityInfoEvent evt = e.evt as GetCityInfoEvent;

            var jsonRankFame = evt.data["rank_fame"] as System.Collections.Generic.Dictionary<string, object>;
            var jsonRankInv = evt.data["rank_invest"] as System.Collections.Generic.Dictionary<string, object>;

            // A missing rank object shows #0 with a score of 0; otherwise the stored rank plus one
            // is shown, so rank 0 displays as #1.
            fameRank.text = string.Format("{0} #{1}", Game.instance.text.GetText("ranked"), jsonRankFame != null ? (long)jsonRankFame["rank"] + 1 : 0);
            investmentRank.text = string.Format("{0} #{1}", Game.instance.text.GetText("ranked"), jsonRankInv != null ? (long)jsonRankInv["rank"] + 1 : 0);
            fameAmount.text = Utils.FormatNumber(jsonRankFame != null ? (long)jsonRankFame["score"] : 0);
            investmentAmount.text = Utils.FormatNumber(jsonRankInv != null ? (long)jsonRankInv["score"] : 0);

            // The reply's city, investments and improvements overwrite the City in data, and the
            // member list is then rebuilt from that updated City.
            city.UpdateForeignCity(evt.data["city"] as System.Collections.Generic.Dictionary<string, object>,
                                    evt.data["investments"] as System.Collections.Generic.Dictionary<string, object>,
                                    evt.data["improvements"] as System.Collections.Generic.List<object>);
            var members = new System.Collections.Generic.List<object>();
            foreach (CityMember member in city.members)
            {
                members.Add(new CityFinderMemberControl.Info(member, member.id == city.mayorId));
            }
            listView.SwapData(members, false);
        }

        private void OnJoin()
        {
            Utils.Fire(onJoin);
        }

        private void OnVisit()
        {
            Utils.Fire(onVisit);
        }

        private void OnExit()
        {
            // Exit closes the current full-screen window rather than destroying this object
            // directly.
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
