// Game server stand-in: commands of heroes (recruit, equip, repair, cooldowns), quests, workers and PvP.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public partial class Server
    {
        void RegisterHeroes()
        {
            // ---- heroes
            Register("RecruitHero", (c, ev) =>
            {
                string uid = S(Get(c, "hero"));
                var hero = Hero(uid);
                if (hero != null && !B(Get(hero, "locked"))) { Refuse(ev, "hero already recruited"); return; }
                if (!Gold(-HeroCost(uid), ev)) { Refuse(ev, "not enough gold"); return; }
                if (hero == null)
                {
                    hero = D("uid", uid, "level", 1L, "xp", 0L, "served", 0L, "story", 0L, "pvpPwr", 1L, "questAt", 0L, "inj", false);
                    foreach (string k in EquipKeys) { hero[k] = new Dictionary<string, object>(); hero["p_" + k] = new Dictionary<string, object>(); }
                    List(User, "customers").Add(hero);
                }
                hero["locked"] = false;
                ev.Add(Ev("HeroUpdateEvent", D("uid", uid, "locked", false, "level", L(Get(hero, "level")), "xp", L(Get(hero, "xp")))));
                SendModifier(ev);
            });
            Register("EquipHero", (c, ev) => Equip(c, "", ev));
            Register("EquipPvpHero", (c, ev) => Equip(c, "p_", ev));
            Register("UnequipHero", (c, ev) => Unequip(S(Get(c, "hero")), EquipKey(S(Get(c, "equip"))), "", ev));
            Register("UnequipPvpHero", (c, ev) => Unequip(S(Get(c, "hero")), EquipKey(S(Get(c, "equip"))), "p_", ev));
            Register("UnequipHeroes", (c, ev) =>
            {
                foreach (Dictionary<string, object> d in List(c, "heroes").OfType<Dictionary<string, object>>())
                    Unequip(S(Get(d, "hero")), EquipKey(S(Get(d, "equip"))), "", ev);
            });
            Register("EquipPvpHeroCopyAllSlots", (c, ev) =>
            {
                var hero = Hero(S(Get(c, "hero")));
                if (hero == null) { Refuse(ev, "no such hero"); return; }
                var changes = D("uid", S(hero["uid"]));
                foreach (string k in EquipKeys) changes["p_" + k] = CopyEquip(hero, k);
                ev.Add(Ev("HeroUpdateEvent", changes));
            });
            Register("EquipPvpHeroCopySlot", (c, ev) =>
            {
                var hero = Hero(S(Get(c, "hero")));
                string k = EquipKey(S(Get(c, "equip")));
                if (hero == null || k == null) { Refuse(ev, "no such hero or equipment"); return; }
                ev.Add(Ev("HeroUpdateEvent", D("uid", S(hero["uid"]), "p_" + k, CopyEquip(hero, k))));
            });
            Register("RepairItem", (c, ev) => Repair(c, ev));
            Register("RepairItems", (c, ev) =>
            {
                foreach (Dictionary<string, object> d in List(c, "items").OfType<Dictionary<string, object>>()) Repair(d, ev);
            });
            Register("ResetHeroCooldown", (c, ev) =>
            {
                var hero = Hero(S(Get(c, "customer")));
                if (hero == null) { Refuse(ev, "no such hero"); return; }
                if (!Gems(-L(Get(c, "gemsPrediction")), ev)) { Refuse(ev, "not enough gems"); return; }
                hero["questAt"] = 0L;
                hero["inj"] = false;
                ev.Add(Ev("HeroUpdateEvent", D("uid", S(hero["uid"]), "questAt", 0L, "inj", false, "secondsToQuest", 0L)));
            });
            Register("ResetAllHeroesCooldown", (c, ev) =>
            {
                var quest = Find(List(User, "quests"), "index", L(Get(c, "quest")));
                if (quest == null) { Refuse(ev, "no such quest"); return; }
                if (!Gems(-L(Get(c, "gemsPrediction")), ev)) { Refuse(ev, "not enough gems"); return; }
                foreach (string uid in List(quest, "party").Select(S))
                {
                    var hero = Hero(uid);
                    if (hero == null) continue;
                    hero["questAt"] = 0L;
                    hero["inj"] = false;
                    ev.Add(Ev("HeroUpdateEvent", D("uid", uid, "questAt", 0L, "inj", false, "secondsToQuest", 0L)));
                }
            });
            Register("PvpSetHeroPower", (c, ev) =>
            {
                var hero = Hero(S(Get(c, "hero")));
                if (hero == null) { Refuse(ev, "no such hero"); return; }
                hero["pvpPwr"] = L(Get(c, "power"));
                ev.Add(Ev("HeroUpdateEvent", D("uid", S(hero["uid"]), "pvpPwr", L(hero["pvpPwr"]))));
            });

            // ---- quests. Their start has no sender in the first commit; StartQuest {quest, uid, party:[hero uids]} is the stand-in's offer.
            Register("StartQuest", (c, ev) =>
            {
                var quest = Find(List(User, "quests"), "index", L(Get(c, "quest")));
                var party = List(c, "party").Select(S).ToList();
                if (quest == null || B(Get(quest, "locked")) || !string.IsNullOrEmpty(S(Get(quest, "uid"))) || party.Count == 0 || party.Any(h => Hero(h) == null)) { Refuse(ev, "cannot start the quest"); return; }
                string uid = S(Get(c, "uid")) ?? "";
                long now = Now, end = now + QuestTimeMs(uid);
                quest["uid"] = uid;
                quest["type"] = S(Get(c, "type")) ?? "adventure";
                quest["boss"] = B(Get(c, "isBoss"));
                quest["state"] = "";
                quest["begin"] = now;
                quest["end"] = end;
                quest["party"] = party.Cast<object>().ToList();
                quest["status"] = new List<object>();
                foreach (string h in party)
                {
                    Hero(h)["questAt"] = end;
                    ev.Add(Ev("HeroUpdateEvent", D("uid", h, "questAt", end, "secondsToQuest", Remaining(end))));
                }
                ev.Add(Ev("QuestUpdateEvent", QuestState(quest)));
            });
            Register("CompleteQuest", (c, ev) =>
            {
                var quest = Find(List(User, "quests"), "index", L(Get(c, "quest")));
                if (quest == null || L(Get(quest, "end")) > Now || string.IsNullOrEmpty(S(Get(quest, "uid")))) { Refuse(ev, "quest not finished"); return; }
                EndQuest(quest, ev);
            });
            Register("FinishQuest", (c, ev) =>
            {
                var quest = Find(List(User, "quests"), "index", L(Get(c, "quest")));
                if (quest == null || string.IsNullOrEmpty(S(Get(quest, "uid")))) { Refuse(ev, "no quest running"); return; }
                if (!Gems(-L(Get(c, "gemsPrediction")), ev)) { Refuse(ev, "not enough gems"); return; }
                quest["end"] = Now;
                EndQuest(quest, ev);
            });
            Register("AcknowledgeQuest", (c, ev) =>
            {
                var quest = Find(List(User, "quests"), "index", L(Get(c, "quest")));
                if (quest == null || S(Get(quest, "state")) != "done") { Refuse(ev, "quest not done"); return; }
                // a hero's first loot is his; a second one (an adventure's extra roll) only where it was drawn (s)
                foreach (Dictionary<string, object> st in List(quest, "status").OfType<Dictionary<string, object>>())
                    foreach (Dictionary<string, object> loot in List(st, "l").OfType<Dictionary<string, object>>().Where((l, i) => i == 0 || B(Get(l, "s"))))
                        if (L(Get(loot, "a")) > 0) Give(S(Get(loot, "t")) ?? "item", S(Get(loot, "u")), L(Get(loot, "a")), L(Get(loot, "q")), ev);
                foreach (string uid in List(quest, "party").Select(S))
                {
                    var hero = Hero(uid);
                    if (hero == null) continue;
                    long xp = L(Get(hero, "xp")) + QuestXp(S(Get(quest, "uid"))), level = Math.Max(1, L(Get(hero, "level")));
                    while (xp >= HeroXpForLevel(level)) { xp -= HeroXpForLevel(level); level++; }
                    hero["xp"] = xp;
                    hero["level"] = level;
                    ev.Add(Ev("HeroUpdateEvent", D("uid", uid, "xp", xp, "level", level)));
                }
                // the slot is free (null, as the starting user's free slots: User.FindFreeQuest); the client frees its own
                // quest when its result closes (QuestResultControl: Quest.Reset), so no QuestUpdateEvent comes after it
                quest["uid"] = null;
                quest["type"] = null;
                quest["state"] = null;
                quest["begin"] = 0L;
                quest["end"] = 0L;
                quest["party"] = new List<object>();
                quest["status"] = new List<object>();
            });

            // ---- workers
            Register("HireWorker", (c, ev) =>
            {
                string uid = S(Get(c, "worker"));
                var employees = List(User, "employees").OfType<Dictionary<string, object>>().OrderBy(e => L(Get(e, "index")));
                var free = employees.FirstOrDefault(e => !B(Get(e, "locked")) && string.IsNullOrEmpty(S(Get(e, "uid"))));
                if (free == null || employees.Any(e => S(Get(e, "uid")) == uid)) { Refuse(ev, "no free employee slot"); return; }
                if (!Gold(-WorkerCost(uid), ev)) { Refuse(ev, "not enough gold"); return; }
                var worker = Find(List(User, "workers"), "uid", uid);
                if (worker == null)
                {
                    worker = D("uid", uid, "level", 1L, "xp", 0L, "free", 0L, "earned", 0L, "pack", false);
                    List(User, "workers").Add(worker);
                }
                free["uid"] = uid;
                ev.Add(Ev("WorkerUpdateEvent", Copy(worker)));
                ev.Add(Ev("EmployeeUpdateEvent", D("index", L(free["index"]), "uid", uid, "locked", false, "endsAt", L(Get(free, "endsAt")))));
                SendModifier(ev);
            });
            Register("FireEmployee", (c, ev) =>
            {
                var e = Find(List(User, "employees"), "uid", Get(c, "worker"));
                if (e == null) { Refuse(ev, "no such employee"); return; }
                e["uid"] = null; // an empty slot (as the starting user's)
                ev.Add(Ev("EmployeeUpdateEvent", D("index", L(e["index"]), "uid", null)));
            });
            Register("SetWorkerDisciplines", (c, ev) =>
            {
                var worker = Find(List(User, "workers"), "uid", Get(c, "worker"));
                if (worker == null) { Refuse(ev, "no such worker"); return; }
                var d = Obj(c, "disciplines");
                long spent = d.Sum(kv => Math.Max(0, L(kv.Value) - L(Get(worker, kv.Key))));
                if (spent > L(Get(worker, "free"))) { Refuse(ev, "not enough free points"); return; }
                foreach (var kv in d) worker[kv.Key] = Math.Max(L(Get(worker, kv.Key)), L(kv.Value));
                worker["free"] = L(Get(worker, "free")) - spent;
                ev.Add(Ev("WorkerUpdateEvent", Copy(worker)));
            });
            Register("ResetWorkerDisciplines", (c, ev) =>
            {
                var worker = Find(List(User, "workers"), "uid", Get(c, "worker"));
                if (worker == null) { Refuse(ev, "no such worker"); return; }
                if (!Pay(c, WorkerCost(S(worker["uid"])), ev)) { Refuse(ev, "cannot pay the reset"); return; }
                long back = 0;
                foreach (string k in Disciplines) { back += L(Get(worker, k)); worker[k] = 0L; }
                worker["free"] = L(Get(worker, "free")) + back;
                ev.Add(Ev("WorkerUpdateEvent", Copy(worker)));
            });

            // ---- PvP
            Register("PvpFindTarget", (c, ev) =>
            {
                bool casual = B(Get(c, "isCasual"));
                var others = Players().Where(p => S(Get(p, "id")) != S(Get(User, "id"))).ToList();
                if (others.Count == 0) { Refuse(ev, "nobody to fight"); return; }
                var p0 = others[random.Next(others.Count)];
                var target = D("id", S(Get(p0, "id")) ?? "", "name", S(Get(p0, "name")) ?? "", "playerName", S(Get(p0, "playername")) ?? "",
                    "level", L(Get(p0, "level")), "pvpTeam", List(p0, "pvpTeam"), "city", S(Get(p0, "cityName")) ?? "",
                    "emblem", L(Get(p0, "emblem")), "pvpElo", L(Get(p0, "pvpElo")), "pvpRank", L(Get(p0, "pvpRank")));
                string key = casual ? "pvpTrgtC" : "pvpTrgt";
                User[key] = target;
                User["pvpSrch"] = L(Get(User, "pvpSrch")) + 1;
                ev.Add(Ev("UpdateUserEvent", D(key, target, "pvpSrch", L(User["pvpSrch"]))));
            });
            Register("PvpAttackTarget", (c, ev) =>
            {
                bool casual = B(Get(c, "isCasual"));
                var target = Get(User, casual ? "pvpTrgtC" : "pvpTrgt") as Dictionary<string, object>;
                if (target == null || string.IsNullOrEmpty(S(Get(target, "id")))) { Refuse(ev, "no target"); return; }
                // a plain battle log: slot by slot, the attacker wins its duel when its power (level + PvP power) beats the defender's
                var mine = List(User, "pvpTeam").OfType<Dictionary<string, object>>().OrderBy(m => L(Get(m, "index"))).Select(m => Hero(S(Get(m, "uid")))).ToList();
                var theirs = List(target, "pvpTeam").OfType<Dictionary<string, object>>().ToList();
                var log = new List<object> { D("event", "BeginEvent", "data", D()) };
                int duels = Math.Min(mine.Count, theirs.Count), wins = 0;
                for (int i = 0; i < duels; i++)
                {
                    long att = L(Get(mine[i], "level")) + L(Get(mine[i], "pvpPwr")), def = L(Get(theirs[i], "level")) + L(Get(theirs[i], "pvpPwr"));
                    if (att > def) wins++;
                    log.Add(D("event", "PrepareAttackEvent", "data", D("index", (long)i)));
                    log.Add(D("event", "AttackEvent", "data", D("index", (long)i, "success", att > def)));
                }
                bool won = wins * 2 > duels;
                long delta = casual ? 0 : (won ? 10 : -10);
                long elo = Math.Max(0, L(Get(User, "pvpElo")) + delta);
                User["pvpElo"] = elo;
                User[won ? "pvpWins" : "pvpLosses"] = L(Get(User, won ? "pvpWins" : "pvpLosses")) + 1;
                User["pvpStrk"] = won ? L(Get(User, "pvpStrk")) + 1 : 0L;
                log.Add(D("event", "EndEvent", "data", D("winner", won ? 0L : 1L)));
                log.Add(D("event", "fightOver", "data", D("winner", won ? 0L : 1L)));
                ev.Add(Ev("PvpAttackResultEvent", D("events", log, "eloDelta", delta)));
                ev.Add(Ev("PvpEloChangeEvent", D("elo", elo, "wins", L(Get(User, "pvpWins")), "losses", L(Get(User, "pvpLosses")), "delta", delta)));
                // a ranked loss takes one of the run's lives (the result popup counts it from the lives before the fight: PvPResultPopupControl)
                if (!casual && !won)
                {
                    User["pvpLives"] = Math.Max(0, L(Get(User, "pvpLives")) - 1);
                    ev.Add(Ev("UpdateUserEvent", D("pvpLives", L(User["pvpLives"]))));
                }
                // a ranked win counts towards the arena's bag: at pvpArenaBagWins times the bags won plus one (the client's
                // PvPBagsToWin) the bag of the honour level is given and the count starts again (pvpBag 0: PvPRewardProgressControl)
                if (!casual && won)
                {
                    long bag = L(Get(User, "pvpBag")) + 1, bagsWon = L(Get(User, "pvpBagsWon"));
                    if (bag >= Constant("pvpArenaBagWins", 5) * (bagsWon + 1)) { AddItem(S(Get(PvpLevel(), "bag")), 0, 1, ev); bag = 0; bagsWon++; }
                    User["pvpBag"] = bag;
                    User["pvpBagsWon"] = bagsWon;
                    ev.Add(Ev("UpdateUserEvent", D("pvpBag", bag, "pvpBagsWon", bagsWon)));
                }
            });
            Register("PvpPurchaseRun", (c, ev) =>
            {
                // a run costs the runCost gems of the player's honour level
                if (!Gems(-L(Get(PvpLevel(), "runCost")), ev)) { Refuse(ev, "not enough gems"); return; }
                User["pvpRuns"] = L(Get(User, "pvpRuns")) + 1;
                User["pvpLives"] = Math.Max(L(Get(User, "pvpLives")), 3L);
                ev.Add(Ev("UpdateUserEvent", D("pvpRuns", L(User["pvpRuns"]), "pvpLives", L(User["pvpLives"]))));
            });
            Register("PvpSeenChanges", (c, ev) => { User["pvpWins"] = 0L; User["pvpLosses"] = 0L; });
            Register("PvpSetTeam", (c, ev) =>
            {
                var team = new List<object>();
                long i = 0;
                foreach (var uid in List(c, "team")) team.Add(D("index", i++, "uid", S(uid) ?? ""));
                User["pvpTeam"] = team;
            });
        }

        /// <summary>The player's honour level: the last pvpEloLevels row at or under the honour (User.GetPvpRankByElo).</summary>
        Dictionary<string, object> PvpLevel()
        {
            var levels = (Get(facts, "pvpEloLevels") as List<object> ?? new List<object>()).OfType<Dictionary<string, object>>().ToList();
            return levels.LastOrDefault(r => L(Get(r, "elo")) <= L(Get(User, "pvpElo"))) ?? levels.FirstOrDefault();
        }

        /// <summary>Once a second (VisitorsTick): a season of the world (world.json "pvpSeason": {season, end in ms}) whose end
        /// has passed ends; the next one ends on the first of the month after (the client's rule: PvPRankingControl). A user
        /// still in an ended season gets its end: an honour above the season's reset honour goes back to it (pvpSeasonResetElo),
        /// sent as PvpSeasonEndEvent.</summary>
        void PvpSeasonTick()
        {
            var season = Get(World, "pvpSeason") as Dictionary<string, object>;
            if (season == null) return;
            long end = L(Get(season, "end"));
            if (end > 0 && end <= Now)
            {
                var next = DateTimeOffset.FromUnixTimeMilliseconds(Now).UtcDateTime;
                season["season"] = L(Get(season, "season")) + 1;
                season["end"] = new DateTimeOffset(next.Year, next.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1).ToUnixTimeMilliseconds();
            }
            if (L(Get(User, "pvpSeason")) >= L(Get(season, "season"))) return;
            long elo = Math.Min(L(Get(User, "pvpElo")), Constant("pvpSeasonResetElo", 1000));
            User["pvpElo"] = elo;
            User["pvpSeason"] = L(Get(season, "season"));
            Push("PvpSeasonEndEvent", D("elo", elo, "season", L(User["pvpSeason"])));
        }

        static readonly string[] Disciplines = { "metalworking", "woodworking", "textileworking", "alchemy", "channeling", "weaponcrafting",
            "armormaking", "craftsmanship", "jewelry", "enchanting", "tinkering", "mastery" };

        void Equip(Dictionary<string, object> c, string prefix, List<object> ev)
        {
            var hero = Hero(S(Get(c, "hero")));
            string item = S(Get(c, "item"));
            long q = L(Get(c, "quality"));
            string k = EquipKey(ItemType(item)) ?? EquipKey(S(Get(c, "equip")));
            if (k == null && hero != null) k = EquipKeys.FirstOrDefault(x => string.IsNullOrEmpty(S(Get(Obj(hero, prefix + x), "u"))));
            if (hero == null || k == null) { Refuse(ev, "no such hero or equipment slot"); return; }
            if (!AddItem(item, q, -1, ev)) { Refuse(ev, "item not in inventory"); return; }
            Unequip(S(hero["uid"]), k, prefix, ev, false);
            hero[prefix + k] = D("u", item, "q", q, "b", false, "c", false);
            ev.Add(Ev("HeroUpdateEvent", D("uid", S(hero["uid"]), prefix + k, Copy((Dictionary<string, object>)hero[prefix + k]))));
        }

        void Unequip(string heroUid, string k, string prefix, List<object> ev, bool send = true)
        {
            var hero = Hero(heroUid);
            if (hero == null || k == null) { if (send) Refuse(ev, "no such hero or equipment slot"); return; }
            var eq = Obj(hero, prefix + k);
            string item = S(Get(eq, "u"));
            if (!string.IsNullOrEmpty(item) && !B(Get(eq, "c"))) AddItem(item, L(Get(eq, "q")), 1, ev);
            hero[prefix + k] = new Dictionary<string, object>();
            if (send) ev.Add(Ev("HeroUpdateEvent", D("uid", heroUid, prefix + k, new Dictionary<string, object>())));
        }

        Dictionary<string, object> CopyEquip(Dictionary<string, object> hero, string k)
        {
            var eq = Obj(hero, k);
            var copy = string.IsNullOrEmpty(S(Get(eq, "u"))) ? new Dictionary<string, object>()
                : D("u", S(eq["u"]), "q", L(Get(eq, "q")), "b", false, "c", true);
            hero["p_" + k] = copy;
            return Copy(copy);
        }

        void Repair(Dictionary<string, object> c, List<object> ev)
        {
            var hero = Hero(S(Get(c, "hero")));
            string k = EquipKey(S(Get(c, "equip")));
            if (hero == null || k == null) { Refuse(ev, "no such hero or equipment slot"); return; }
            var eq = Obj(hero, k);
            long gems = L(Get(c, "gemsPrediction"));
            if (gems > 0 ? !Gems(-gems, ev) : !Gold(-RepairCost(S(Get(eq, "u"))), ev)) { Refuse(ev, "cannot pay the repair"); return; }
            eq["b"] = false;
            ev.Add(Ev("HeroUpdateEvent", D("uid", S(hero["uid"]), k, Copy(eq))));
        }

        static Dictionary<string, object> QuestState(Dictionary<string, object> quest)
        {
            var d = Copy(quest);
            d["index"] = L(Get(quest, "index"));
            d["secondsCompletedIn"] = Remaining(L(Get(quest, "end")));
            return d;
        }

        void EndQuest(Dictionary<string, object> quest, List<object> ev)
        {
            // a story quest done (its first end; the stand-in's questers all come back alive) advances its leader's story: the result reads the story just done
            bool first = S(Get(quest, "state")) != "done";
            var leader = S(Get(quest, "type")) == "story" && first ? Hero(List(quest, "party").Select(S).FirstOrDefault()) : null;
            if (leader != null)
            {
                leader["story"] = L(Get(leader, "story")) + 1;
                ev.Add(Ev("HeroUpdateEvent", D("uid", S(leader["uid"]), "story", L(leader["story"]))));
            }
            quest["state"] = "done";
            var status = new List<object>();
            foreach (string uid in List(quest, "party").Select(S))
            {
                // back from the quest, a hero rests as long as the quest takes
                var hero = Hero(uid);
                if (hero != null)
                {
                    long rest = Now + QuestTimeMs(S(Get(quest, "uid")) ?? "");
                    hero["questAt"] = rest;
                    ev.Add(Ev("HeroUpdateEvent", D("uid", uid, "questAt", rest, "secondsToQuest", Remaining(rest))));
                }
                // the equipment a hero took on the quest comes back broken (its status flag and the hero's item)
                var st = D("liv", true, "us", false, "x", QuestXp(S(Get(quest, "uid"))), "l", new List<object>());
                var broken = D("uid", uid);
                foreach (string k in EquipKeys)
                {
                    var eq = hero != null ? Obj(hero, k) : null;
                    st[k] = eq != null && !string.IsNullOrEmpty(S(Get(eq, "u")));
                    if (!(bool)st[k]) continue;
                    eq["b"] = true;
                    broken[k] = Copy(eq);
                }
                if (broken.Count > 1) ev.Add(Ev("HeroUpdateEvent", broken));
                status.Add(st);
            }
            // an adventure: each hero back alive finds its reward item, as many as the row's q<boss> range ("1-2") of the
            // adventure's status allows (StaticData.BuildQuestAdventureRewards); an extra roll of the same, drawn for one of them
            var adventure = Row("adventures", S(Get(quest, "uid")));
            if (adventure != null)
            {
                var adv = Find(List(User, "advStatuses"), "uid", S(Get(quest, "uid")));
                long boss = L(Get(adv, "boss"));
                var range = (S(Get(adventure, "q" + boss)) ?? "0-0").Split('-');
                long min = L(range[0]), max = range.Length > 1 ? L(range[1]) : min;
                string item = S(Get(adventure, "reward")) ?? "";
                var alive = status.OfType<Dictionary<string, object>>().Where(x => B(Get(x, "liv"))).ToList();
                int drawn = alive.Count > 0 ? random.Next(alive.Count) : -1;
                for (int i = 0; i < alive.Count; i++)
                {
                    List(alive[i], "l").Add(D("t", "item", "u", item, "q", 0L, "a", min + random.Next((int)(max - min + 1)), "s", false));
                    List(alive[i], "l").Add(D("t", "item", "u", item, "q", 0L, "a", min + random.Next((int)(max - min + 1)), "s", i == drawn));
                }
                // won (its first end, a hero back alive): a clear toward the adventure's next boss (AdventureStatus.threshold);
                // the boss fight won raises the boss, and the clears toward the next one start again
                if (first && alive.Count > 0)
                {
                    adv["boss"] = boss + (B(Get(quest, "boss")) ? 1 : 0);
                    adv["clears"] = B(Get(quest, "boss")) ? 0L : L(Get(adv, "clears")) + 1;
                    adv["last"] = Now;
                    ev.Add(Ev("AdventureStatusUpdateEvent", Copy(adv)));
                }
            }
            // the reward of the quest row: "gold:100", "item:chest_wood,1", "recipe:handaxe"
            string reward = S(Get(Row("quests", S(Get(quest, "uid"))), "reward"));
            if (!string.IsNullOrEmpty(reward) && status.Count > 0)
            {
                var parts = reward.Split(new[] { ':' }, 2);
                string t = parts[0], rest = parts.Length > 1 ? parts[1] : "";
                string u = t == "gold" || t == "gems" || t == "xp" ? "" : rest.Split(',')[0];
                long a = t == "gold" || t == "gems" || t == "xp" ? L(rest) : (rest.Contains(",") ? L(rest.Split(',')[1]) : 1);
                List((Dictionary<string, object>)status[0], "l").Add(D("t", t, "u", u, "q", 0L, "a", Math.Max(1, a), "s", false));
            }
            quest["status"] = status;
            ev.Add(Ev("QuestUpdateEvent", QuestState(quest)));
        }
    }
}
