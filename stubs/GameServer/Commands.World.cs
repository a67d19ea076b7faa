// Game server stand-in: commands answered from the server's own small world (Data/world.json):
// other players, cities, the market, rankings, visits, chat.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public partial class Server
    {
        IEnumerable<Dictionary<string, object>> Players() { return List(World, "players").OfType<Dictionary<string, object>>(); }
        IEnumerable<Dictionary<string, object>> Cities() { return List(World, "cities").OfType<Dictionary<string, object>>(); }

        Dictionary<string, object> Player(string idOrName)
        {
            // the client asks by the player's name in lower case (RankingsControl), or by the chat's "<name>#<tag>" (ChatPlayerControl)
            if (idOrName != null && idOrName.IndexOf('#') > 0) idOrName = idOrName.Substring(0, idOrName.IndexOf('#'));
            if (idOrName == S(Get(User, "id")) || string.Equals(idOrName, S(Get(User, "playername")), StringComparison.OrdinalIgnoreCase)) return UserAsPlayer();
            return Players().FirstOrDefault(p => S(Get(p, "id")) == idOrName || string.Equals(S(Get(p, "playername")), idOrName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The kept chat messages (World "chat") already sent to the player.</summary>
        readonly HashSet<Dictionary<string, object>> chatSent = new HashSet<Dictionary<string, object>>();

        Dictionary<string, object> UserAsPlayer()
        {
            return D("id", S(Get(User, "id")) ?? "", "name", S(Get(User, "name")) ?? "", "playername", S(Get(User, "playername")) ?? "",
                "level", L(Get(User, "level")), "xp", L(Get(User, "xp")), "vote", S(Get(User, "vote")) ?? "", "pvpElo", L(Get(User, "pvpElo")),
                "shopkeeper", Obj(User, "shopkeeper"), "achStats", Obj(User, "achStats"),
                // the user is the one signed in now; it signed out last before (never, while no sign-out is kept)
                "signin", DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), "signout", S(Get(User, "signout")) ?? "1970-01-01T00:00:00Z",
                "city", S(Get(User, "city")) ?? "", "pvpTeam", List(User, "pvpTeam"));
        }

        static Dictionary<string, object> Member(Dictionary<string, object> p)
        {
            return D("id", S(Get(p, "id")) ?? "", "name", S(Get(p, "name")) ?? "", "playername", S(Get(p, "playername")) ?? "",
                "signin", S(Get(p, "signin")) ?? "", "signout", S(Get(p, "signout")) ?? "", "level", L(Get(p, "level")), "xp", L(Get(p, "xp")),
                "vote", S(Get(p, "vote")) ?? "", "shopkeeper", Get(p, "shopkeeper") ?? new Dictionary<string, object>(),
                "achStats", Get(p, "achStats") ?? new Dictionary<string, object>(), "pvpElo", L(Get(p, "pvpElo")));
        }

        /// <summary>The world as the server starts: a city's raid kept in seconds from the start ("pveStartIn", "pveEndIn") runs from now;
        /// the user's city (the starting user's "city") lists the user among its members.</summary>
        void StartWorld()
        {
            foreach (var city in Cities())
                foreach (string k in new[] { "pveStart", "pveEnd" })
                    if (city.ContainsKey(k + "In")) { city[k] = Now + L(city[k + "In"]) * 1000; city.Remove(k + "In"); }
            var own = City(S(Get(User, "city")));
            if (own != null && !List(own, "members").Any(m => S(m) == S(Get(User, "id")))) List(own, "members").Add(S(Get(User, "id")));
        }

        Dictionary<string, object> City(string id) { return string.IsNullOrEmpty(id) ? null : Cities().FirstOrDefault(c => S(Get(c, "_id")) == id); }

        /// <summary>The city as the client reads it: the world's city with its members expanded.</summary>
        Dictionary<string, object> CityView(Dictionary<string, object> city)
        {
            var v = Copy(city);
            v["id"] = S(Get(city, "_id"));
            v["members"] = List(city, "members").Select(S).Select(Player).Where(p => p != null).Select(p => (object)Member(p)).ToList();
            v["pop"] = (long)List(city, "members").Count;
            long cap = L(Get(city, "maxMembers"));
            v["cap"] = cap > 0 ? cap : 20L;
            v["free"] = Math.Max(0L, L(v["cap"]) - L(v["pop"]));
            foreach (string k in new[] { "investments", "boosts", "improvements", "notifications" })
                if (!v.ContainsKey(k)) v[k] = k == "investments" ? (object)new Dictionary<string, object>() : new List<object>();
            return v;
        }

        Dictionary<string, object> UserCity()
        {
            var city = City(S(Get(User, "city")));
            if (city != null) return CityView(city);
            var none = startCity != null ? Copy(startCity) : D("name", "", "members", new List<object>());
            if (!none.ContainsKey("notifications")) none["notifications"] = new List<object>();
            return none;
        }

        void SendCity(List<object> ev)
        {
            ev.Add(Ev("UpdateCityEvent", UserCity()));
        }

        static string InvitationCity(object invitation) { return (S(invitation) ?? "").Split(':')[0]; }

        bool IsMayor() { var city = City(S(Get(User, "city"))); return city != null && S(Get(city, "mayorId")) == S(Get(User, "id")); }

        void Join(string cityId, List<object> ev)
        {
            var city = City(cityId);
            if (city == null) { ev.Add(Ev("CityActionEvent", D("msg", "city_no_longer_exists"))); return; }
            var members = List(city, "members");
            long max = L(Get(city, "maxMembers"));
            if (members.Count >= (max > 0 ? max : 20)) { ev.Add(Ev("CityActionEvent", D("msg", "city_full"))); return; }
            if (L(Get(User, "level")) < L(Get(city, "minLevel"))) { ev.Add(Ev("CityActionEvent", D("msg", "city_unknown_error"))); return; }
            Leave();
            members.Add(S(Get(User, "id")));
            User["city"] = cityId;
            User["lastJoin"] = Now;
            List(User, "invitations").RemoveAll(x => InvitationCity(x) == cityId);
            ev.Add(Ev("UpdateUserEvent", D("city", cityId, "lastJoin", L(User["lastJoin"]))));
            ev.Add(Ev("UpdateCityInvitationsEvent", D("invitations", List(User, "invitations"))));
            SendCity(ev);
        }

        void Leave()
        {
            var old = City(S(Get(User, "city")));
            if (old != null) List(old, "members").RemoveAll(x => S(x) == S(Get(User, "id")));
        }

        static Dictionary<string, object> TradeItem(Dictionary<string, object> m)
        {
            return D("itemUid", S(Get(m, "itemUid")) ?? "", "quality", L(Get(m, "quality")), "gold", L(Get(m, "gold")), "gems", L(Get(m, "gems")),
                "count", L(Get(m, "count")), "tradeKey", S(Get(m, "tradeKey")) ?? "", "userId", S(Get(m, "userId")) ?? "", "type", S(Get(m, "type")) ?? "");
        }

        IEnumerable<Dictionary<string, object>> Market(bool city)
        {
            return List(World, city ? "cityMarket" : "market").OfType<Dictionary<string, object>>().Where(m => L(Get(m, "count")) > 0);
        }

        Dictionary<string, object> TradeState(Dictionary<string, object> t, bool isCity)
        {
            var d = Copy(t);
            d["isCity"] = isCity;
            d["index"] = L(Get(t, "index"));
            if (!d.ContainsKey("data")) d["data"] = new Dictionary<string, object>();
            return d;
        }

        void CreateTrade(Dictionary<string, object> c, List<object> ev, string type, bool isCity)
        {
            var slots = List(User, isCity ? "cityTrades" : "trades");
            var t = Find(slots, "index", L(Get(c, "trade")));
            if (t == null && isCity) { t = D("index", L(Get(c, "trade")), "locked", false); slots.Add(t); }
            if (t == null || B(Get(t, "locked")) || !string.IsNullOrEmpty(S(Get(Obj(t, "data"), "uid")))) { Refuse(ev, "trade slot not free"); return; }
            string uid = S(Get(c, "itemUid"));
            long q = L(Get(c, "itemQuality")), n = Math.Max(1, L(Get(c, "itemQuantity"))), gold = L(Get(c, "gold")), gems = L(Get(c, "gems"));
            if (type == "offer" && !AddItem(uid, q, -n, ev)) { Refuse(ev, "item not in inventory"); return; }
            if (type == "request" && !isCity && !Gold(-gold * n, ev)) { Refuse(ev, "not enough gold"); return; }
            string tradeKey = NewId("t", x => List(World, "market").Concat(List(World, "cityMarket")).OfType<Dictionary<string, object>>().Any(m => S(Get(m, "tradeKey")) == x));
            t["data"] = D("type", type, "userName", S(Get(User, "playername")) ?? "", "userId", S(Get(User, "id")) ?? "", "uid", uid,
                "gold", gold, "oGold", gold, "gems", gems, "oGems", gems, "quality", q, "quantity", n, "tradeKey", tradeKey);
            t["creation"] = Now;
            t["hasSold"] = false;
            t["isCity"] = isCity;
            List(World, isCity ? "cityMarket" : "market").Add(D("tradeKey", tradeKey, "type", type, "itemUid", uid, "quality", q, "gold", gold, "gems", gems,
                "count", n, "userId", S(Get(User, "id")) ?? "", "userName", S(Get(User, "playername")) ?? "", "city", isCity ? S(Get(User, "city")) : null));
            ev.Add(Ev("UpdateTradeEvent", TradeState(t, isCity)));
        }

        /// <summary>Takes one of a market entry (someone else's); the owner's trade slot, if it is the user's, notes it.</summary>
        Dictionary<string, object> TakeFromMarket(bool city, Func<Dictionary<string, object>, bool> match)
        {
            var m = Market(city).Where(x => S(Get(x, "userId")) != S(Get(User, "id"))).FirstOrDefault(match);
            if (m != null) m["count"] = L(m["count"]) - 1;
            return m;
        }

        void RegisterWorld()
        {
            // ---- cities
            Register("GetCities", (c, ev) =>
            {
                string name = (S(Get(c, "name")) ?? "").ToLowerInvariant();
                // the cities asking at least the requested level (0: all); one asking more than the player's level shows its join button disabled (CityFinderItemControl)
                long minLevel = L(Get(c, "minLevel"));
                var found = Cities().Where(x => (S(Get(x, "name")) ?? "").ToLowerInvariant().Contains(name) && L(Get(x, "minLevel")) >= minLevel)
                    .Select(x => { var v = CityView(x); v["_id"] = S(Get(x, "_id")); return (object)v; }).ToList();
                ev.Add(Ev("GetCitiesEvent", D("candidates", found)));
            });
            Register("GetCityInfo", (c, ev) =>
            {
                string id = S(Get(c, "cityId")), name = S(Get(c, "cityName"));
                var city = Cities().FirstOrDefault(x => (!string.IsNullOrEmpty(id) && S(Get(x, "_id")) == id) || (!string.IsNullOrEmpty(name) && S(Get(x, "name")) == name));
                if (city == null) { ev.Add(Ev("GetCityInfoEvent", D("city", null, "investments", null, "improvements", null, "rank_fame", null, "rank_invest", null))); return; }
                var ranked = Cities().OrderByDescending(x => L(Get(x, "fame"))).ToList();
                var rankedInv = Cities().OrderByDescending(x => Obj(x, "investments").Values.Sum(v => L(v))).ToList();
                ev.Add(Ev("GetCityInfoEvent", D("city", CityView(city), "investments", Obj(city, "investments"), "improvements", List(city, "improvements"),
                    "rank_fame", D("rank", (long)ranked.IndexOf(city), "score", L(Get(city, "fame"))),
                    "rank_invest", D("rank", (long)rankedInv.IndexOf(city), "score", Obj(city, "investments").Values.Sum(v => L(v))))));
            });
            Register("CreateCity", (c, ev) =>
            {
                string name = (S(Get(c, "cityName")) ?? "").Trim();
                if (name.Length < 3 || Cities().Any(x => S(Get(x, "name")) == name)) { ev.Add(Ev("NameCityEvent", D("message", name.Length < 3 ? "invalid" : "nameAlreadyTaken", "name", name))); return; }
                Leave();
                string id = NewId("c", x => City(x) != null);
                List(World, "cities").Add(D("_id", id, "name", name, "emblem", 0L, "minLevel", 0L, "mayorId", S(Get(User, "id")), "mayorMessage", "",
                    "mayorPick", "", "members", new List<object> { S(Get(User, "id")) }, "investments", new Dictionary<string, object>(), "improvements", new List<object>()));
                User["city"] = id;
                ev.Add(Ev("NameCityEvent", D("message", "success", "name", name)));
                ev.Add(Ev("UpdateUserEvent", D("city", id)));
                SendCity(ev);
            });
            Register("RenameCity", (c, ev) =>
            {
                string name = (S(Get(c, "cityName")) ?? "").Trim();
                var city = City(S(Get(User, "city")));
                if (city == null || !IsMayor()) { Refuse(ev, "not the mayor"); return; }
                if (name.Length < 3 || Cities().Any(x => x != city && S(Get(x, "name")) == name)) { ev.Add(Ev("NameCityEvent", D("message", name.Length < 3 ? "invalid" : "nameAlreadyTaken", "name", name))); return; }
                city["name"] = name;
                ev.Add(Ev("NameCityEvent", D("message", "success", "name", name)));
            });
            Register("JoinCity", (c, ev) => Join(S(Get(c, "cityId")), ev));
            Register("AcceptCityInvite", (c, ev) =>
            {
                if (!List(User, "invitations").Any(x => InvitationCity(x) == S(Get(c, "cityId")))) { ev.Add(Ev("CityActionEvent", D("msg", "city_invite_invalid_or_expired")));
                    ev.Add(Ev("UpdateCityInvitationsEvent", D("invitations", List(User, "invitations")))); return; }
                Join(S(Get(c, "cityId")), ev);
            });
            Register("RefuseInvitation", (c, ev) =>
            {
                // an invitation reads "<cityId>:<cityName>:<inviter>:<score>" (CityFinderItemControl); the score names it
                var inv = List(User, "invitations");
                inv.RemoveAll(x => S(x).Split(':').Last() == S(Get(c, "score")));
                ev.Add(Ev("UpdateCityInvitationsEvent", D("invitations", inv)));
            });
            Register("InviteCityMember", (c, ev) =>
            {
                var p = Player(S(Get(c, "memberName")));
                string cityId = S(Get(User, "city"));
                if (p == null || City(cityId) == null) { ev.Add(Ev("CityActionEvent", D("msg", "city_invite_invalid_user"))); return; }
                if (S(Get(p, "city")) == cityId) { ev.Add(Ev("CityActionEvent", D("msg", "city_invite_own_member"))); return; }
                var inv = List(p, "invitations");
                if (!inv.Any(x => InvitationCity(x) == cityId)) inv.Add(cityId + ":" + S(Get(City(cityId), "name")) + ":" + S(Get(User, "name")) + ":" + Now);
                ev.Add(Ev("CityActionEvent", D("msg", "city_invite_success")));
            });
            Register("KickCityMember", (c, ev) =>
            {
                var city = City(S(Get(User, "city")));
                if (city == null || !IsMayor()) { Refuse(ev, "not the mayor"); return; }
                List(city, "members").RemoveAll(x => S(x) == S(Get(c, "memberId")));
                ev.Add(Ev("UpdateCityMembersEvent", D("members", CityView(city)["members"])));
            });
            Register("VoteForMayor", (c, ev) =>
            {
                User["vote"] = S(Get(c, "memberId")) ?? "";
                ev.Add(Ev("VoteUpdateEvent", D("vote", User["vote"])));
                // the members with their votes, which the cards count (City.VoteCount)
                var city = City(S(Get(User, "city")));
                if (city != null) ev.Add(Ev("UpdateCityMembersEvent", D("members", CityView(city)["members"])));
            });
            Register("SetCityMayorPick", (c, ev) => MayorSets("mayorPick", S(Get(c, "family")) ?? "", ev));
            Register("SetCityMinLevel", (c, ev) => MayorSets("minLevel", L(Get(c, "minLevel")), ev));
            Register("SetMayorMessage", (c, ev) => MayorSets("mayorMessage", S(Get(c, "message")) ?? "", ev));
            Register("ChangeCityEmblem", (c, ev) => MayorSets("emblem", L(Get(c, "emblem")), ev));
            Register("CityInvestment", (c, ev) =>
            {
                var city = City(S(Get(User, "city")));
                if (city == null) { Refuse(ev, "no city"); return; }
                string imp = S(Get(c, "improvement")) ?? "";
                long amount = L(Get(c, "amount"));
                string family = S(Get(Row("improvements", imp), "family")) ?? imp;
                // the mayor's pick costs the amount less the discount (constant cityMayorPickDiscount), as DetailBuildingControl shows it
                long price = amount;
                var pay = c;
                if (S(Get(city, "mayorPick")) == family)
                {
                    price = (long)Math.Round(amount * (1 - Ratio("cityMayorPickDiscount", 0)), MidpointRounding.AwayFromZero);
                    pay = D("useGems", B(Get(c, "useGems")), "gemsPrediction", (long)Math.Ceiling(price / 1000.0));
                }
                if (!Pay(pay, price, ev)) { Refuse(ev, "cannot pay the investment"); return; }
                // the city keeps its investments and investors per building family (City.Investments, GetTopInvestors {family})
                var inv = Obj(city, "investments");
                inv[family] = L(Get(inv, family)) + amount;
                var mine = Obj(Obj(city, "investors"), family);
                mine[S(Get(User, "id"))] = L(Get(mine, S(Get(User, "id")))) + amount;
                // each level of the family the investments reached is one of the city's improvements
                var improvements = List(city, "improvements");
                foreach (var row in Improvements().Where(kv => S(Get(kv.Value, "family")) == family && L(Get(kv.Value, "amount")) <= L(inv[family])).OrderBy(kv => L(Get(kv.Value, "level"))))
                    if (!improvements.Contains(row.Key)) improvements.Add(row.Key);
                ev.Add(Ev("CityInvestmentEvent", D("improvement", imp, "amount", amount, "total", L(inv[family]))));
                ev.Add(Ev("UpdateCityEvent", D("investments", inv, "improvements", improvements)));
                SendModifier(ev);
            });
            Register("GetTopInvestors", (c, ev) =>
            {
                var city = City(S(Get(User, "city")));
                var investors = Obj(Obj(city ?? new Dictionary<string, object>(), "investors"), S(Get(c, "family")) ?? "");
                ev.Add(Ev("GetTopInvestors", D("top", investors.OrderByDescending(kv => L(kv.Value)).Select(kv => (object)D("id", kv.Key, "a", L(kv.Value))).ToList())));
            });
            Register("ClaimCityReward", (c, ev) =>
            {
                // the raid's member keeps its claimed tiers as bits (CityPveMember.claimed); the tier's reward is "<gold|gems|item>,<quantity>" (PveData)
                var city = City(S(Get(User, "city")));
                var member = city == null ? null : List(city, "pveMembers").OfType<Dictionary<string, object>>().FirstOrDefault(m => S(Get(m, "id")) == S(Get(User, "id")));
                long i = L(Get(c, "index"));
                if (member == null || i < 0 || i >= L(Get(member, "rewardMax"))) { Refuse(ev, "no reward to claim"); return; }
                if ((L(Get(member, "claimed")) & (1L << (int)i)) != 0) { Refuse(ev, "reward already claimed"); return; }
                member["claimed"] = L(Get(member, "claimed")) | (1L << (int)i);
                var reward = (S(Get(Row("pve", S(Get(city, "pveUid"))), "reward" + (i + 1))) ?? "").Split('|').Last().Split(',');
                long quantity = reward.Length > 1 ? long.Parse(reward[1]) : 1;
                if (reward[0] == "gold") Gold(quantity, ev);
                else if (reward[0] == "gems") Gems(quantity, ev);
                else if (reward[0] != "") AddItem(reward[0], 0, quantity, ev);
            });
            // ---- chat over the game connection: ChatMessage {text, target} -> ChatEvent to the sender (and kept in the world);
            // ChatUpdate -> the kept messages not sent yet, and the population of the world (0) and city (1) channels
            Register("ChatMessage", (c, ev) =>
            {
                long target = L(Get(c, "target"));
                // the sender's name as the chat shows it: "<playername>#<tag>" (ChatPlayerControl cuts at '#')
            var msg = D("target", target, "senderId", S(Get(User, "id")) ?? "", "senderName", (S(Get(User, "playername")) ?? "") + "#" + (S(Get(User, "id")) ?? ""),
                    "text", S(Get(c, "text")) ?? "", "cityId", target == 1 ? S(Get(User, "city")) ?? "" : "",
                    "level", L(Get(User, "level")), "pvpRank", L(Get(User, "pvpRank")), "time", Now);
                List(World, "chat").Add(msg);
                chatSent.Add(msg);
                ev.Add(Ev("ChatEvent", Copy(msg)));
            });
            // ReportChatMessage {senderId, senderName, text} (ChatReportPopupControl): the report is kept in the world's "reports"
            Register("ReportChatMessage", (c, ev) =>
                List(World, "reports").Add(D("reporterId", S(Get(User, "id")) ?? "", "senderId", S(Get(c, "senderId")) ?? "",
                    "senderName", S(Get(c, "senderName")) ?? "", "text", S(Get(c, "text")) ?? "", "time", Now)));
            Register("ChatUpdate", (c, ev) =>
            {
                var city = City(S(Get(User, "city")));
                // the kept messages of the player's channels (world, and its city's) it was not sent yet, oldest first
                foreach (var msg in List(World, "chat").OfType<Dictionary<string, object>>().Where(m => !chatSent.Contains(m)).ToList())
                    if (L(Get(msg, "target")) == 0 || (city != null && L(Get(msg, "target")) == 1 && S(Get(msg, "cityId")) == S(Get(city, "_id"))))
                    {
                        chatSent.Add(msg);
                        ev.Add(Ev("ChatEvent", Copy(msg)));
                    }
                ev.Add(Ev("ChatChannelEvent", D("type", 0L, "pop", (long)Players().Count() + 1)));
                ev.Add(Ev("ChatChannelEvent", D("type", 1L, "pop", city != null ? (long)List(city, "members").Count : 0L)));
            });

            // ---- the market and trade slots
            Register("GetTradeItems", (c, ev) =>
                ev.Add(Ev("GetTradeItemsEvent", D("items", Market(false).Where(m => TradeTypeMatches(m, c)).Select(m => (object)TradeItem(m)).ToList()))));
            Register("GetTradeItemsByType", (c, ev) =>
            {
                string type = S(Get(c, "itemType")) ?? "";
                ev.Add(Ev("GetTradeItemsEvent", D("items", Market(false).Where(m => TradeTypeMatches(m, c) && (type == "" || ItemType(S(Get(m, "itemUid"))) == type || ItemType(S(Get(m, "itemUid"))) == ""))
                    .Select(m => (object)TradeItem(m)).ToList())));
            });
            Register("GetTradeItem", (c, ev) =>
            {
                var m = Market(false).Where(x => S(Get(x, "itemUid")) == S(Get(c, "itemUid")) && L(Get(x, "quality")) == L(Get(c, "itemQuality")) && TradeTypeMatches(x, c))
                    .OrderBy(x => L(Get(x, "gold"))).FirstOrDefault();
                ev.Add(Ev("GetTradeItemEvent", D("item", m == null ? new Dictionary<string, object>() : TradeItem(m))));
            });
            Register("GetCityTradeItems", (c, ev) =>
                ev.Add(Ev("GetTradeItemsEvent", D("items", Market(true).Where(m => S(Get(m, "city")) == S(Get(User, "city"))).Select(m => (object)TradeItem(m)).ToList()))));
            Register("GetCityTradeItem", (c, ev) =>
            {
                var m = Market(true).FirstOrDefault(x => S(Get(x, "tradeKey")) == S(Get(c, "tradeKey")));
                ev.Add(Ev("GetTradeItemEvent", D("item", m == null ? new Dictionary<string, object>() : TradeItem(m))));
            });
            Register("TradeCreateOffer", (c, ev) => CreateTrade(c, ev, "offer", false));
            Register("TradeCreateRequest", (c, ev) => CreateTrade(c, ev, "request", false));
            Register("CityTradeCreateRequest", (c, ev) => CreateTrade(c, ev, "request", true));
            Register("TradeCancel", (c, ev) =>
            {
                bool isCity = B(Get(c, "isCity"));
                var t = Find(List(User, isCity ? "cityTrades" : "trades"), "index", L(Get(c, "trade")));
                var data = Obj(t ?? new Dictionary<string, object>(), "data");
                if (t == null || string.IsNullOrEmpty(S(Get(data, "uid")))) { ev.Add(Ev("TradeAlreadyGoneEvent", D("isMyTrade", true))); return; }
                var m = List(World, isCity ? "cityMarket" : "market").OfType<Dictionary<string, object>>().FirstOrDefault(x => S(Get(x, "tradeKey")) == S(Get(data, "tradeKey")));
                long left = m != null ? L(Get(m, "count")) : 0;
                if (m != null) m["count"] = 0L;
                if (S(Get(data, "type")) == "offer") AddItem(S(data["uid"]), L(Get(data, "quality")), left, ev);
                else if (!isCity) Gold(L(Get(data, "gold")) * left, ev);
                EmptyTrade(t);
                ev.Add(Ev("UpdateTradeEvent", TradeState(t, isCity)));
            });
            Register("TradeProcess", (c, ev) =>
            {
                bool isCity = B(Get(c, "isCity"));
                var t = Find(List(User, isCity ? "cityTrades" : "trades"), "index", L(Get(c, "trade")));
                var data = Obj(t ?? new Dictionary<string, object>(), "data");
                if (t == null || string.IsNullOrEmpty(S(Get(data, "uid")))) { ev.Add(Ev("TradeAlreadyGoneEvent", D("isMyTrade", true))); return; }
                var m = List(World, isCity ? "cityMarket" : "market").OfType<Dictionary<string, object>>().FirstOrDefault(x => S(Get(x, "tradeKey")) == S(Get(data, "tradeKey")));
                long done = L(Get(data, "quantity")) - (m != null ? L(Get(m, "count")) : 0);
                if (done <= 0) { Refuse(ev, "nothing traded yet"); return; }
                if (S(Get(data, "type")) == "offer") Gold(L(Get(data, "gold")) * done, ev);
                else AddItem(S(data["uid"]), L(Get(data, "quality")), done, ev);
                if (m != null) m["count"] = 0L;
                EmptyTrade(t);
                ev.Add(Ev("UpdateTradeEvent", TradeState(t, isCity)));
            });
            Register("TradePurchase", (c, ev) =>
            {
                string uid = S(Get(c, "itemUid"));
                long q = L(Get(c, "itemQuality"));
                var m = Market(false).FirstOrDefault(x => S(Get(x, "type")) == "offer" && S(Get(x, "itemUid")) == uid && L(Get(x, "quality")) == q && S(Get(x, "userId")) != S(Get(User, "id")));
                if (m == null) { ev.Add(Ev("TradeAlreadyGoneEvent", D("isMyTrade", false))); return; }
                bool gems = B(Get(c, "useGems"));
                if (gems ? !Gems(-L(Get(m, "gems")), ev) : !Gold(-L(Get(m, "gold")), ev)) { Refuse(ev, "cannot pay the trade"); return; }
                m["count"] = L(m["count"]) - 1;
                AddItem(uid, q, 1, ev);
                var item = Item(uid, true);
                item["traded"] = L(Get(item, "traded")) + 1;
            });
            Register("TradeFulfill", (c, ev) =>
            {
                string uid = S(Get(c, "itemUid"));
                long q = L(Get(c, "itemQuality")), used = Get(c, "usedItemQuality") != null ? L(c["usedItemQuality"]) : q;
                var m = Market(false).FirstOrDefault(x => S(Get(x, "type")) == "request" && S(Get(x, "itemUid")) == uid && L(Get(x, "quality")) <= used && S(Get(x, "userId")) != S(Get(User, "id")));
                if (m == null) { ev.Add(Ev("TradeAlreadyGoneEvent", D("isMyTrade", false))); return; }
                if (!AddItem(uid, used, -1, ev)) { Refuse(ev, "item not in inventory"); return; }
                var item = Item(uid, false);
                item["traded"] = L(Get(item, "traded")) + 1;
                m["count"] = L(m["count"]) - 1;
                Gold(L(Get(m, "gold")), ev);
            });
            Register("CityTradeFulfill", (c, ev) =>
            {
                var m = Market(true).FirstOrDefault(x => S(Get(x, "tradeKey")) == S(Get(c, "tradeKey")) && S(Get(x, "userId")) != S(Get(User, "id")));
                if (m == null) { ev.Add(Ev("TradeAlreadyGoneEvent", D("isMyTrade", false))); return; }
                string uid = S(Get(c, "itemUid")) ?? S(Get(m, "itemUid"));
                if (!AddItem(uid, L(Get(c, "usedItemQuality")), -1, ev)) { Refuse(ev, "item not in inventory"); return; }
                m["count"] = L(m["count"]) - 1;
                // the city hears of it: a notification its members keep (UpdateNotificationsEvent)
                var note = D("name", (S(Get(User, "playername")) ?? "") + "#" + S(Get(User, "id")), "type", "city_trade_fulfill", "score", Now, "data", D());
                var city = City(S(Get(User, "city")));
                if (city != null) List(city, "notifications").Add(note);
                ev.Add(Ev("UpdateNotificationsEvent", D("notifications", new List<object> { note })));
            });

            // ---- rankings, other players, visits
            Register("GetRankings", (c, ev) =>
            {
                // ranking "Rankings:Users:<Networth|Master|Designer|Honor>" or "Rankings:Cities:<Networth|Fame>"
                string ranking = S(Get(c, "ranking")) ?? "";
                string what = ranking.Split(':').Last();
                bool cities = ranking.Contains(":Cities:");
                string me = cities ? S(Get(User, "city")) : S(Get(User, "id"));
                var all = (cities
                    ? Cities().Select(x => new { name = S(Get(x, "name")) ?? "", id = S(Get(x, "_id")), score = what == "Fame" ? L(Get(x, "fame")) : Obj(x, "investments").Values.Sum(v => L(v)) })
                    : Players().Where(p => S(Get(p, "id")) != S(Get(User, "id"))).Concat(new[] { UserAsPlayer() })
                        .Select(p => new { name = S(Get(p, "playername")) ?? "", id = S(Get(p, "id")), score = UserScore(p, what) }))
                    .OrderByDescending(x => x.score).ToList();
                int from = B(Get(c, "nearby")) ? Math.Max(0, all.FindIndex(x => x.id == me)) : (int)Math.Max(0, L(Get(c, "rank")) - 1);
                from = from / 100 * 100;
                var ranks = all.Skip(from).Take(100).Select((x, i) => (object)D("name", x.name, "rank", (long)(from + i + 1), "score", x.score)).ToList();
                ev.Add(Ev("GetRankingsEvent", D("ranks", ranks.Count > 0 ? ranks : null)));
            });
            Register("GetPvPRanks", (c, ev) =>
            {
                var users = Players().Where(p => S(Get(p, "id")) != S(Get(User, "id"))).Concat(new[] { UserAsPlayer() }).OrderByDescending(p => L(Get(p, "pvpElo"))).Take(100)
                    .Select(p => (object)D("id", S(Get(p, "id")) ?? "", "name", S(Get(p, "name")) ?? "", "playername", S(Get(p, "playername")) ?? "",
                        "level", L(Get(p, "level")), "city", S(Get(City(S(Get(p, "city"))), "name")) ?? "")).ToList();
                ev.Add(Ev("GetPvPRanksEvent", D("users", users)));
            });
            Register("GetUserInfo", (c, ev) =>
            {
                var p = Player(S(Get(c, "playername")));
                // the event's own keys, and the member's (RankingsControl / ChatPlayerControl read the whole data as a WorldMember)
                var info = p != null ? Member(p) : new Dictionary<string, object>();
                if (p != null) info["cityName"] = S(Get(City(S(Get(p, "city"))), "name")) ?? "";
                info["_id"] = S(Get(p, "id")) ?? "";
                info["signin"] = S(Get(p, "signin")) ?? "";
                info["signout"] = S(Get(p, "signout")) ?? "";
                info["achStats"] = Get(p, "achStats") ?? new Dictionary<string, object>();
                info["shopkeeper"] = Get(p, "shopkeeper") ?? new Dictionary<string, object>();
                ev.Add(Ev("GetUserInfoEvent", info));
            });
            Register("VisitUser", (c, ev) =>
            {
                var p = Player(S(Get(c, "playername")));
                if (p == null) { ev.Add(Ev("UpdateVisitingUser", D("isArchived", true))); return; }
                // the visited shop: every key the user has (lists and objects empty, scalars zero), then the player's own (its "shop": modules, level, customizations)
                var data = new Dictionary<string, object>();
                foreach (var kv in User)
                    data[kv.Key] = kv.Value is List<object> ? new List<object>() : kv.Value is Dictionary<string, object> ? new Dictionary<string, object>()
                        : kv.Value is string ? "" : kv.Value is bool ? (object)false : kv.Value is double ? (object)0.0 : 0L;
                foreach (var kv in Member(p)) data[kv.Key] = kv.Value;
                var shown = Get(p, "shop") as Dictionary<string, object>;
                if (shown != null) foreach (var kv in Copy(shown)) data[kv.Key] = kv.Value;
                data["isArchived"] = B(Get(p, "archived"));
                ev.Add(Ev("UpdateVisitingUser", data));
            });
        }

        /// <summary>A player's score in a users ranking: its "ranks" entry, else its achievement stats (nw, mast, apls) or PvP elo.</summary>
        static long UserScore(Dictionary<string, object> p, string what)
        {
            object v = Get(Obj(p, "ranks"), what);
            if (v != null) return L(v);
            var ach = Obj(p, "achStats");
            switch (what)
            {
                case "Networth": return L(Get(ach, "nw"));
                case "Master": return L(Get(ach, "mast"));
                case "Designer": return L(Get(ach, "apls"));
                case "Honor": return L(Get(p, "pvpElo"));
                default: return L(Get(p, "xp"));
            }
        }

        static bool TradeTypeMatches(Dictionary<string, object> m, Dictionary<string, object> c)
        {
            string want = S(Get(c, "tradeType"));
            return string.IsNullOrEmpty(want) || want.StartsWith(S(Get(m, "type")) ?? "?");
        }

        static void EmptyTrade(Dictionary<string, object> t)
        {
            t["data"] = D("type", "", "userName", "", "userId", "", "uid", "", "gold", 0L, "oGold", 0L, "gems", 0L, "oGems", 0L, "quality", 0L, "quantity", 0L);
            t["creation"] = 0L;
            t["hasSold"] = false;
        }

        void MayorSets(string key, object value, List<object> ev)
        {
            var city = City(S(Get(User, "city")));
            if (city == null || !IsMayor()) { Refuse(ev, "not the mayor"); return; }
            city[key] = value;
            ev.Add(Ev("UpdateCityEvent", D(key, value)));
        }
    }
}
