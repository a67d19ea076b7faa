// Game server stand-in: commands of the shop itself: crafting, inventory, resources, slots, modules,
// shop level and looks, settings and flags, roulette, chests, visitors, bulk orders, receipts, cheats.
using System;
using System.Collections.Generic;
using System.Linq;
using MiniJSON;

namespace GameServer
{
    public partial class Server
    {
        // last item stored from each craft slot (for UpgradeLastStoredItem)
        readonly Dictionary<long, KeyValuePair<string, long>> lastStored = new Dictionary<long, KeyValuePair<string, long>>();

        void RegisterShop()
        {
            // ---- crafting
            Register("CraftItem", (c, ev) =>
            {
                var slot = Slot("slots", Get(c, "slot"));
                string uid = S(Get(c, "object"));
                if (slot == null || B(Get(slot, "locked")) || !string.IsNullOrEmpty(S(Get(slot, "type"))) || string.IsNullOrEmpty(uid)) { Refuse(ev, "craft slot not free"); return; }
                // resources: what is missing is paid with gems (1 a unit) when useGems
                long missing = 0;
                var resources = CraftResources(uid);
                foreach (var kv in resources)
                {
                    var res = Find(List(User, "resources"), "uid", kv.Key);
                    missing += Math.Max(0, L(kv.Value) - L(Get(res, "stored")));
                }
                if (missing > 0 && !B(Get(c, "useGems"))) { Refuse(ev, "not enough resources"); return; }
                if (missing > 0 && !Gems(-missing, ev)) { Refuse(ev, "not enough gems"); return; }
                foreach (var kv in resources)
                {
                    var res = Find(List(User, "resources"), "uid", kv.Key);
                    if (res == null) continue;
                    res["stored"] = Math.Max(0, L(Get(res, "stored")) - L(kv.Value));
                    ev.Add(Ev("ResourceChangeEvent", D("uid", kv.Key, "stored", L(res["stored"]))));
                }
                long now = Now, end = now + CraftTimeMs(uid);
                slot["uid"] = uid;
                slot["type"] = "item";
                slot["quality"] = CraftQuality(uid);
                slot["begin"] = now;
                slot["end"] = end;
                slot["pausedAt"] = 0L;
                slot["uAuto"] = B(Get(c, "useAuto"));
                Item(uid, true)["lastCraft"] = now;
                ev.Add(Ev("SlotCraftEvent", D("index", L(slot["index"]), "type", "item", "uid", uid, "begin", now, "end", end, "secondsCompletedIn", Remaining(end))));
                // the slot's quality, which the client reads from the slot (SlotCraftEvent carries none)
                ev.Add(Ev("SlotUpdateEvent", D("index", L(slot["index"]), "quality", L(slot["quality"]))));
            });
            Register("StoreItem", (c, ev) =>
            {
                var slot = Slot("slots", Get(c, "slot"));
                if (slot == null || S(Get(slot, "type")) != "item" || L(Get(slot, "end")) > Now) { Refuse(ev, "nothing to store"); return; }
                string uid = S(slot["uid"]);
                long quality = L(Get(slot, "quality"));
                var item = Item(uid, true);
                item[QKey(quality)] = L(Get(item, QKey(quality))) + 1;
                item["crafted"] = L(Get(item, "crafted")) + 1;
                item["canCraft"] = true;
                lastStored[L(slot["index"])] = new KeyValuePair<string, long>(uid, quality);
                ClearSlot(slot);
                // the exceptional quality's popup is the client's own (CraftingSlotControl queues its CraftHighQualityEvent)
                ev.Add(Ev("StoreItemEvent", D("inventoryItem", Copy(item))));
                ev.Add(Ev("SlotUpdateEvent", SlotState(slot)));
                ItemLevelUp(item, ev);
                DailyProgress("ci", uid, quality, ev);
                Xp(CraftXp(uid), ev);
            });
            Register("UpgradeLastStoredItem", (c, ev) =>
            {
                KeyValuePair<string, long> last;
                if (!lastStored.TryGetValue(L(Get(c, "slot")), out last)) { Refuse(ev, "nothing stored from this slot"); return; }
                if (!Gems(-L(Get(c, "gemsPrediction")), ev)) { Refuse(ev, "not enough gems"); return; }
                lastStored.Remove(L(Get(c, "slot")));
                AddItem(last.Key, last.Value, -1, ev);
                AddItem(last.Key, last.Value + 1, 1, ev);
            });
            Register("FinishSlotCraft", (c, ev) =>
            {
                string kind = S(Get(c, "kind"));
                var slot = Slot(kind, Get(c, "slot"));
                if (slot == null || string.IsNullOrEmpty(S(Get(slot, "type")))) { Refuse(ev, "slot is empty"); return; }
                if (!Gems(-L(Get(c, "gemsPrediction")), ev)) { Refuse(ev, "not enough gems"); return; }
                // sped up: done now; collecting it is the next command (StoreItem, UpgradeModule, the fusion view)
                slot["end"] = Now;
                slot["pausedAt"] = 0L;
                if (kind == "fusion") { slot["sentDone"] = true; CompleteFusion(slot, ev); }
                else ev.Add(Ev("SlotUpdateEvent", SlotState(slot)));
            });
            Register("CancelSlotCraft", (c, ev) =>
            {
                string kind = S(Get(c, "kind"));
                var slot = Slot(kind, Get(c, "slot"));
                if (slot == null || string.IsNullOrEmpty(S(Get(slot, "type")))) { Refuse(ev, "slot is empty"); return; }
                if (kind == "module")
                {
                    var mod = Find(List(User, "modules"), "id", Get(slot, "uid"));
                    if (mod != null) Gold(ModuleCost(S(Get(mod, "family")), L(Get(mod, "level")) + 1), ev);
                }
                else if (kind == "fusion")
                {
                    foreach (Dictionary<string, object> f in List(slot, "fItems").OfType<Dictionary<string, object>>())
                        AddItem(S(Get(f, "u")), L(Get(f, "q")), 1, ev);
                }
                else
                {
                    // an item's cancel gives back half its resources (the client's cancel popup: slot_cancel with 50; fusions 100)
                    foreach (var kv in CraftResources(S(Get(slot, "uid"))))
                    {
                        var res = Find(List(User, "resources"), "uid", kv.Key);
                        if (res == null) continue;
                        res["stored"] = L(Get(res, "stored")) + L(kv.Value) / 2;
                        ev.Add(Ev("ResourceChangeEvent", D("uid", kv.Key, "stored", L(res["stored"]))));
                    }
                }
                ClearSlot(slot);
                if (kind == "fusion") ev.Add(Ev("UpdateUserEvent", D("fusions", List(User, "fusions").OfType<Dictionary<string, object>>().Select(x => (object)SlotState(x)).ToList())));
                else ev.Add(Ev("SlotUpdateEvent", SlotState(slot)));
            });

            // ---- fusion (its sender, FusionControl, is not in the first commit; these names are the stand-in's offer):
            // StartFusion {slot, items:[{u,q}]} -> StartFusionEvent; done: CompleteFusionEvent (pushed at the end time,
            // or in the FinishSlotCraft reply); CollectFusion {slot} -> InventoryChangeEvent + UpdateUserEvent{fusions}
            Register("StartFusion", (c, ev) =>
            {
                var slot = Slot("fusions", Get(c, "slot"));
                var items = List(c, "items").OfType<Dictionary<string, object>>().ToList();
                if (slot == null || B(Get(slot, "locked")) || !string.IsNullOrEmpty(S(Get(slot, "type"))) || items.Count == 0) { Refuse(ev, "fusion slot not free"); return; }
                foreach (var f in items)
                    if (!AddItem(S(Get(f, "u")), L(Get(f, "q")), -1, ev)) { Refuse(ev, "item not in inventory"); return; }
                long now = Now, end = now + CraftTimeMs(S(Get(items[0], "u")));
                slot["type"] = "fusion";
                slot["uid"] = S(Get(items[0], "u"));
                slot["quality"] = items.Max(f => L(Get(f, "q"))) + 1;
                slot["begin"] = now;
                slot["end"] = end;
                slot["fItems"] = items.Select(f => (object)D("u", S(Get(f, "u")), "q", L(Get(f, "q")))).ToList();
                ev.Add(Ev("StartFusionEvent", D("index", L(slot["index"]), "type", "fusion", "uid", "", "begin", now, "end", end,
                    "secondsCompletedIn", Remaining(end), "fItems", slot["fItems"])));
            });
            Register("CollectFusion", (c, ev) =>
            {
                var slot = Slot("fusions", Get(c, "slot"));
                if (slot == null || S(Get(slot, "type")) != "fusion" || L(Get(slot, "end")) > Now) { Refuse(ev, "fusion not done"); return; }
                AddItem(S(slot["uid"]), L(Get(slot, "quality")), 1, ev);
                ClearSlot(slot);
                ev.Add(Ev("UpdateUserEvent", D("fusions", List(User, "fusions").OfType<Dictionary<string, object>>().Select(x => (object)SlotState(x)).ToList())));
            });

            // ---- inventory
            Register("FavoriteItem", (c, ev) =>
            {
                var it = Item(S(Get(c, "itemUid")), false);
                if (it == null) { Refuse(ev, "no such item"); return; }
                it["favorite"] = B(Get(c, "favorite"));
                ev.Add(Ev("InventoryChangeEvent", it));
            });
            Register("DisableItem", (c, ev) =>
            {
                var it = Item(S(Get(c, "itemUid")), false);
                if (it == null) { Refuse(ev, "no such item"); return; }
                // "disabled": a bit per quality
                long bit = 1L << (int)L(Get(c, "quality"));
                it["disabled"] = B(Get(c, "disable")) ? L(Get(it, "disabled")) | bit : L(Get(it, "disabled")) & ~bit;
                ev.Add(Ev("InventoryChangeEvent", it));
            });
            Register("DeleteInventoryItems", (c, ev) =>
            {
                foreach (Dictionary<string, object> d in List(c, "items").OfType<Dictionary<string, object>>())
                {
                    string uid = S(Get(d, "uid"));
                    long q = L(Get(d, "quality")), n = L(Get(d, "quantity"));
                    var it = Item(uid, false);
                    if (it == null) continue;
                    it[QKey(q)] = Math.Max(0, L(Get(it, QKey(q))) - n);
                    ev.Add(Ev("InventoryChangeEvent", it));
                }
            });
            Register("PurchaseBlueprint", (c, ev) =>
            {
                string uid = S(Get(c, "uid"));
                long cost = BlueprintCost(uid), have = L(Get(User, "bpf"));
                if (have < cost) { Refuse(ev, "not enough blueprint fragments"); return; }
                User["bpf"] = have - cost;
                var item = Item(uid, true);
                item["canCraft"] = true;
                ev.Add(Ev("UpdateUserEvent", D("bpf", have - cost)));
                ev.Add(Ev("UnlockNewRecipeEvent", Copy(item)));
            });
            Register("OpenChest", (c, ev) => OpenLoot(c, ev, "OpenChestEvent"));
            Register("OpenBag", (c, ev) => OpenLoot(c, ev, "OpenBagEvent"));
            Register("GetChestChances", (c, ev) =>
            {
                // each row's chance (its weight over the table's), which the client shows as "w" (DetailLootDropRowControl)
                var table = LootTable(S(Get(c, "itemUid"))).ToList();
                double total = table.Sum(r => Math.Max(0, F(Get(r, "w") ?? 1L)));
                var content = table.Select(r => { var row = Copy(r); row["w"] = total > 0 ? Math.Max(0, F(Get(r, "w") ?? 1L)) / total : 0.0; return (object)row; }).ToList();
                ev.Add(Ev("GetChestChancesEvent", D("content", content)));
            });

            // ---- resources
            Register("StoreResource", (c, ev) =>
            {
                var res = Find(List(User, "resources"), "uid", Get(c, "resource"));
                if (res == null) { Refuse(ev, "no such resource"); return; }
                // from the bin named, else from every bin (the hud's collect), up to what the storage still holds
                long amount = Math.Min(L(Get(c, "amount")), Math.Max(0, L(Get(Modifier, S(res["uid"]) + "_storage")) - L(Get(res, "stored"))));
                var bin = Find(List(res, "bins"), "id", Get(c, "moduleId"));
                long taken = 0;
                foreach (Dictionary<string, object> b in (bin != null ? new List<object> { bin } : List(res, "bins")).OfType<Dictionary<string, object>>())
                {
                    long take = Math.Min(amount - taken, L(Get(b, "quantity")));
                    b["quantity"] = L(Get(b, "quantity")) - take;
                    taken += take;
                }
                res["stored"] = L(Get(res, "stored")) + taken;
                ev.Add(Ev("ResourceChangeEvent", D("uid", S(res["uid"]), "stored", L(res["stored"]), "bins", List(res, "bins"))));
            });
            Register("RefillResource", (c, ev) =>
            {
                var res = Find(List(User, "resources"), "uid", Get(c, "resource"));
                if (res == null) { Refuse(ev, "no such resource"); return; }
                if (!Gems(-L(Get(c, "gemsPrediction")), ev)) { Refuse(ev, "not enough gems"); return; }
                res["stored"] = L(Get(res, "stored")) + L(Get(c, "amount"));
                ev.Add(Ev("ResourceChangeEvent", D("uid", S(res["uid"]), "stored", L(res["stored"]))));
            });

            // ---- slots
            Register("UnlockNextSlot", (c, ev) => UnlockNext(S(Get(c, "kind")), c, ev));
            Register("UnlockNextFusionSlot", (c, ev) =>
                UnlockNext("fusions", D("useGems", L(Get(c, "gemsPrediction")) > 0, "gemsPrediction", Get(c, "gemsPrediction")), ev));
            Register("UnlockPremiumSlot", (c, ev) =>
            {
                string kind = S(Get(c, "kind"));
                var slot = Slot(kind, Get(c, "slot"));
                if (slot == null || B(Get(slot, "premium"))) { Refuse(ev, "no such slot"); return; }
                if (!Gems(-L(Get(c, "gemsPrediction")), ev)) { Refuse(ev, "not enough gems"); return; }
                slot["premium"] = true;
                if (kind == "trades") slot["cooldown"] = 0L;
                ev.Add(Ev("UnlockPremiumSlotEvent", D("index", L(slot["index"]), "kind", kind)));
            });

            // ---- modules
            Register("InstallModule", (c, ev) =>
            {
                string family = S(Get(c, "module"));
                if (string.IsNullOrEmpty(family)) { Refuse(ev, "no module"); return; }
                if (!Pay(c, ModuleCost(family, 1), ev)) { Refuse(ev, "cannot pay the module"); return; }
                var mods = List(User, "modules");
                var mod = D("id", NewId("m", x => Find(mods, "id", x) != null), "family", family, "level", 1L, "inLimbo", false,
                    "x", L(Get(c, "x")), "y", L(Get(c, "y")), "o", L(Get(c, "o")));
                mods.Add(mod);
                ev.Add(Ev("InstallModuleEvent", D("module", mod, "tryPlace", false)));
                SendModifier(ev);
            });
            Register("MoveModule", (c, ev) =>
            {
                var mod = Find(List(User, "modules"), "id", Get(c, "module"));
                if (mod == null) { Refuse(ev, "no such module"); return; }
                mod["x"] = L(Get(c, "x"));
                mod["y"] = L(Get(c, "y"));
                mod["o"] = L(Get(c, "o"));
                mod["inLimbo"] = false;
                ev.Add(Ev("MoveModuleEvent", D("module", mod)));
            });
            Register("MoveModuleInLimbo", (c, ev) =>
            {
                var mod = Find(List(User, "modules"), "id", Get(c, "module"));
                if (mod == null) { Refuse(ev, "no such module"); return; }
                mod["inLimbo"] = true;
                ev.Add(Ev("MoveModuleEvent", D("module", mod)));
                SendModifier(ev);
            });
            Register("CraftUpgradeModule", (c, ev) =>
            {
                var mod = Find(List(User, "modules"), "id", Get(c, "moduleId"));
                var mu = Obj(User, "mUpgrade");
                if (mod == null || !string.IsNullOrEmpty(S(Get(mu, "type")))) { Refuse(ev, "cannot upgrade"); return; }
                string family = S(Get(mod, "family"));
                double boost = F(Get(Modifier, "boost.upgrade"));
                long next = L(Get(mod, "level")) + 1;
                if (!Gold(-(long)Math.Floor(ModuleCost(family, next) * (1 - boost)), ev)) { Refuse(ev, "not enough gold"); return; }
                long now = Now, end = now + ModuleTimeMs(family, next);
                mu["index"] = -1L;
                mu["uid"] = S(mod["id"]);
                mu["type"] = "module";
                mu["begin"] = now;
                mu["end"] = end;
                ev.Add(Ev("SlotCraftEvent", D("index", -1L, "type", "module", "uid", S(mod["id"]), "begin", now, "end", end, "secondsCompletedIn", Remaining(end))));
            });
            Register("UpgradeModule", (c, ev) =>
            {
                // the upgrade sits in mUpgrade, or in the craft slot given
                var mu = Get(c, "slot") != null && L(c["slot"]) >= 0 ? Slot("slots", c["slot"]) : Obj(User, "mUpgrade");
                if (mu == null || S(Get(mu, "type")) != "module" || L(Get(mu, "end")) > Now) { Refuse(ev, "no finished upgrade"); return; }
                var mod = Find(List(User, "modules"), "id", Get(mu, "uid"));
                if (mod != null && (L(Get(c, "x")) != 0 || L(Get(c, "y")) != 0))
                {
                    mod["x"] = L(Get(c, "x"));
                    mod["y"] = L(Get(c, "y"));
                    mod["o"] = L(Get(c, "o"));
                }
                FinishModuleUpgrade(mu, ev);
            });
            Register("InstantUpgradeModule", (c, ev) =>
            {
                var mod = Find(List(User, "modules"), "id", Get(c, "moduleId"));
                if (mod == null) { Refuse(ev, "no such module"); return; }
                if (!Gems(-L(Get(c, "gemsPrediction")), ev)) { Refuse(ev, "not enough gems"); return; }
                mod["level"] = L(Get(mod, "level")) + 1;
                if (Get(c, "x") != null) { mod["x"] = L(c["x"]); mod["y"] = L(Get(c, "y")); mod["o"] = L(Get(c, "o")); }
                ev.Add(Ev("MoveModuleEvent", D("module", mod)));
                SendModifier(ev);
            });

            // ---- shop level and looks
            Register("UpgradeShop", (c, ev) =>
            {
                long level = L(Get(User, "sLevel"));
                if (!Pay(c, ShopUpgradeCost(level + 1), ev)) { Refuse(ev, "cannot pay the shop upgrade"); return; }
                User["sLevel"] = level + 1;
                var unlocked = new List<object>();
                var visitor = List(User, "visitors").OfType<Dictionary<string, object>>().FirstOrDefault(v => B(Get(v, "locked")));
                if (visitor != null)
                {
                    visitor["locked"] = false;
                    unlocked.Add(D("index", L(visitor["index"]), "locked", false));
                }
                ev.Add(Ev("UpgradeShopEvent", D("level", level + 1, "unlockedVisitors", unlocked)));
            });
            Register("ShopPurchaseCustomization", (c, ev) =>
            {
                // the client's price: gems when it has a gems cost, else gold; owned ones are a string of their identifiers
                string uid = S(Get(c, "customization"));
                var row = Row("shopCustomizations", uid);
                long gems = L(Get(row, "cost") ?? 0L);
                if (gems > 0 ? !Gems(-gems, ev) : !Gold(-CustomizationCost(uid), ev)) { Refuse(ev, "cannot pay the customization"); return; }
                var ctmz = Obj(User, "shopCtmz");
                string key = CustomizationFamily(uid) == "wall" ? "wallUnlk" : "floorUnlk";
                string owned = S(Get(ctmz, key)) ?? "", id = S(Get(row, "identifier")) ?? "";
                if (!owned.Contains(id)) ctmz[key] = owned + id;
                ev.Add(Ev("UpdateUserEvent", D("shopCtmz", ctmz)));
            });
            Register("ShopEditCustomization", (c, ev) =>
            {
                var ctmz = Obj(User, "shopCtmz");
                bool floor = B(Get(c, "isFloor"));
                string tiles = S(Get(c, "tiles")) ?? "", owned = S(Get(ctmz, floor ? "floorUnlk" : "wallUnlk")) ?? "";
                if (tiles.Any(t => owned.IndexOf(t) < 0)) { Refuse(ev, "a tile is not owned"); return; }
                ctmz[floor ? "floor" : "wall"] = tiles;
                ev.Add(Ev("UpdateUserEvent", D("shopCtmz", ctmz)));
            });
            Register("UpdateShopkeeperCustomizations", (c, ev) =>
            {
                // each change: {uid, useGems, gemsPrediction} equips a part or colour (a locked one that costs is paid in gems and
                // unlocked), {family} takes a part off (none is null, as the client reads a hat)
                var sk = Obj(User, "shopkeeper");
                var unlocks = sk.TryGetValue("unlocks", out var u) && u is List<object> ul ? ul : (List<object>)(sk["unlocks"] = new List<object>());
                foreach (var d in (Get(c, "customizations") as List<object> ?? new List<object>()).OfType<Dictionary<string, object>>())
                {
                    string uid = S(Get(d, "uid"));
                    if (uid == null) { sk[S(Get(d, "family")) ?? ""] = null; continue; }
                    var row = Row("shopkeeperCustomizationsData", uid);
                    if (row == null) { Refuse(ev, "no customization " + uid); break; }
                    long cost = L(Get(row, "cost"));
                    if (cost > 0 && !unlocks.Contains(uid))
                    {
                        if (!B(Get(d, "useGems")) || !Gems(-cost, ev)) { Refuse(ev, "cannot pay the customization " + uid); break; }
                        unlocks.Add(uid);
                    }
                    sk[S(Get(row, "family"))] = uid;
                }
                ev.Add(Ev("ShopkeeperUpdateEvent", sk));
            });
            Register("ChangeShopkeeperGender", (c, ev) =>
            {
                // the parts are each gender's own (shopkeeperCustomizationsData's gender): a part of the gender left becomes
                // the other gender's free one of its family
                var sk = Obj(User, "shopkeeper");
                string gender = S(Get(sk, "gender")) == "f" ? "m" : "f";
                sk["gender"] = gender;
                var parts = (Dictionary<string, object>)Get(facts, "shopkeeperCustomizationsData");
                foreach (var family in sk.Keys.ToList())
                {
                    var worn = Row("shopkeeperCustomizationsData", sk[family] as string);
                    if (worn == null || S(Get(worn, "gender")) == gender) continue;
                    sk[family] = parts.FirstOrDefault(p => p.Value is Dictionary<string, object> r && S(Get(r, "family")) == family
                        && S(Get(r, "gender")) == gender && L(Get(r, "cost")) == 0).Key;
                }
                ev.Add(Ev("ShopkeeperUpdateEvent", sk));
            });

            // ---- settings, flags, promotions, account
            Register("SaveSetting", (c, ev) => { Obj(User, "settings")[S(Get(c, "name")) ?? ""] = Get(c, "value"); });
            Register("AddPushToken", (c, ev) => { Obj(Obj(World, "pushTokens"), S(Get(c, "platform")) ?? "")[S(Get(c, "value")) ?? ""] = true; });
            Register("RemovePushToken", (c, ev) => { Obj(Obj(World, "pushTokens"), S(Get(c, "platform")) ?? "").Remove(S(Get(c, "value")) ?? ""); });
            Register("SetFlag", (c, ev) => SetBit("flags", c, ev));
            Register("SetTutorial", (c, ev) => SetBit("tutorials", c, ev));
            Register("TutorialInvest", (c, ev) =>
            {
                // one step of gold (ShopHudControl shows tutInv against cityUnlockInvestTotal and asks for cityUnlockInvestStep gold)
                long step = Constant("cityUnlockInvestStep", 1000);
                if (!Gold(-step, ev)) { Refuse(ev, "not enough gold"); return; }
                User["tutInv"] = L(Get(User, "tutInv")) + step;
                ev.Add(Ev("TutorialInvestEvent", D("tutInv", L(User["tutInv"]))));
            });
            Register("SeenPromotion", (c, ev) =>
            {
                // the time it was first seen, in ms since 1970 (a limited:<promotion> offer runs from it: StarterPackageData, Utils.FromUnixTime;
                // the start-up popup that shows it again while it runs sends it again)
                string p = S(Get(c, "promotion"));
                if (!string.IsNullOrEmpty(p) && L(Get(Obj(User, "promotions"), p)) == 0) Obj(User, "promotions")[p] = Now;
            });
            Register("ClaimTutorialPackage", (c, ev) =>
            {
                // the free starter package "tutorial", once (its row's flag: StarterPackageData.hasBeenConsumed): its gold, items
                // ("<item>:<quality>,N;..."), modules (uids ";", in limbo) and gems, sent as the package's GemsChangeEvent (the claim popup)
                var row = Row("starterPackages", "tutorial");
                long flag = L(Get(row, "flag"));
                if (row == null || (L(Get(Obj(User, "flags"), "flag" + (flag / 32 + 1))) & (1L << (int)(flag % 32))) != 0) { Refuse(ev, "no tutorial package to claim"); return; }
                SetBit("flags", D("flag", flag), ev);
                if (L(Get(row, "gold")) > 0) Gold(L(Get(row, "gold")), ev);
                foreach (var entry in (S(Get(row, "items")) ?? "").Split(';').Select(x => x.Split(',')).Where(x => x.Length == 2))
                    AddItem(entry[0].Split(':')[0], entry[0].Contains(':') ? L(entry[0].Split(':')[1]) : 0L, L(entry[1]), ev);
                var mods = List(User, "modules");
                foreach (var module in (S(Get(row, "modules")) ?? "").Split(';').Where(x => x != "").Select(x => Row("modules", x)).Where(x => x != null))
                {
                    var mod = D("id", NewId("m", x => Find(mods, "id", x) != null), "family", S(Get(module, "family")), "level", Math.Max(1, L(Get(module, "level"))),
                        "inLimbo", true, "x", 0L, "y", 0L, "o", 0L);
                    mods.Add(mod);
                    ev.Add(Ev("InstallModuleEvent", D("module", mod, "tryPlace", false)));
                }
                Gems(L(Get(row, "gems")), ev, "", "tutorial");
            });
            Register("InitializeUA", (c, ev) => { User["uaAssigned"] = true; });
            Register("UpdateAdvertiserId", (c, ev) => { User["advId"] = S(Get(c, "advId")) ?? ""; });
            Register("CreateWatchId", (c, ev) =>
            {
                User["watchId"] = Guid.NewGuid().ToString("N");
                ev.Add(Ev("UpdateUserEvent", D("watchId", User["watchId"])));
            });
            Register("LinkAccount", (c, ev) =>
            {
                // the auth's id goes into the user's field for that auth; outside services have no id here
                string auth = S(Get(c, "auth")) ?? "", id = S(Get(c, "authId")) ?? "";
                string field = auth == "device" ? "deviceId" : auth == "facebook" ? "facebookId" : auth == "gamecenter" ? "gamecenterId"
                    : auth == "steam" ? "steamId" : auth == "googleplay" ? "googleplayId" : auth == "kongregate" ? "kongregateId"
                    : auth == "miniclip" ? "miniclipId" : auth == "u77" ? "u77Id" : auth == "armorgames" ? "armorgamesId" : null;
                string error = field == null || id == "" ? "not_available" : "";
                if (error == "") User[field] = id;
                ev.Add(Ev("LinkAccountResultEvent", D("error", error, "result", error == "" ? "completed" : "failed",
                    "facebookId", S(Get(User, "facebookId")) ?? "", "deviceId", S(Get(User, "deviceId")) ?? "", "gamecenterId", S(Get(User, "gamecenterId")) ?? "",
                    "steamId", S(Get(User, "steamId")) ?? "", "googleplayId", S(Get(User, "googleplayId")) ?? "")));
            });
            Register("RenamePlayer", (c, ev) =>
            {
                string name = (S(Get(c, "name")) ?? "").Trim();
                string message = name.Length < 3 ? "invalid"
                    : Players().Any(p => S(Get(p, "playername")) == name && S(Get(p, "id")) != S(Get(User, "id"))) ? "nameAlreadyTaken"
                    : "success";
                if (message == "success") User["playername"] = name;
                ev.Add(Ev("PlayerNameEvent", D("message", message, "name", name)));
                if (message == "success") ev.Add(Ev("UpdateUserEvent", D("playername", name)));
            });
            Register("ClaimReward", (c, ev) =>
            {
                string uid = S(Get(c, "uid"));
                var a = Find(List(User, "achievements"), "uid", uid);
                if (a == null) { Refuse(ev, "no such achievement"); return; }
                if (B(Get(a, "claimed"))) { Refuse(ev, "reward already claimed"); return; }
                a["claimed"] = true;
                ev.Add(Ev("AchievementClaimRewardEvent", Copy(a)));
                // the reward its static data row names: "<type>,<qty>" (AchievementCardControl shows the qty of "gems,<qty>")
                var reward = (S(Get(Row("achievements", uid), "reward")) ?? "").Split(',');
                if (reward.Length == 2) Give(reward[0], "", L(reward[1]), 0, ev);
            });

            // ---- energy, roulette
            Register("RefillEnergy", (c, ev) =>
            {
                if (!Gems(-L(Get(c, "gemsPrediction")), ev)) { Refuse(ev, "not enough gems"); return; }
                Energy(MaxEnergy(), ev);
            });
            Register("SpinRoulette", (c, ev) =>
            {
                // a spin paid with gems costs the player's level's price plus the consecutive-spin increase (RouletteControl);
                // the prize is drawn by weight from the wheel the client shows (RouletteWheel); each spin moves the streak,
                // the consecutive spins and the wheel's seed
                var r = Obj(User, "roulette");
                if (B(Get(c, "useGems"))) { if (!Gems(-SpinGems(), ev)) { Refuse(ev, "not enough gems"); return; } }
                else if (L(Get(r, "spins")) > 0) r["spins"] = L(Get(r, "spins")) - 1;
                else if (L(Get(r, "rSpins")) > 0) r["rSpins"] = L(Get(r, "rSpins")) - 1;
                else { Refuse(ev, "no spin left"); return; }
                var prize = Pick(RouletteWheel().Cast<object>());
                string type = S(Get(prize, "type")), uid = S(Get(prize, "uid"));
                long qty = L(Get(prize, "qty")), qual = L(Get(prize, "qual"));
                ev.Add(Ev("SpinRouletteEvent", D("type", type, "uid", uid, "qty", qty, "qual", qual)));
                r["cSpins"] = L(Get(r, "cSpins")) + 1;
                r["streak"] = L(Get(r, "streak")) + 1;
                r["seed"] = (long)random.Next(1, int.MaxValue);
                r["last"] = Now;
                Give(type, uid, qty, qual, ev);
                ev.Add(Ev("UpdateRouletteEvent", D("spins", L(Get(r, "spins")), "cSpins", L(r["cSpins"]), "last", L(r["last"]),
                    "streak", L(r["streak"]), "rSpins", L(Get(r, "rSpins")), "seed", L(r["seed"]), "secondsNextIn", L(Get(r, "secondsNextIn")))));
            });

            // ---- visitors (selling)
            Register("VisitorDialog", (c, ev) =>
            {
                var v = Find(List(User, "visitors"), "index", L(Get(c, "visitor")));
                if (v == null || string.IsNullOrEmpty(S(Get(v, "uid")))) { Refuse(ev, "no such visitor"); return; }
                foreach (Dictionary<string, object> d in List(c, "dialogs").OfType<Dictionary<string, object>>())
                {
                    string what = S(Get(d, "d"));
                    string req = S(Get(v, "reqUid"));
                    long q = L(Get(v, "reqQual"));
                    switch (what)
                    {
                        case "compliment": v["isCom"] = true; break;
                        case "discount": v["isDis"] = true; v["discount"] = L(Get(d, "o")); break;
                        case "surcharge": v["isSur"] = true; v["surcharge"] = L(Get(d, "o")); break;
                        case "bargain": v["bargain"] = L(Get(v, "bargain")) + 1; break;
                        case "suggest":
                            var parts = (S(Get(d, "o")) ?? "").Split(':');
                            v["reqUid"] = parts[0];
                            v["reqQual"] = parts.Length > 1 ? L(parts[1]) : 0L;
                            break;
                        case "sell":
                            if (!AddItem(req, q, -1, ev)) { Refuse(ev, "item not in inventory"); return; }
                            var item = Item(req, false);
                            item["sold"] = L(Get(item, "sold")) + 1;
                            Gold(VisitorSellPrice(v), ev);
                            DailyProgress("si", req, q, ev);
                            Xp(SellXp(req), ev);
                            VisitorLeaves(v, ev);
                            return;
                        case "buy":
                            if (!Gold(-VisitorBuyPrice(v), ev)) { Refuse(ev, "not enough gold"); return; }
                            AddItem(req, q, 1, ev);
                            VisitorLeaves(v, ev);
                            return;
                        case "refuse":
                            VisitorLeaves(v, ev);
                            return;
                    }
                }
                ev.Add(Ev("VisitorUpdateEvent", Copy(v)));
            });

            // ---- bulk orders
            Register("AcceptBulk", (c, ev) =>
            {
                // the visiting bulk merchant's order is taken (now or later): he waits at the tavern (state Wait)
                var bulk = Obj(User, "bulk");
                if (L(Get(bulk, "state")) != 1L) { Refuse(ev, "no bulk order visiting"); return; }
                bulk["state"] = 2L;
                ev.Add(Ev("UpdateBulkEvent", Copy(bulk)));
            });
            Register("FulfillBulk", (c, ev) =>
            {
                // the order's item<i> ("<item>:<quality>,N") is taken from the inventory (that quality or a higher one);
                // once the three are delivered the order waits to be completed (state Ack)
                var bulk = Obj(User, "bulk");
                string key = "item" + L(Get(c, "index"));
                if (!bulk.ContainsKey(key) && L(Get(c, "index")) == 0) key = "item1";
                var want = (S(Get(Row("bulks", S(Get(bulk, "uid"))), key)) ?? "").Split(',');
                if (want.Length == 2)
                {
                    var what = want[0].Split(':');
                    bool taken = false;
                    for (long q = what.Length > 1 ? L(what[1]) : 0L; q <= 16 && !taken; q++) taken = AddItem(what[0], q, -L(want[1]), ev);
                    if (!taken) { Refuse(ev, "not enough items for the bulk order"); return; }
                }
                bulk[key] = true;
                if (B(Get(bulk, "item1")) && B(Get(bulk, "item2")) && B(Get(bulk, "item3"))) bulk["state"] = 3L;
                ev.Add(Ev("UpdateBulkEvent", D(key, true, "state", L(Get(bulk, "state")))));
            });
            Register("CompleteBulk", (c, ev) =>
            {
                // the order ends: the row's reward<i> for each item<i> delivered ("gold,N", "gems,N", "<item>:<quality>,N";
                // gold at the order's price without a row); a retry starts the same order again
                var bulk = Obj(User, "bulk");
                var row = Row("bulks", S(Get(bulk, "uid")));
                long delivered = (B(Get(bulk, "item1")) ? 1 : 0) + (B(Get(bulk, "item2")) ? 1 : 0) + (B(Get(bulk, "item3")) ? 1 : 0);
                if (row == null && delivered > 0) Gold(delivered * ItemPrice(S(Get(bulk, "uid"))), ev);
                for (int i = 1; row != null && i <= 3; i++)
                {
                    var reward = (S(Get(row, "reward" + i)) ?? "").Split(',');
                    if (!B(Get(bulk, "item" + i)) || reward.Length < 2) continue;
                    var what = reward[0].Split(':');
                    if (what[0] == "gold") Gold(L(reward[1]), ev);
                    else if (what[0] == "gems") Gems(L(reward[1]), ev);
                    else AddItem(what[0], what.Length > 1 ? L(what[1]) : 0L, L(reward[1]), ev);
                }
                bool retry = B(Get(c, "retry"));
                bulk["item1"] = false;
                bulk["item2"] = false;
                bulk["item3"] = false;
                bulk["state"] = retry ? 1L : 0L;
                bulk["start"] = retry ? Now : 0L;
                if (!retry) { bulk["uid"] = ""; bulk["end"] = 0L; }
                ev.Add(Ev("UpdateBulkEvent", Copy(bulk)));
            });

            // ---- purchases: no receipt is verified here
            Register("VerifyGooglePlayReceipt", (c, ev) => ev.Add(Ev("VerifyReceiptEvent", D("completed", false, "id", "", "transaction_id", "", "message", "not verified"))));
            Register("VerifyITunesReceipt", (c, ev) => ev.Add(Ev("VerifyReceiptEvent", D("completed", false, "id", "", "transaction_id", "", "message", "not verified"))));

            // ---- debug cheats: give(gold,N) / give(gems,N) / give(xp,N) / give(energy,N) / give(<item uid>,N)
            Register("CheatCommand", (c, ev) =>
            {
                string text = (S(Get(c, "cheatCommand")) ?? "").Trim();
                int open = text.IndexOf('('), close = text.LastIndexOf(')');
                if (open < 0 || close < open) return;
                string verb = text.Substring(0, open).Trim();
                var args = text.Substring(open + 1, close - open - 1).Split(',').Select(a => a.Trim()).ToArray();
                if (verb == "give" && args.Length >= 1) Give(args[0], args[0], args.Length > 1 ? L(args[1]) : 1, args.Length > 2 ? L(args[2]) : 0, ev);
            });
        }

        // ---------------------------------------------------------------- shared pieces of the shop commands

        /// <summary>An item crafted its next level's count (the item row's l&lt;n&gt;, at most level 5): its level rises and
        /// ItemLevelUpEvent brings its uid and level fields (the client shows the unlock of the level it had before); a quality unlock raises
        /// its minimum quality, a recipe unlock makes that recipe craftable.</summary>
        void ItemLevelUp(Dictionary<string, object> item, List<object> ev)
        {
            string uid = S(item["uid"]);
            long level = L(Get(item, "level"));
            if (level >= 5 || ItemLevelCount(uid, level + 1) <= 0 || L(Get(item, "crafted")) < ItemLevelCount(uid, level + 1)) return;
            item["level"] = level + 1;
            string bonus = ItemLevelBonus(uid, level + 1);
            if (bonus.StartsWith("quality+")) item["minQuality"] = L(Get(item, "minQuality")) + L(bonus.Substring(8));
            ev.Add(Ev("ItemLevelUpEvent", D("inventoryItem", D("uid", uid, "level", level + 1, "minQuality", L(Get(item, "minQuality"))))));
            var recipe = Row("items", bonus) != null ? Item(bonus, true) : null;
            if (recipe != null && !B(Get(recipe, "canCraft"))) Give("recipe", bonus, 1, 0, ev);
        }

        void FinishModuleUpgrade(Dictionary<string, object> mu, List<object> ev)
        {
            var mod = Find(List(User, "modules"), "id", Get(mu, "uid"));
            if (mod != null) mod["level"] = L(Get(mod, "level")) + 1;
            ClearSlot(mu);
            ev.Add(Ev("SlotUpdateEvent", SlotState(mu)));
            if (mod != null) ev.Add(Ev("MoveModuleEvent", D("module", mod)));
            SendModifier(ev);
        }

        void CompleteFusion(Dictionary<string, object> slot, List<object> ev)
        {
            ev.Add(Ev("CompleteFusionEvent", D("index", L(slot["index"]), "uid", S(Get(slot, "uid")) ?? "", "quality", L(Get(slot, "quality")), "fItems", List(slot, "fItems"))));
        }

        void UnlockNext(string kind, Dictionary<string, object> c, List<object> ev)
        {
            var entry = List(User, ListKey(kind)).OfType<Dictionary<string, object>>().Where(x => B(Get(x, "locked"))).OrderBy(x => L(Get(x, "index"))).FirstOrDefault();
            if (entry == null) { Refuse(ev, "no locked " + kind); return; }
            if (!Pay(c, SlotCost(ListKey(kind), L(entry["index"])), ev)) { Refuse(ev, "cannot pay the slot"); return; }
            entry["locked"] = false;
            ev.Add(Ev("UnlockNextSlotEvent", D("index", L(entry["index"]), "kind", kind)));
        }

        void SetBit(string key, Dictionary<string, object> c, List<object> ev)
        {
            long flag = L(Get(c, "flag"));
            var flags = Obj(User, key);
            string name = "flag" + (flag / 32 + 1);
            int bits = (int)L(Get(flags, name));
            int mask = 1 << (int)(flag % 32);
            bits = B(Get(c, "value")) || Get(c, "value") == null ? bits | mask : bits & ~mask;
            flags[name] = (long)bits;
            ev.Add(Ev("UpdateUserEvent", D(key, D(name, (long)bits))));
        }

        /// <summary>A chest's loot: world.json "chests"[chest], else every item of the static data up to the chest's level (one each, same weight).</summary>
        IEnumerable<Dictionary<string, object>> LootTable(string chest)
        {
            var table = Get(Obj(World, "chests"), chest ?? "") as List<object>;
            if (table != null && table.Count > 0) return table.OfType<Dictionary<string, object>>();
            long level = Math.Max(1, L(Get(Row("items", chest), "level")));
            var items = Get(facts, "items") as Dictionary<string, object> ?? new Dictionary<string, object>();
            return items.Where(kv => S(Get(kv.Value as Dictionary<string, object>, "type")) != "ch" && L(Get(kv.Value as Dictionary<string, object>, "level")) <= level)
                .Select(kv => D("uid", kv.Key, "type", "item", "c", 1L, "q", 0L, "w", 1L)).ToList();
        }

        Dictionary<string, object> Pick(IEnumerable<object> table)
        {
            var rows = table.OfType<Dictionary<string, object>>().ToList();
            double total = rows.Sum(r => Math.Max(0, F(Get(r, "w") ?? 1L)));
            double x = random.NextDouble() * total;
            foreach (var r in rows)
            {
                x -= Math.Max(0, F(Get(r, "w") ?? 1L));
                if (x < 0) return r;
            }
            return rows.LastOrDefault();
        }

        void OpenLoot(Dictionary<string, object> c, List<object> ev, string eventName)
        {
            string chest = S(Get(c, "itemUid"));
            var have = Item(chest, false);
            if (have == null || L(Get(have, "q")) <= 0) { Refuse(ev, "no such chest"); return; }
            // a chest opens with its key, else for its price in gems
            if (eventName == "OpenChestEvent" && !AddItem("key_" + chest, 0, -1, ev) && !Gems(-ItemPrice(chest), ev)) { Refuse(ev, "not enough gems"); return; }
            AddItem(chest, 0, -1, null);
            var prize = Pick(LootTable(chest));
            string uid = S(Get(prize, "uid")) ?? "";
            bool recipe = S(Get(prize, "type")) == "recipe";
            // a recipe already known comes as a duplicate, its count added to its crafts; a new one with a count of 0 (OpenChestEvent)
            var blueprint = recipe ? Item(uid, false) : null;
            bool known = B(Get(blueprint, "canCraft"));
            long count = recipe && !known ? 0L : Math.Max(1, L(Get(prize, "c"))), q = L(Get(prize, "q"));
            var content = D("u", uid, "c", count, "q", q);
            if (eventName == "OpenChestEvent") content["r"] = recipe;
            ev.Add(Ev("InventoryChangeEvent", Item(chest, false)));
            if (eventName == "OpenBagEvent" && uid == "bpf") User["bpf"] = L(Get(User, "bpf")) + count;
            else if (known) blueprint["crafted"] = L(Get(blueprint, "crafted")) + count;
            else if (recipe) Item(uid, true)["canCraft"] = true;
            else AddItem(uid, q, count, null);
            ev.Add(Ev(eventName, D("content", content)));
        }

        /// <summary>Gives gold, gems, xp, energy or an item (a prize, a cheat).</summary>
        void Give(string type, string uid, long qty, long quality, List<object> ev)
        {
            switch (type)
            {
                case "gold": Gold(qty, ev); break;
                case "gems": Gems(qty, ev); break;
                case "xp": Xp(qty, ev); break;
                case "energy": Energy(L(Get(User, "energy")) + qty, ev); break;
                case "spin":
                    var r = Obj(User, "roulette");
                    r["spins"] = L(Get(r, "spins")) + qty;
                    ev.Add(Ev("UpdateRouletteEvent", D("spins", L(r["spins"]))));
                    break;
                case "bpf": User["bpf"] = L(Get(User, "bpf")) + qty; ev.Add(Ev("UpdateUserEvent", D("bpf", L(User["bpf"])))); break;
                case "recipe":
                    var recipe = Item(uid, true);
                    recipe["canCraft"] = true;
                    ev.Add(Ev("UnlockNewRecipeEvent", Copy(recipe)));
                    break;
                default: AddItem(uid, quality, qty, ev); break;
            }
        }

        void VisitorLeaves(Dictionary<string, object> v, List<object> ev)
        {
            long index = L(v["index"]);
            bool locked = B(Get(v, "locked"));
            v.Clear();
            v["index"] = index;
            v["locked"] = locked;
            v["uid"] = "";
            ev.Add(Ev("VisitorLeaveEvent", D("index", index)));
        }

        /// <summary>Seconds between two visitors the server sends by itself (0: none; world.json "visitorEverySeconds", default 30).</summary>
        public int VisitorEverySeconds = 30;
        /// <summary>Seconds a visitor stays before leaving (world.json "visitorStaysSeconds", default 120).</summary>
        public int VisitorStaysSeconds = 120;
        long nextVisitorAt;
        System.Threading.Timer visitorTimer;

        void StartVisitors()
        {
            nextVisitorAt = Now + VisitorEverySeconds * 1000L;
            visitorTimer = new System.Threading.Timer(_ => VisitorsTick(), null, 1000, 1000);
        }

        void StopVisitors()
        {
            if (visitorTimer != null) visitorTimer.Dispose();
            visitorTimer = null;
        }

        /// <summary>Once a second: visitors whose time is up leave; fusions whose time is up are done;
        /// every VisitorEverySeconds a visitor enters a free place.</summary>
        void VisitorsTick()
        {
            lock (gate)
            {
                if (!sessions.Any(x => x.signedIn)) return;
                var visitors = List(User, "visitors").OfType<Dictionary<string, object>>().OrderBy(v => L(Get(v, "index"))).ToList();
                foreach (var v in visitors)
                {
                    if (string.IsNullOrEmpty(S(Get(v, "uid"))) || L(Get(v, "leaveAt")) <= 0 || L(Get(v, "leaveAt")) > Now) continue;
                    var ev = new List<object>();
                    VisitorLeaves(v, ev);
                    Push(ev);
                }
                foreach (var f in List(User, "fusions").OfType<Dictionary<string, object>>())
                {
                    if (S(Get(f, "type")) != "fusion" || L(Get(f, "end")) > Now || B(Get(f, "sentDone"))) continue;
                    f["sentDone"] = true;
                    var ev = new List<object>();
                    CompleteFusion(f, ev);
                    Push(ev);
                }
                var daily = new List<object>();
                DailyGems(daily);
                if (DailyGoalDay()) daily.Add(Ev("DailyGoalUpdateEvent", Copy(Obj(User, "daily"))));
                if (daily.Count > 0) Push(daily);
                PvpSeasonTick();
                BulkTick();
                if (VisitorEverySeconds <= 0 || Now < nextVisitorAt) return;
                nextVisitorAt = Now + VisitorEverySeconds * 1000L;
                var free = visitors.FirstOrDefault(v => !B(Get(v, "locked")) && string.IsNullOrEmpty(S(Get(v, "uid"))));
                // a hero not in the shop already (the client finds a visitor by its hero: VisitorAI), asking for an item of the
                // player's stock that the shop makes (a recipe it knows)
                var heroes = List(User, "customers").OfType<Dictionary<string, object>>().Where(h => !visitors.Any(v => S(Get(v, "uid")) == S(Get(h, "uid")))).ToList();
                var stock = List(User, "inventory").OfType<Dictionary<string, object>>().Where(it => B(Get(it, "canCraft")))
                    .SelectMany(it => it.Where(kv => kv.Key == "q" || (kv.Key.Length > 1 && kv.Key[0] == 'q' && char.IsDigit(kv.Key[1])))
                        .Where(kv => L(kv.Value) > 0).Select(kv => new { uid = S(it["uid"]), q = kv.Key == "q" ? 0L : L(kv.Key.Substring(1)) })).ToList();
                if (free == null || heroes.Count == 0 || stock.Count == 0) return;
                var hero = heroes[random.Next(heroes.Count)];
                var want = stock[random.Next(stock.Count)];
                // a customer who takes the last free place does not wait: he leaves after VisitorStaysSeconds (and pays the
                // impatient price: Visitor.GetSellPrice); the others wait to be served
                bool last = visitors.Count(v => !B(Get(v, "locked")) && string.IsNullOrEmpty(S(Get(v, "uid")))) == 1;
                long leaveAt = last ? Now + VisitorStaysSeconds * 1000L : 0L;
                var visitor = D("index", L(free["index"]), "locked", false, "uid", S(hero["uid"]), "type", random.NextDouble() < Ratio("visitorPercentageToBeSeller", 0.25) ? "seller" : "buyer",
                    "level", Math.Max(1, L(Get(hero, "level"))), "reqUid", want.uid, "reqQual", want.q, "seed", (long)random.Next(1000000),
                    "isCom", false, "isDis", false, "isSur", false, "bargain", 0L, "surcharge", 0L, "discount", 0L, "cCh", 0L, "racks", "",
                    "leaveAt", leaveAt, "secondsLeaveIn", last ? (long)VisitorStaysSeconds : 0L);
                VisitorEnter(visitor);
            }
        }

        /// <summary>Seconds from the end of a bulk order (or the start) to the next bulk merchant's visit (0: none; world.json "bulkEverySeconds", default 120).</summary>
        public int BulkEverySeconds = 120;
        long nextBulkAt;

        /// <summary>Once a second: with no bulk order on, BulkEverySeconds later a bulk merchant visits with an order of the static
        /// data (a bulks row of the player's level or under) for bulkVisitDuration seconds; not taken by then, he leaves.
        /// Each is pushed as UpdateBulkEvent.</summary>
        void BulkTick()
        {
            var bulk = Obj(User, "bulk");
            long state = L(Get(bulk, "state"));
            if (state == 1L && L(Get(bulk, "end")) > 0 && L(Get(bulk, "end")) <= Now)
            {
                foreach (var kv in D("uid", null, "state", 0L, "start", 0L, "end", 0L, "item1", false, "item2", false, "item3", false, "secondsEndsIn", 0L)) bulk[kv.Key] = kv.Value;
                Push("UpdateBulkEvent", Copy(bulk));
                return;
            }
            if (state != 0L || BulkEverySeconds <= 0) return;
            if (nextBulkAt == 0) nextBulkAt = Now + BulkEverySeconds * 1000L;
            if (Now < nextBulkAt) return;
            nextBulkAt = 0;
            var rows = (Get(facts, "bulks") as Dictionary<string, object> ?? new Dictionary<string, object>())
                .Where(kv => L(Get(kv.Value as Dictionary<string, object>, "level")) <= L(Get(User, "level"))).Select(kv => kv.Key).ToList();
            if (rows.Count == 0) return;
            long stays = Constant("bulkVisitDuration", 600);
            foreach (var kv in D("uid", rows[random.Next(rows.Count)], "state", 1L, "start", Now, "end", Now + stays * 1000L,
                "item1", false, "item2", false, "item3", false, "secondsEndsIn", stays)) bulk[kv.Key] = kv.Value;
            Push("UpdateBulkEvent", Copy(bulk));
        }

        /// <summary>A visitor enters the shop: kept in the user and pushed (isLoop) as VisitorEnterEvent.</summary>
        public void VisitorEnter(Dictionary<string, object> visitor)
        {
            lock (gate)
            {
                var v = Find(List(User, "visitors"), "index", L(Get(visitor, "index")));
                if (v == null) { v = new Dictionary<string, object>(); List(User, "visitors").Add(v); }
                foreach (var kv in visitor) v[kv.Key] = kv.Value;
            }
            Push("VisitorEnterEvent", Copy(visitor));
        }

        const long DayMs = 86400000L;

        /// <summary>A day's share of the gems bought through the daily bonus (dGems, paid out until dGemsCompletedIn ends) is paid
        /// once a day (the first at sign-in) as DailyGemsEvent; the client adds the gems itself when it shows them (PopupUtils.DailyGemsPopup).</summary>
        void DailyGems(List<object> ev)
        {
            long left = L(Get(User, "dGems"));
            if (!User.ContainsKey("dGemsEnd")) User["dGemsEnd"] = Now + L(Get(User, "dGemsCompletedIn")) * 1000;
            if (left <= 0 || (User.ContainsKey("dGemsLast") && Now - L(User["dGemsLast"]) < DayMs)) return;
            long days = Math.Max(1, (L(User["dGemsEnd"]) - Now + DayMs - 1) / DayMs);
            long gems = left / days;
            User["dGemsLast"] = Now;
            User["dGems"] = left - gems;
            User["gems"] = L(Get(User, "gems")) + gems;
            User["dGemsCompletedIn"] = Remaining(L(User["dGemsEnd"]));
            ev.Add(Ev("DailyGemsEvent", D("gems", gems)));
        }

        /// <summary>The daily goal's day: a goal holds a day from its start; after it a new goal of the dailygoals table comes
        /// (the streak of goals done goes on only when the last was done). True when a new goal came.</summary>
        bool DailyGoalDay()
        {
            var daily = Obj(User, "daily");
            if (L(Get(daily, "start")) <= 0) daily["start"] = Now + L(Get(daily, "secondsEndsIn")) * 1000 - DayMs;
            bool renew = Now >= L(daily["start"]) + DayMs;
            if (renew)
            {
                var goals = (Get(facts, "dailygoals") as Dictionary<string, object> ?? new Dictionary<string, object>()).ToList();
                var craftable = List(User, "inventory").OfType<Dictionary<string, object>>().Where(i => B(Get(i, "canCraft"))).Select(i => S(i["uid"])).ToList();
                if (!string.IsNullOrEmpty(S(Get(daily, "uid")))) daily["streak"] = 0L;
                if (goals.Count > 0 && craftable.Count > 0)
                {
                    var goal = goals[random.Next(goals.Count)];
                    // the row's type in the client's codes (DailyGoal.TYPE_*)
                    string type = S(Get(goal.Value as Dictionary<string, object>, "type"));
                    daily["uid"] = goal.Key;
                    daily["type"] = type == "craft" ? "ci" : type == "sell" ? "si" : type;
                    daily["what"] = craftable[random.Next(craftable.Count)];
                    daily["quan"] = Math.Max(1, L(Get(daily, "quan")));
                    daily["ext"] = 0L;
                    daily["curr"] = 0L;
                }
                daily["start"] = Now;
            }
            daily["secondsEndsIn"] = Remaining(L(daily["start"]) + DayMs);
            return renew;
        }

        /// <summary>The daily goal's action was done (type "ci" a craft stored, "si" a sale) with this item: the goal moves; reached,
        /// it is done (uid ""), the streak grows and its fragment (bpf) is given, with the mystery bag each seventh day (PopupUtils.DailyFragmentPopup).</summary>
        void DailyProgress(string type, string item, long quality, List<object> ev)
        {
            var daily = Obj(User, "daily");
            if (string.IsNullOrEmpty(S(Get(daily, "uid"))) || S(Get(daily, "type")) != type || S(Get(daily, "what")) != item || quality < L(Get(daily, "ext"))) return;
            daily["curr"] = L(Get(daily, "curr")) + 1;
            daily["secondsEndsIn"] = Remaining(L(Get(daily, "start")) + DayMs);
            if (L(daily["curr"]) < L(Get(daily, "quan"))) { ev.Add(Ev("DailyGoalUpdateEvent", D("curr", L(daily["curr"])))); return; }
            daily["uid"] = "";
            daily["streak"] = L(Get(daily, "streak")) + 1;
            Give("bpf", "bpf", 1, 0, ev);
            long level = L(Get(User, "level"));
            if (L(daily["streak"]) % 7 == 0) AddItem(level > 34 ? "bag_wondrous" : level > 24 ? "bag_mysterious" : "bag_treasure", 0, 1, ev);
            ev.Add(Ev("DailyGoalUpdateEvent", Copy(daily)));
        }
    }
}
