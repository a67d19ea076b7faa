// Game server stand-in: the command table, sign-in, and the helpers the command handlers share.
// Every handler changes the in-memory user/world and adds the events the client reads to its one reply.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GameServer
{
    public partial class Server
    {
        readonly Dictionary<string, Action<Dictionary<string, object>, List<object>>> handlers =
            new Dictionary<string, Action<Dictionary<string, object>, List<object>>>();
        readonly Random random = new Random(1);

        void Register(string name, Action<Dictionary<string, object>, List<object>> handler) { handlers[name] = handler; }

        // ---------------------------------------------------------------- sign-in

        void SignIn(Session s, Dictionary<string, object> cmd, List<object> ev)
        {
            string id = S(Get(cmd, "id")) ?? "";
            var refused = Get(Obj(World, "refused"), id) as Dictionary<string, object>;
            if (refused != null)
            {
                ev.Add(Ev("SignInErrorEvent", D("reason", S(Get(refused, "reason")) ?? "refused", "estimateTime", L(Get(refused, "estimateTime")))));
                return;
            }
            long banned = L(Get(User, "banned"));
            if (banned > 0)
            {
                ev.Add(Ev("SignInErrorEvent", D("reason", "banned", "estimateTime", banned)));
                return;
            }
            s.signedIn = true;
            string deviceId = S(Get(cmd, "deviceId"));
            if (!string.IsNullOrEmpty(deviceId) && string.IsNullOrEmpty(S(Get(User, "deviceId")))) User["deviceId"] = deviceId;
            if (Get(cmd, "lang") != null) Obj(User, "settings")["lang"] = S(cmd["lang"]);
            var ach = Obj(User, "achStats");
            ach["lc"] = L(Get(ach, "lc")) + 1;
            RefreshTimers();
            foreach (Dictionary<string, object> item in List(User, "inventory").OfType<Dictionary<string, object>>()) ItemFacts(item);
            ComputeModifier();
            DailyGoalDay();
            ev.Add(Ev("SignInEvent", D(
                "user", Copy(User),
                "modifier", Modifier,
                "city", UserCity(),
                "secretKey", S(Get(World, "secretKey")) ?? ("local-" + S(Get(User, "id"))),
                "serverVersion", "0.0.00000",
                "serverDevelopment", true)));
            // the day's share of the daily gems comes after the user it is taken from
            DailyGems(ev);
        }

        /// <summary>Recomputes the seconds-from-now keys of the user from the absolute times kept.</summary>
        void RefreshTimers()
        {
            foreach (string key in new[] { "slots", "fusions", "quests" })
                foreach (Dictionary<string, object> slot in List(User, key).OfType<Dictionary<string, object>>())
                    slot["secondsCompletedIn"] = Remaining(L(Get(slot, "end")));
            var mu = Obj(User, "mUpgrade");
            if (!mu.ContainsKey("index")) mu["index"] = -1L;
            mu["secondsCompletedIn"] = Remaining(L(Get(mu, "end")));
            foreach (Dictionary<string, object> res in List(User, "resources").OfType<Dictionary<string, object>>())
                foreach (Dictionary<string, object> bin in List(res, "bins").OfType<Dictionary<string, object>>())
                    bin["secondsNextIn"] = Remaining(L(Get(bin, "end")));
        }

        // ---------------------------------------------------------------- JSON helpers

        public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

        static long Remaining(long endMs) { return endMs > 0 ? Math.Max(0L, (endMs - Now + 999) / 1000) : 0L; }

        public static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static Dictionary<string, object> Ev(string name, Dictionary<string, object> data)
        {
            return D("event", name, "data", data ?? new Dictionary<string, object>());
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        static long L(object o)
        {
            if (o == null) return 0;
            if (o is long l) return l;
            if (o is int i) return i;
            if (o is double d) return (long)d;
            if (o is float f) return (long)f;
            if (o is bool b) return b ? 1 : 0;
            long r;
            double dr;
            if (long.TryParse(o.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return r;
            if (double.TryParse(o.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out dr)) return (long)dr;
            return 0;
        }

        static double F(object o)
        {
            if (o is double d) return d;
            if (o is string s) { double r; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : 0; }
            return L(o);
        }

        static string S(object o) { return o == null ? null : o as string ?? Convert.ToString(o, CultureInfo.InvariantCulture); }

        static bool B(object o) { return o is bool b ? b : (o is string s ? s == "true" : L(o) != 0); }

        static List<object> List(Dictionary<string, object> d, string key)
        {
            var l = Get(d, key) as List<object>;
            if (l == null)
            {
                // a list sent as an object keeps its values
                var asObj = Get(d, key) as Dictionary<string, object>;
                l = asObj != null ? asObj.Values.ToList() : new List<object>();
                if (d != null) d[key] = l;
            }
            return l;
        }

        static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            var o = Get(d, key) as Dictionary<string, object>;
            if (o == null)
            {
                o = new Dictionary<string, object>();
                if (d != null) d[key] = o;
            }
            return o;
        }

        static Dictionary<string, object> Find(List<object> list, string key, object value)
        {
            string sv = S(value);
            foreach (var o in list)
            {
                var d = o as Dictionary<string, object>;
                if (d != null && S(Get(d, key)) == sv) return d;
            }
            return null;
        }

        static Dictionary<string, object> Copy(Dictionary<string, object> d)
        {
            var c = new Dictionary<string, object>();
            foreach (var kv in d)
            {
                if (kv.Value is Dictionary<string, object> sub) c[kv.Key] = Copy(sub);
                else if (kv.Value is List<object> l) c[kv.Key] = l.Select(x => x is Dictionary<string, object> xd ? (object)Copy(xd) : x).ToList();
                else c[kv.Key] = kv.Value;
            }
            return c;
        }

        /// <summary>A new id: the prefix and the first number not taken.</summary>
        static string NewId(string prefix, Func<string, bool> taken)
        {
            for (long n = 1; ; n++)
                if (!taken(prefix + n)) return prefix + n;
        }

        // ---------------------------------------------------------------- user changes that send their event

        /// <summary>Gold moves by delta; false (nothing changed) when the user has too little.</summary>
        bool Gold(long delta, List<object> ev)
        {
            long gold = L(Get(User, "gold"));
            if (gold + delta < 0) return false;
            User["gold"] = gold + delta;
            var ach = Obj(User, "achStats");
            if (delta > 0) ach["gold"] = L(Get(ach, "gold")) + delta;
            ev.Add(Ev("GoldChangeEvent", D("gold", gold + delta, "tGold", L(Get(ach, "gold")))));
            return true;
        }

        /// <summary>Gems move by delta; false (nothing changed) when the user has too few.</summary>
        bool Gems(long delta, List<object> ev, string platform = "", string package = "")
        {
            long gems = L(Get(User, "gems"));
            if (gems + delta < 0) return false;
            if (delta == 0) return true;
            User["gems"] = gems + delta;
            ev.Add(Ev("GemsChangeEvent", D("gems", gems + delta, "package", package, "platform", platform)));
            return true;
        }

        /// <summary>Pays gold, or gems (the client's gemsPrediction) when useGems; false when the user cannot.</summary>
        bool Pay(Dictionary<string, object> cmd, long gold, List<object> ev)
        {
            if (B(Get(cmd, "useGems"))) return Gems(-L(Get(cmd, "gemsPrediction")), ev);
            return Gold(-gold, ev);
        }

        void Xp(long delta, List<object> ev)
        {
            if (delta <= 0) return;
            long xp = L(Get(User, "xp")) + delta, level = Math.Max(1, L(Get(User, "level"))), start = level;
            while (level < Constant("maximumFameLevel", long.MaxValue) && xp >= XpForLevel(level)) { xp -= XpForLevel(level); level++; }
            User["xp"] = xp;
            User["level"] = level;
            ev.Add(Ev("XpChangeEvent", D("xp", xp, "level", level, "levelDelta", level - start)));
            // each level reached gives its gems (fameLevels, which the level-up popup shows)
            long gems = 0;
            for (long l = start + 1; l <= level; l++) gems += FameGems(l);
            Gems(gems, ev);
        }

        void Energy(long value, List<object> ev)
        {
            User["energy"] = Math.Max(0, value);
            ev.Add(Ev("EnergyChangeEvent", D("energy", Math.Max(0, value))));
        }

        /// <summary>A command the server cannot carry out: the client's prediction is out of sync.</summary>
        void Refuse(List<object> ev, string why)
        {
            Console.Error.WriteLine("GameServer: refused: " + why);
            ev.Add(Ev("OutOfSyncEvent", D("reason", why)));
        }

        // ---------------------------------------------------------------- inventory

        static string QKey(long quality) { return quality <= 0 ? "q" : "q" + quality; }

        Dictionary<string, object> Item(string uid, bool create)
        {
            var inv = List(User, "inventory");
            var it = Find(inv, "uid", uid);
            if (it == null && create && !string.IsNullOrEmpty(uid))
            {
                it = D("uid", uid, "q", 0L, "crafted", 0L, "canCraft", false, "favorite", false, "disabled", 0L, "lastCraft", 0L);
                ItemFacts(it);
                inv.Add(it);
            }
            return it;
        }

        /// <summary>The item's craft time (ms), base price and resource modifiers (none), which the client reads from the inventory item.</summary>
        void ItemFacts(Dictionary<string, object> item)
        {
            string uid = S(Get(item, "uid"));
            if (L(Get(item, "craftingTime")) <= 0) item["craftingTime"] = CraftTimeMs(uid);
            if (L(Get(item, "price")) <= 0) item["price"] = ItemPrice(uid);
            if (!(Get(item, "modRes") is Dictionary<string, object>)) item["modRes"] = new Dictionary<string, object>();
        }

        /// <summary>Adds delta of the item at this quality; false when there are too few.</summary>
        bool AddItem(string uid, long quality, long delta, List<object> ev)
        {
            bool known = Item(uid, false) != null;
            var it = Item(uid, delta > 0);
            if (it == null) return false;
            string k = QKey(quality);
            long have = L(Get(it, k));
            if (have + delta < 0) return false;
            it[k] = have + delta;
            // the count it changed; an item new to the client comes whole
            if (ev != null) ev.Add(Ev("InventoryChangeEvent", known ? D("uid", uid, k, it[k]) : it));
            return true;
        }

        // ---------------------------------------------------------------- slots of all kinds

        static string ListKey(string kind)
        {
            switch (kind)
            {
                case "item": case "slots": case "slot": return "slots";
                case "fusion": case "fusions": return "fusions";
                case "employees": return "employees";
                case "quests": return "quests";
                case "trades": return "trades";
                default: return kind;
            }
        }

        Dictionary<string, object> Slot(string kind, object index)
        {
            if (kind == "module" || L(index) < 0) return Obj(User, "mUpgrade");
            return Find(List(User, ListKey(kind)), "index", L(index));
        }

        static Dictionary<string, object> SlotState(Dictionary<string, object> slot)
        {
            var d = D("index", L(Get(slot, "index")), "uid", S(Get(slot, "uid")), "type", S(Get(slot, "type")),
                "quality", L(Get(slot, "quality")), "begin", L(Get(slot, "begin")), "end", L(Get(slot, "end")),
                "pausedAt", L(Get(slot, "pausedAt")), "uAuto", B(Get(slot, "uAuto")),
                "secondsCompletedIn", Remaining(L(Get(slot, "end"))),
                "locked", B(Get(slot, "locked")), "premium", B(Get(slot, "premium")));
            if (slot.ContainsKey("fItems")) d["fItems"] = slot["fItems"];
            return d;
        }

        // a free slot has no uid and no type (null), as the client's Slot.IsFree reads it
        static void ClearSlot(Dictionary<string, object> slot)
        {
            slot["uid"] = null;
            slot["type"] = null;
            slot["quality"] = 0L;
            slot["begin"] = 0L;
            slot["end"] = 0L;
            slot["pausedAt"] = 0L;
            slot["uAuto"] = false;
            slot["secondsCompletedIn"] = 0L;
            if (slot.ContainsKey("fItems")) slot["fItems"] = new List<object>();
            slot.Remove("sentDone");
        }

        // ---------------------------------------------------------------- customers (heroes)

        Dictionary<string, object> Hero(string uid) { return Find(List(User, "customers"), "uid", uid); }

        static readonly string[] EquipKeys = { "wp", "bd", "ht", "gv", "bt", "us", "jw" };

        /// <summary>The hero's equipment key for an equip parameter: an equipment key, or an item type (the client's first-letter rule).</summary>
        static string EquipKey(string equip)
        {
            if (string.IsNullOrEmpty(equip)) return null;
            if (EquipKeys.Contains(equip)) return equip;
            switch (equip[0])
            {
                case 'w': return "wp";
                case 'a': return "bd";
                case 'h': return "ht";
                case 'g': return "gv";
                case 'b': return "bt";
                case 'u': return "us";
                case 's': case 'x': return "jw";
                default: return null;
            }
        }
    }
}
