// Game server stand-in: the item/module/slot facts the commands need (costs, times, prices), read from the
// readable static data rows the client's static data is built from (tools/staticdata/staticdata.json, or
// world.json "staticData": path); a plain flat value where a row says nothing. No game balance of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiniJSON;

namespace GameServer
{
    public partial class Server
    {
        Dictionary<string, object> facts = new Dictionary<string, object>();

        void LoadFacts()
        {
            string path = S(Get(World, "staticData"));
            if (path != null && !Path.IsPathRooted(path)) path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(worldFile)), path);
            if (path == null || !File.Exists(path))
            {
                path = null;
                foreach (string start in new[] { Path.GetDirectoryName(Path.GetFullPath(userFile)), AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                    for (string dir = start; dir != null && path == null; dir = Path.GetDirectoryName(dir))
                    {
                        string p = Path.Combine(dir, "tools", "staticdata", "staticdata.json");
                        if (File.Exists(p)) path = p;
                    }
            }
            facts = (path != null ? Json.Deserialize(File.ReadAllText(path)) as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
        }

        Dictionary<string, object> Row(string table, string uid) { return Get(Get(facts, table) as Dictionary<string, object>, uid ?? "") as Dictionary<string, object>; }

        Dictionary<string, object> Level(string table, long index)
        {
            var rows = Get(facts, table) as List<object>;
            return rows != null && index >= 0 && index < rows.Count ? rows[(int)index] as Dictionary<string, object> : null;
        }

        long Constant(string name, long flat) { object v = Get(Get(facts, "constants") as Dictionary<string, object>, name); return v != null ? L(v) : flat; }
        double Ratio(string name, double flat) { object v = Get(Get(facts, "constants") as Dictionary<string, object>, name); return v != null ? F(v) : flat; }

        static readonly HashSet<string> ItemNotResources = new HashSet<string> { "level", "price", "power", "xp", "rare" };

        // ---- items
        long ItemPrice(string item) { return L(Get(Row("items", item), "price") ?? 10L); }
        long CraftXp(string item) { return L(Get(Row("items", item), "xp") ?? 10L); }
        long SellXp(string item) { return CraftXp(item); }
        /// <summary>What a visitor pays for an item (constants surchargeRatio / discountRatio / impatientRatio), as the client's Visitor.GetSellPrice.</summary>
        long VisitorSellPrice(Dictionary<string, object> v)
        {
            double price = ItemPrice(S(Get(v, "reqUid")));
            if (B(Get(v, "isSur"))) price = Math.Round(price * Ratio("surchargeRatio", 1.25), MidpointRounding.AwayFromZero);
            else if (B(Get(v, "isDis"))) price = Math.Round(price * Ratio("discountRatio", 0.5), MidpointRounding.AwayFromZero);
            if (L(Get(v, "leaveAt")) > 0) price = Math.Round(price * Ratio("impatientRatio", 0.5), MidpointRounding.AwayFromZero);
            return (long)price;
        }
        /// <summary>What a seller asks (constants sellerBaseRatio / sellerBargainRatio), as the client's Visitor.GetBuyPrice.</summary>
        long VisitorBuyPrice(Dictionary<string, object> v)
        {
            double price = Math.Floor(ItemPrice(S(Get(v, "reqUid"))) * Ratio("sellerBaseRatio", 0.5));
            for (long i = 0; i < L(Get(v, "bargain")); i++)
                price -= Math.Max(1, price - Math.Round(price * Ratio("sellerBargainRatio", 0.1), MidpointRounding.AwayFromZero));
            return (long)price;
        }
        string ItemType(string item) { return S(Get(Row("items", item), "type")) ?? ""; }

        /// <summary>Craft time in ms: the item's own "craftingTime", else 30 s a level of the item (at least the minimum).</summary>
        long CraftTimeMs(string item)
        {
            object own = Get(Item(item, false), "craftingTime");
            if (own != null && L(own) > 0) return L(own);
            long level = Math.Max(1, L(Get(Row("items", item), "level")));
            return Math.Max(Constant("minimumCraftTimeSeconds", 5), 30 * level) * 1000;
        }

        /// <summary>What crafting one item takes: {"&lt;resource uid&gt;":amount}, the item row's whole-number keys that are no property or discipline.</summary>
        Dictionary<string, object> CraftResources(string item)
        {
            var res = new Dictionary<string, object>();
            var row = Row("items", item);
            if (row == null) return res;
            foreach (var kv in row)
                if ((kv.Value is long) && !ItemNotResources.Contains(kv.Key) && !Disciplines.Contains(kv.Key)
                    && !(kv.Key.Length == 2 && kv.Key[0] == 'l' && char.IsDigit(kv.Key[1])))
                    res[kv.Key] = kv.Value;
            return res;
        }

        // ---- city improvements: the rows by uid
        IEnumerable<KeyValuePair<string, Dictionary<string, object>>> Improvements()
        {
            return (Get(facts, "improvements") as Dictionary<string, object> ?? new Dictionary<string, object>())
                .Where(kv => kv.Value is Dictionary<string, object>).Select(kv => new KeyValuePair<string, Dictionary<string, object>>(kv.Key, (Dictionary<string, object>)kv.Value));
        }

        // ---- modules: the row of that family and level
        Dictionary<string, object> ModuleRow(string family, long level)
        {
            var all = Get(facts, "modules") as Dictionary<string, object>;
            return all == null ? null : all.Values.OfType<Dictionary<string, object>>().FirstOrDefault(m => S(Get(m, "family")) == family && L(Get(m, "level")) == level);
        }
        long ModuleCost(string family, long level) { return L(Get(ModuleRow(family, level), "costGold") ?? 100L); }
        long ModuleTimeMs(string family, long level) { return L(Get(ModuleRow(family, level), "time") ?? 60000L); }

        // ---- slots: the level row of the slot being unlocked
        long SlotCost(string kind, long index)
        {
            string table = kind == "fusions" ? "fusionSlotLevels" : kind == "quests" ? "questSlotLevels" : kind == "employees" ? "employeeSlotLevels"
                : kind == "trades" ? "tradeSlotLevels" : "craftSlotLevels";
            return L(Get(Level(table, index), "gold") ?? 100L);
        }

        /// <summary>The modifier the client reads (what the user owns and what the shop's modules give), computed from the user:
        /// energy/storage capacity, fusion level and appeal from the module rows; owned heroes, workers, adventures; boosts kept.</summary>
        void ComputeModifier()
        {
            long energy = 0, storage = Constant("defaultStorageCapacity", 20), fusion = 0, appeal = 0;
            var resCapacity = new Dictionary<string, long>();
            var resStorage = new Dictionary<string, long>();
            foreach (Dictionary<string, object> m in List(User, "modules").OfType<Dictionary<string, object>>())
            {
                if (B(Get(m, "inLimbo"))) continue;
                var row = ModuleRow(S(Get(m, "family")), Math.Max(1, L(Get(m, "level"))));
                energy += L(Get(row, "energyCapacity"));
                storage += L(Get(row, "storage"));
                fusion = Math.Max(fusion, L(Get(row, "fusionMax")));
                appeal += L(Get(row, "appealScore"));
                string res = S(Get(row, "resource"));
                if (!string.IsNullOrEmpty(res))
                {
                    resCapacity[res] = (resCapacity.TryGetValue(res, out long c) ? c : 0L) + L(Get(row, "capacity"));
                    resStorage[res] = (resStorage.TryGetValue(res, out long st) ? st : 0L) + L(Get(row, "resStorage"));
                }
            }
            // each resource the user holds or whose bins it owns: its capacity and storage from the bins' rows
            foreach (Dictionary<string, object> r in List(User, "resources").OfType<Dictionary<string, object>>())
            {
                string uid = S(Get(r, "uid"));
                if (uid != null && !resCapacity.ContainsKey(uid)) { resCapacity[uid] = 0L; resStorage[uid] = 0L; }
            }
            foreach (var kv in resCapacity)
            {
                Modifier[kv.Key + "_capacity"] = kv.Value;
                Modifier[kv.Key + "_storage"] = resStorage[kv.Key];
            }
            // heroes: every hero the tavern offers (owned or to recruit: Customer.isRecruitable = locked and listed); pvp_hero: the owned ones
            var heroes = List(User, "customers").OfType<Dictionary<string, object>>().Select(h => (object)S(Get(h, "uid"))).ToList();
            var owned = List(User, "customers").OfType<Dictionary<string, object>>().Where(h => !B(Get(h, "locked"))).Select(h => (object)S(Get(h, "uid"))).ToList();
            Modifier["energy_capacity"] = energy > 0 ? energy : Constant("defaultEnergyCapacity", 100);
            Modifier["storage_capacity"] = storage;
            Modifier["fusion_max"] = fusion;
            Modifier["appeal_score"] = appeal;
            Modifier["heroes"] = heroes;
            Modifier["pvp_hero"] = owned;
            Modifier["adventures"] = List(User, "advStatuses").OfType<Dictionary<string, object>>().Select(a => (object)S(Get(a, "uid"))).ToList();
            // each discipline: the points of the employed workers, and the capacity the installed modules give (their row's discipline value)
            var employed = List(User, "employees").OfType<Dictionary<string, object>>().Select(e => S(Get(e, "uid"))).Where(u => !string.IsNullOrEmpty(u)).ToList();
            foreach (string d in Disciplines)
            {
                Modifier[d] = List(User, "workers").OfType<Dictionary<string, object>>().Where(w => employed.Contains(S(Get(w, "uid")))).Sum(w => L(Get(w, d)));
                Modifier[d + "_capacity"] = List(User, "modules").OfType<Dictionary<string, object>>().Where(m => !B(Get(m, "inLimbo")))
                    .Sum(m => L(Get(ModuleRow(S(Get(m, "family")), Math.Max(1, L(Get(m, "level")))), d)));
            }
            foreach (object h in heroes)
                if (!Modifier.ContainsKey("boost." + h)) Modifier["boost." + h] = 0.0;
            // <hero>_max_level: the highest heroMaxLevel of the city improvements reached (amount invested in their family) that list the hero
            // pve_max: the highest raid tier (pveMax) of the improvements reached (the town hall's)
            // workers: those the improvements reached list (Worker.isUnlocked), each up to the highest workerMaxLevel of them
            // <adventure>_max_boss: the highest adventureMaxBoss of the improvements reached that list the adventure
            var invested = Obj(UserCity(), "investments");
            foreach (object h in heroes) Modifier[h + "_max_level"] = 0L;
            Modifier["pve_max"] = 0L;
            var workers = new List<object>();
            foreach (Dictionary<string, object> imp in Improvements().Select(kv => kv.Value))
                if (L(Get(imp, "amount")) <= L(Get(invested, S(Get(imp, "family")) ?? "")))
                {
                    foreach (string h in (S(Get(imp, "hero")) ?? "").Split(',').Where(h => h != ""))
                        Modifier[h + "_max_level"] = Math.Max(L(Get(Modifier, h + "_max_level")), L(Get(imp, "heroMaxLevel")));
                    Modifier["pve_max"] = Math.Max(L(Modifier["pve_max"]), L(Get(imp, "pveMax")));
                    foreach (string a in (S(Get(imp, "adventure")) ?? "").Split(',').Where(a => a != ""))
                        Modifier[a + "_max_boss"] = Math.Max(L(Get(Modifier, a + "_max_boss")), L(Get(imp, "adventureMaxBoss")));
                    foreach (string w in (S(Get(imp, "worker")) ?? "").Split(',').Where(w => w != ""))
                    {
                        if (!workers.Contains(w)) workers.Add(w);
                        Modifier[w + "_max_level"] = Math.Max(L(Get(Modifier, w + "_max_level")), L(Get(imp, "workerMaxLevel")));
                    }
                }
            Modifier["workers"] = workers;
            foreach (string k in new[] { "quest_multiplier", "boost.upgrade", "boost.quest", "boost.operation" })
                if (!Modifier.ContainsKey(k)) Modifier[k] = 0.0;
        }

        /// <summary>Recomputes the modifier and sends it whole (UpdateFullModifierEvent).</summary>
        void SendModifier(List<object> ev)
        {
            ComputeModifier();
            ev.Add(Ev("UpdateFullModifierEvent", Copy(Modifier)));
        }

        long HeroCost(string hero) { return L(Get(Row("customers", hero), "recruit") ?? 100L); }
        long WorkerCost(string worker) { return L(Get(Row("workers", worker), "payBase") ?? 100L); }
        long RepairCost(string item) { return Math.Max(1, ItemPrice(item) / 10); }
        long ShopUpgradeCost(long level) { return L(Get(Level("shopLevels", level), "cost") ?? 100L); }
        long CustomizationCost(string uid) { return L(Get(Row("shopCustomizations", uid), "costGold") ?? 0L); }
        string CustomizationFamily(string uid) { return S(Get(Row("shopCustomizations", uid), "family")) ?? (uid != null && uid.Contains("wall") ? "wall" : "floor"); }
        long BlueprintCost(string uid) { return 1; }
        long MaxEnergy() { return Constant("defaultEnergyCapacity", 100); }
        // xp is the progress within a level; going from level n to n+1 takes fameLevels[n].xp (the client's GetFameLevel(n + 1))
        long XpForLevel(long level) { return L(Get(Level("fameLevels", level), "xp") ?? 1000L * level); }
        long HeroXpForLevel(long level) { return L(Get(Level("heroLevels", level), "xp") ?? 100L * level); }
        // a quest's row, or an adventure's (both have duration and difficulty)
        Dictionary<string, object> QuestRow(string quest) { return Row("quests", quest) ?? Row("adventures", quest); }
        long QuestTimeMs(string quest) { return Math.Max(Constant("minimumQuestTimeSeconds", 10), L(Get(QuestRow(quest), "duration") ?? 60L)) * 1000; }
        long QuestXp(string quest) { return 10L * Math.Max(1, L(Get(QuestRow(quest), "difficulty"))); }
        long FameGems(long level) { return L(Get(Level("fameLevels", level - 1), "gems")); }

        // ---- roulette: the player's level's row (the last for higher levels), as the client's Roulette.LevelData
        Dictionary<string, object> RouletteLevel()
        {
            var rows = Get(facts, "rouletteLevels") as List<object> ?? new List<object>();
            return Level("rouletteLevels", Math.Min(Math.Max(1, L(Get(User, "level"))) - 1, rows.Count - 1));
        }

        /// <summary>A spin's price in gems: the level's priceSpin plus rouletteConsecutivePriceIncrease a consecutive spin (RouletteControl.UpdateButton).</summary>
        long SpinGems()
        {
            return L(Get(RouletteLevel(), "priceSpin") ?? 10L) + L(Get(Obj(User, "roulette"), "cSpins")) * Constant("rouletteConsecutivePriceIncrease", 0);
        }

        /// <summary>The wheel's items {type, uid, qty, qual, w} as the client builds them from the level's row, the streaks reached
        /// and the roulette's seed (Roulette.Items / PrepareItem, RouletteLevelData.BuildItem, RouletteStreaks, PRNG).</summary>
        List<Dictionary<string, object>> RouletteWheel()
        {
            var level = RouletteLevel();
            var r = Obj(User, "roulette");
            // the streaks reached
            long spinQ = 0, itemMinQ = 1, itemMaxQ = 1, itemMinQual = 0, itemMaxQual = 0, siMinQ = 1, siMaxQ = 1, gemsAdd = 0, keyQ = 1, bpfQ = 1;
            float goldMult = 1;
            foreach (Dictionary<string, object> st in (Get(facts, "rouletteStreaks") as List<object> ?? new List<object>()).OfType<Dictionary<string, object>>())
            {
                if (L(Get(st, "streak")) > L(Get(r, "streak"))) break;
                string effect = S(Get(st, "effect")) ?? "";
                var vars = effect.Split('-');
                long min = L(vars[0]), max = vars.Length > 1 ? L(vars[1]) : min;
                switch (S(Get(st, "type")))
                {
                    case "spin_quantity": spinQ = L(effect); break;
                    case "gold_mult": goldMult = (float)F(effect); break;
                    case "item_quantity": itemMinQ = min; itemMaxQ = max; break;
                    case "item_quality": itemMinQual = min; itemMaxQual = max; break;
                    case "si_quantity": siMinQ = min; siMaxQ = max; break;
                    case "gems_add": gemsAdd += L(effect); break;
                    case "key_quantity": keyQ = L(effect); break;
                    case "bpf_quantity": bpfQ = L(effect); break;
                }
            }
            // the items a wheel may hold: rare below 3, by level then uid (StaticData.RouletteItems)
            var all = (Get(facts, "items") as Dictionary<string, object> ?? new Dictionary<string, object>())
                .Where(kv => L(Get(kv.Value as Dictionary<string, object>, "rare")) < 3)
                .Select(kv => new { uid = kv.Key, type = S(Get(kv.Value as Dictionary<string, object>, "type")), level = L(Get(kv.Value as Dictionary<string, object>, "level")) })
                .ToList();
            all.Sort((a, b) => a.level != b.level ? a.level.CompareTo(b.level) : a.uid.CompareTo(b.uid));
            long baseItem = L(Get(level, "item"));
            var prng = new Prng(L(Get(r, "seed")));
            var wheel = new List<Dictionary<string, object>>();
            for (int i = 1; i <= 12; i++)
            {
                string str = S(Get(level, "roulette" + i)) ?? "", name = str;
                float mult = 1;
                long add = 0;
                if (str.IndexOf('*') >= 0) { name = str.Split('*')[0]; mult = (float)F(str.Split('*')[1]); }
                else if (str.IndexOf('-') >= 0) { name = str.Split('-')[0]; add = -L(str.Split('-')[1]); }
                else if (str.IndexOf('+') > 0) { name = str.Split('+')[0]; add = L(str.Split('+')[1]); }
                string uid = null;
                long qty = 0, qual = 0;
                Func<bool, List<string>> range = si => all.Where(x => (x.type == "si") == si && (si || x.type != "ch")
                    && (add >= 0 ? x.level >= baseItem && x.level <= baseItem + add : x.level <= baseItem && x.level >= baseItem + add)).Select(x => x.uid).ToList();
                switch (name)
                {
                    case "gems": qty = L(Get(level, "gems")) + add + gemsAdd; break;
                    case "gold": qty = Convert.ToInt64(L(Get(level, "gold")) * mult * goldMult); break;
                    case "item":
                        var items = range(false);
                        uid = items[(int)prng.NextRange(0, items.Count - 1)];
                        qty = prng.NextRange(itemMinQ, itemMaxQ);
                        qual = prng.NextRange(itemMinQual, itemMaxQual);
                        if (qual == 5) qty = 1;
                        else if (qual == 4) qty = Math.Min(2, qty);
                        break;
                    case "key": uid = S(Get(level, "key")); qty = keyQ; break;
                    case "si":
                        var sigils = range(true);
                        uid = sigils[(int)prng.NextRange(0, sigils.Count - 1)];
                        qty = prng.NextRange(siMinQ, siMaxQ);
                        break;
                    case "spin": qty = add + spinQ; break;
                    case "bpf": qty = add + bpfQ; break;
                    default: continue;
                }
                wheel.Add(D("type", name, "uid", uid, "qty", qty, "qual", qual, "w", L(Get(level, "w" + i))));
            }
            return wheel;
        }

        /// <summary>The client's seeded numbers (its PRNG: Park-Miller), so that the server draws the wheel the client shows.</summary>
        class Prng
        {
            const long Modulus = 2147483647, Multiplier = 16807;
            long seed;
            public Prng(long s) { seed = s % Modulus; if (seed < 0) seed += Modulus; if (seed == 0) seed = 1; }
            public long NextRange(long min, long max)
            {
                if (max <= min) return min;
                seed = seed * Multiplier % Modulus;
                long result = min + (long)((seed - 1) / (double)(Modulus - 1) * (max - min + 1));
                return result > max ? max : result;
            }
        }

        // ---- item mastery: the item row's l<n> is the count of crafts that reaches level n, l<n>B what it unlocks
        long ItemLevelCount(string item, long level) { return L(Get(Row("items", item), "l" + level)); }
        string ItemLevelBonus(string item, long level) { return S(Get(Row("items", item), "l" + level + "B")) ?? ""; }

        /// <summary>A craft's quality: the item's minimum quality, one better with world.json "exceptionalCraftChance" (default 0.1), at most 16.</summary>
        long CraftQuality(string item)
        {
            long quality = L(Get(Item(item, false), "minQuality"));
            object chance = Get(World, "exceptionalCraftChance");
            if (quality < 16 && random.NextDouble() < (chance != null ? F(chance) : 0.1)) quality++;
            return quality;
        }
    }
}
