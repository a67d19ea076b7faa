/*
 * Models a hero as a networked object. It holds server-synced fields: type, affinity, lock flag,
 * quest counters, two seven-slot equipment sets and the next-quest time. It also derives gameplay
 * values from the static game data (Game.instance.data) and the user's modifier dictionary.
 * Private caches for powers, leader powers, power lists, the power summary and proficiency lookups
 * are built on first read. Init subscribes level and equipment change handlers that null most of
 * those caches so they rebuild, and Shutdown removes the same handlers. PowersInfo feeds Powers,
 * whose weights GetHeroPowerInfo combines with level power, equipment quality multipliers, set
 * bonus and boost into one total.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
  [NetworkObjectMetaData]
  public class Customer : BaseNpc
  {
    /// <summary>
    /// Powers(Customer, bool) compares a power's target against HERO; when building non-leader
    /// powers, only powers whose target equals HERO are applied.
    /// </summary>
    public const string GENERIC                   = "generic";
    public const string HERO                      = "hero";
    /// <summary>
    /// Grades stored per item type in the hero's data. GetWeaponProficiency and GetWeaponAdequacy
    /// upper-case the stored grade before comparing it with these, but GetProficiencyMultiplier and
    /// GetWeaponsProficiencies use it exactly as stored.
    /// </summary>
    public const string CUSTOMER_PROFICIENCY_S    = "S";
    public const string CUSTOMER_PROFICIENCY_A    = "A";
    public const string CUSTOMER_PROFICIENCY_B    = "B";
    public const string CUSTOMER_PROFICIENCY_C    = "C";
    public const string CUSTOMER_PROFICIENCY_D    = "D";

    /// <summary>
    /// The same five grades as the constants above, ordered from S down to D.
    /// </summary>
    public static readonly string[] PROFICIENCIES = new string[] { "S", "A", "B", "C", "D" };

    /// <summary>
    /// Display colors per grade, used by GetWeaponProficiency and GetWeaponAdequacy; a missing or
    /// unrecognised grade falls back to white.
    /// </summary>
    public static readonly Color CUSTOMER_PROFICIENCY_S_COLOR = new Color(1f, 1f, 1f);
    public static readonly Color CUSTOMER_PROFICIENCY_A_COLOR = new Color(0f, 1f, 0f);
    public static readonly Color CUSTOMER_PROFICIENCY_B_COLOR = new Color(1f, 1f, 0f);
    public static readonly Color CUSTOMER_PROFICIENCY_C_COLOR = new Color(1f, 0.4f, 0f);
    public static readonly Color CUSTOMER_PROFICIENCY_D_COLOR = new Color(1f, 0f, 0f);

    // -------
    // SERVER INFO
    // -------
    [NetworkObjectAttributeAlias("type")]
    public Field<string> Type;
    [NetworkObjectAttributeAlias("affinity")]
    public Field<float> Affinity;


    /// <summary>
    /// Combined with the user's "heroes" modifier list in isLocked and isRecruitable; the flag
    /// alone does not decide either.
    /// </summary>
    [NetworkObjectAttributeAlias("locked")]
    public Field<bool> Locked;

    [NetworkObjectAttributeAlias("served")]
    public Field<long> TimesServed;     // number of quests
    /// <summary>
    /// availableQuestData looks up the quest numbered Story + 1, so this counter selects the next
    /// story quest.
    /// </summary>
    [NetworkObjectAttributeAlias("story")]
    public Field<long> Story;           // number of story quests
    [NetworkObjectAttributeAlias("pvpPwr")]
    public Field<long> PvpPower;
    /// <summary>
    /// Any negative value makes IsBusy true, while InQuest is true only for exactly -1.
    /// </summary>
    [NetworkObjectAttributeAlias("questAt")]
    public Field<long> QuestAt;
    /// <summary>
    /// Only consulted when the hero is neither busy nor ready, to split that state into IsHealing
    /// and IsResting.
    /// </summary>
    [NetworkObjectAttributeAlias("inj")]
    public Field<bool> IsInjured;

    /// <summary>
    /// The seven regular slots; their aliases are the same codes GetEquipmentType returns and
    /// HasBrokenEquipmentByType and HasEquipedType accept.
    /// </summary>
    [NetworkObjectAttributeAlias("wp")]
    public CustomerEquipment Weapon;
    [NetworkObjectAttributeAlias("bd")]
    public CustomerEquipment BodyArmor;
    [NetworkObjectAttributeAlias("ht")]
    public CustomerEquipment HelmetArmor;
    [NetworkObjectAttributeAlias("gv")]
    public CustomerEquipment GloveArmor;
    [NetworkObjectAttributeAlias("bt")]
    public CustomerEquipment BootArmor;
    [NetworkObjectAttributeAlias("us")]
    public CustomerEquipment Usable;
    [NetworkObjectAttributeAlias("jw")]
    public CustomerEquipment Jewel;
    
    /// <summary>
    /// PvP slots, read by GetHeroPowerInfo when isPvp is true; a slot flagged copy is replaced
    /// there by the regular slot of the same type.
    /// </summary>
    [NetworkObjectAttributeAlias("p_wp")]
    public CustomerEquipment PvpWeapon;
    [NetworkObjectAttributeAlias("p_bd")]
    public CustomerEquipment PvpBodyArmor;
    [NetworkObjectAttributeAlias("p_ht")]
    public CustomerEquipment PvpHelmetArmor;
    [NetworkObjectAttributeAlias("p_gv")]
    public CustomerEquipment PvpGloveArmor;
    [NetworkObjectAttributeAlias("p_bt")]
    public CustomerEquipment PvpBootArmor;
    [NetworkObjectAttributeAlias("p_us")]
    public CustomerEquipment PvpUsable;
    [NetworkObjectAttributeAlias("p_jw")]
    public CustomerEquipment PvpJewel;

    /// <summary>
    /// IsReady compares this with DateTime.Now, and healGemCost prices the seconds still remaining
    /// until it.
    /// </summary>
    [NetworkObjectAttributeAlias("secondsToQuest")]
    public FieldTime LocalNextQuestAt;

    // need to be persisted to show original level/xp
    // before quest cinematic is played
    public long oldXp;
    /// <summary>
    /// oldNextLevelXp clamps and looks up oldLevel + 1 the same way nextLevelXp does for the
    /// current Level.
    /// </summary>
    public long oldLevel;

    //-------
    // CACHE
    //-------
    private CustomerData _Data;

    /// <summary>
    /// Built by the powers getter; cleared by both the level and the equipment change handlers.
    /// </summary>
    private Powers _powers;
    /// <summary>
    /// Built by leaderPowers with every power applied; cleared with _powers.
    /// </summary>
    private Powers _leaderPowers;
    /// <summary>
    /// Cleared on equipment change and by ResetHeroPowers but not on level change, because level
    /// gating is applied later when Powers filters by levelReq.
    /// </summary>
    private List<PowerInfo> _powersInfo;
    /// <summary>
    /// Built once on first read of pvpPowersInfo and never cleared within this class.
    /// </summary>
    private List<PvpPowerInfo> _pvpPowersInfo;
    /// <summary>
    /// Keyed by item type; each entry is added once and never cleared here, so it reflects the
    /// grade read at first lookup.
    /// </summary>
    private Dictionary<string, WeaponInfo> _weaponProficiencies    = new Dictionary<string, WeaponInfo>();
    /// <summary>
    /// Keyed by item type, item level and hero level, e.g. "wp_10_12", so a hero level change
    /// produces a new key instead of reusing an old entry.
    /// </summary>
    private Dictionary<string, WeaponInfo> _weaponAdequacies       = new Dictionary<string, WeaponInfo>();
    /// <summary>
    /// Maps a grade to the item types the hero holds at that grade; built on the first
    /// GetWeaponsProficiencies call.
    /// </summary>
    private Dictionary<string, List<string>> weaponsProficiencies;
    /// <summary>
    /// Last non-PvP summary computed with the hero's own powers; dropped by the change handlers and
    /// bypassed when the boost modifier no longer matches.
    /// </summary>
    private HeroPowerInfo _cached;

    /// <summary>
    /// Pairs a PvP power with a story requirement; pvpPowersInfo fills storyReq with 1, 2 and 3 for
    /// the three data slots.
    /// </summary>
    public class PvpPowerInfo
    {
      public PvpPowerData pvpPowerData;
      public long storyReq;

      public PvpPowerInfo(PvpPowerData power, long storyReq)
      {
        this.pvpPowerData = power;
        this.storyReq     = storyReq;
      }
    }

    /// <summary>
    /// Separate components of hero strength, so callers can show each part as well as the rounded
    /// totals.
    /// </summary>
    public class HeroPowerInfo
    {
      public double heroPower;
      public double heroSkillsPower;
      public double equipPower;
      public double equipSetPower;
      public double equipSkillsPower;
      public double boostPower;

      public bool   hasPveBonus;
      public bool   hasLeaderPowers;
      /// <summary>
      /// The user's boost value when this summary was computed; GetHeroPowerInfo also compares it
      /// to decide if the cached summary is still valid.
      /// </summary>
      public double boostModifier;

      /// <summary>
      /// Rounded once over the sum of all six components through Utils.RealRound; equipment power
      /// was already rounded per item when accumulated.
      /// </summary>
      public long power
      {
        get
        {
          return (long) Utils.RealRound(heroPower + heroSkillsPower + equipPower + equipSetPower + equipSkillsPower + boostPower);
        }
      }

      public long pvpPower
      {
        get
        {
          // Leaves out both skill weights and the boost, counting only base hero, equipment and
          // set power.
          return (long) Utils.RealRound(this.heroPower + this.equipPower + this.equipSetPower);
        }
      }

      public HeroPowerInfo()
      {
      }
    }

    /// <summary>
    /// A grade, a number and a color. In GetWeaponProficiency the number is the grade's multiplier;
    /// in GetWeaponAdequacy it is that multiplier raised to the level gap.
    /// </summary>
    public class WeaponInfo
    {
      public string rank;
      public double value;
      public Color  color;

      public WeaponInfo(string rank, double value, Color color)
      {
        this.rank   = rank;
        this.value  = value;
        this.color  = color;
      }
    }

    /// <summary>
    /// Equipment powers get levelReq 0, so the level filter in Powers passes them for any
    /// non-negative hero level.
    /// </summary>
    public class PowerInfo
    {
      public PowerData power;
      public long levelReq;

      public PowerInfo(PowerData power, long levelReq)
      {
        this.power    = power;
        this.levelReq = levelReq;
      }
    }

    /// <summary>
    /// Sums power modifiers into one set of values. Multipliers start at 1 and counters at 0, so an
    /// added modifier such as xp_mult 0.25 gives 1.25.
    /// </summary>
    public class Powers
    {
      public string heroUid = string.Empty;

      public double xp_mult         = 1;
      public double gold_mult       = 1;
      public double cooldown        = 1;
      public double injury_cooldown = 1;
      /// <summary>
      /// This initializer reads Game.instance.data, so even the parameterless constructor needs
      /// game data already loaded.
      /// </summary>
      public double party_survival  = Game.instance.data.Constants.questSurvivalRateBonusPerCompanion;
      public double duration        = 1;

      public long   revive;
      public long   repair;
      public long   loot_count;
      public long   loot_bonus;
      public long   companions;
      public double equip_weight;
      public double hero_weight;
      public double break_chance;
      public double xp_death_mult;

      public bool   hasLeaderPowers;

      /// <summary>
      /// Neutral baseline: multipliers at 1, counters and weights at 0, party survival at the
      /// configured per-companion bonus.
      /// </summary>
      public Powers()
      {
      }

      /// <summary>
      /// In leader mode every unlocked power is applied whatever its target; otherwise only
      /// HERO-targeted ones. A power with condition "leader" always sets hasLeaderPowers but is
      /// skipped unless isLeader. Example at level 5 with powers gated at 1 (hero, xp_mult 0.1), 3
      /// (leader, companions 1) and 8: normal gives xp_mult 1.1, companions 0, hasLeaderPowers
      /// true; leader gives xp_mult 1.1, companions 1.
      /// </summary>
      public Powers(Customer hero, bool isLeader = false)
      {
        this.heroUid = hero.Uid;

        // filter with test
        IEnumerable<Customer.PowerInfo> filteredPowers = hero.PowersInfo.Where(x => x.levelReq <= hero.Level);
        foreach (var powerInfo in filteredPowers)
        {
          if (powerInfo.power.condition == "leader")
          {
            this.hasLeaderPowers = true;

            if (!isLeader)
            {
              continue;
            }
          }

          if ((powerInfo.power.target == Customer.HERO) || isLeader)
          {
            this.AddValue(powerInfo.power.modifierField, Convert.ToDouble(powerInfo.power.modifierValue));
          }
        }
      }

      /// <summary>
      /// Each known field name adds to one member; an unknown name changes nothing. Integer members
      /// go through Convert.ToInt64, which rounds to the nearest whole number, with exact halves
      /// going to the even one, so 1.6 adds 2 and 2.5 adds 2.
      /// </summary>
      public void AddValue(string field, double value)
      {
        if (field == "revive")
        {
          this.revive += Convert.ToInt64(value);
        }

        if (field == "repair")
        {
          this.repair += Convert.ToInt64(value);
        }
          
        if (field == "loot_count")
        {
          this.loot_count += Convert.ToInt64(value);
        }

        if (field == "loot_bonus")
        {
          this.loot_bonus += Convert.ToInt64(value);
        }

        if (field == "companions")
        {
          this.companions += Convert.ToInt64(value);
        }

        if (field == "equip_weight")
        {
          this.equip_weight += value;
        }

        if (field == "hero_weight")
        {
          this.hero_weight += value;
        }

        if (field == "break_chance")
        {
          this.break_chance += value;
        }

        if (field == "xp_mult")
        {
          this.xp_mult += value;
        }

        if (field == "xp_death_mult")
        {
          this.xp_death_mult += value;
        }

        if (field == "gold_mult")
        {
          this.gold_mult += value;
        }

        if (field == "cooldown")
        {
          this.cooldown += value;
        }

        if (field == "injury_cooldown")
        {
          this.injury_cooldown += value;
        }

        if (field == "party_survival")
        {
          this.party_survival += value;
        }

        if (field == "duration")
        {
          this.duration += value;
        }
      }
    }

    /// <summary>
    /// Jewelry is 5 and Usable 6; the equipments iterators yield Jewel before Usable in this same
    /// order, and NUM_EQUIPMENT works out to 7, the slot count.
    /// </summary>
    public enum EquipmentType
    {
      Weapon = 0,
      BodyArmor = 1,
      HelmetArmor = 2,
      GloveArmor = 3,
      BootArmor = 4,
      Jewelry = 5,
      Usable = 6,
      NUM_EQUIPMENT
    }

    /// <summary>
    /// Maps a slot to the short code used by the network aliases; NUM_EQUIPMENT or any other value
    /// yields an empty string.
    /// </summary>
    public string GetEquipmentType(EquipmentType type)
    {
      switch (type)
      {
        case EquipmentType.Weapon:
          return "wp";
        case EquipmentType.BodyArmor:
          return "bd";
        case EquipmentType.HelmetArmor:
          return "ht";
        case EquipmentType.GloveArmor:
          return "gv";
        case EquipmentType.BootArmor:
          return "bt";
        case EquipmentType.Usable:
          return "us";
        case EquipmentType.Jewelry:
          return "jw";
        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// Returns the regular slot field for a type, or null for NUM_EQUIPMENT and other values.
    /// </summary>
    public CustomerEquipment GetEquipment(EquipmentType type)
    {
      switch (type)
      {
        case EquipmentType.Weapon:
          return this.Weapon;
        case EquipmentType.BodyArmor:
          return this.BodyArmor;
        case EquipmentType.HelmetArmor:
          return this.HelmetArmor;
        case EquipmentType.GloveArmor:
          return this.GloveArmor;
        case EquipmentType.BootArmor:
          return this.BootArmor;
        case EquipmentType.Usable:
          return this.Usable;
        case EquipmentType.Jewelry:
          return this.Jewel;
        default:
          return null;
      }
    }

    /// <summary>
    /// PvP counterpart of GetEquipment, with null for values outside the seven slots.
    /// </summary>
    public CustomerEquipment GetPvpEquipment(EquipmentType type)
    {
      switch (type)
      {
        case EquipmentType.Weapon:
          return this.PvpWeapon;
        case EquipmentType.BodyArmor:
          return this.PvpBodyArmor;
        case EquipmentType.HelmetArmor:
          return this.PvpHelmetArmor;
        case EquipmentType.GloveArmor:
          return this.PvpGloveArmor;
        case EquipmentType.BootArmor:
          return this.PvpBootArmor;
        case EquipmentType.Usable:
          return this.PvpUsable;
        case EquipmentType.Jewelry:
          return this.PvpJewel;
        default:
          return null;
      }
    }

    /// <summary>
    /// Must be paired with Shutdown, which removes the same handlers; without Init, cached powers
    /// and summaries are not cleared when the level or equipment changes.
    /// </summary>
    public void Init()
    {
      this.Level.onChange                   += OnCustomerChange;

      foreach (var kv in equipments)
      {
        kv.Value.callbackContext.onChanges  += OnEquipmentChanges;
      }
      foreach (var kv in pvpEquipments)
      {
        kv.Value.callbackContext.onChanges  += OnEquipmentChanges;
      }
    }

    /// <summary>
    /// Removes exactly the handlers Init added, from both slot sets.
    /// </summary>
    public void Shutdown()
    {
      this.Level.onChange                   -= OnCustomerChange;

      foreach (var kv in equipments)
      {
        kv.Value.callbackContext.onChanges  -= OnEquipmentChanges;
      }
      foreach (var kv in pvpEquipments)
      {
        kv.Value.callbackContext.onChanges  -= OnEquipmentChanges;
      }
    }

    /// <summary>
    /// Raised after the caches are cleared, so a listener that reads powers or GetHeroPowerInfo
    /// gets rebuilt values.
    /// </summary>
    public System.Action onEquipmentChanges;

    /// <summary>
    /// A level change drops the power totals and the cached summary; the power list stays, since
    /// its level gating is applied when Powers is rebuilt.
    /// </summary>
    void OnCustomerChange(object sender, CallbackArg e)
    {
      this._powers        = null;
      this._leaderPowers  = null;
      this._cached        = null;
    }

    /// <summary>
    /// Equipment changes also drop the power list, because it includes powers granted by equipped
    /// items.
    /// </summary>
    void OnEquipmentChanges(object sender, CallbackArgs es)
    {
      this._powers        = null;
      this._leaderPowers  = null;
      this._powersInfo    = null;
      this._cached        = null;

      Utils.Fire(onEquipmentChanges);
    }

    /// <summary>
    /// Looked up by Uid on first access and kept; a null lookup result is retried on the next
    /// access.
    /// </summary>
    public CustomerData data
    {
      get
      {
        if (this._Data == null)
        {
          this._Data = Game.instance.data.FindCustomer(Uid);
        }

        return this._Data;
      }
    }

    /// <summary>
    /// Not cached: looked up on every read with the current Level.
    /// </summary>
    public HeroUnlockData unlock
    {
      get { return Game.instance.data.FindHeroUnlock(Uid, Level); }
    }

    public HeroUnlockData pvpUnlock
    {
      get { return Game.instance.data.FindPvpHeroUnlock(Uid); }
    }

    /// <summary>
    /// True only when the hero's data is flagged "x", the user's bulk has a uid, and that bulk's
    /// data uid matches this hero's.
    /// </summary>
    public bool isCurrentBulk
    {
      get
      {
        Bulk bulk = Game.instance.user.Bulk;
        return ((data.isBulk == "x") && !string.IsNullOrEmpty(bulk.uid) && (bulk.data.uid == data.uid));
      }
    }

    /// <summary>
    /// Maps an item type code to the grade field of the hero's data. An unknown code returns null;
    /// a null or empty grade means the hero can't use that type (CanUseItemType).
    /// </summary>
    public string GetProficiencyForType(string type)
    {
      switch (type)
      {
        case "ws":
          return data.ws;
        case "wd":
          return data.wd;
        case "wa":
          return data.wa;
        case "wp":
          return data.wp;
        case "wm":
          return data.wm;
        case "wt":
          return data.wt;
        case "wb":
          return data.wb;
        case "wg":
          return data.wg;
        case "ah":
          return data.ah;
        case "am":
          return data.am;
        case "al":
          return data.al;
        case "hh":
          return data.hh;
        case "hl":
          return data.hl;
        case "gh":
          return data.gh;
        case "gl":
          return data.gl;
        case "bh":
          return data.bh;
        case "bl":
          return data.bl;
        case "s":
          return data.s;
        case "uh":
          return data.uh;
        case "up":
          return data.up;
        case "us":
          return data.us;
        case "uw":
          return data.uw;
        case "xl":
          return data.xl;
        case "xp":
          return data.xp;
        case "xr":
          return data.xr;
      }

      return null;
    }

    /// <summary>
    /// Locked if the server flag is set or the hero's uid is absent from the user's "heroes"
    /// modifier list.
    /// </summary>
    public bool isLocked
    {
      get { return ((bool) Locked || !((List<object>) Game.instance.user.Modifier.value["heroes"]).Contains(Uid.value)); }
    }

    /// <summary>
    /// Recruitable only when the server flag is set and the uid is listed in "heroes", so a
    /// recruitable hero is still isLocked.
    /// </summary>
    public bool isRecruitable
    {
      get { return ((bool) Locked && ((List<object>) Game.instance.user.Modifier.value["heroes"]).Contains(Uid.value)); }
    }

    /// <summary>
    /// Decided only by the "pvp_hero" modifier list, independent of Locked.
    /// </summary>
    public bool isPvpLocked
    {
      get { return !((List<object>) Game.instance.user.Modifier.value["pvp_hero"]).Contains(Uid.value); }
    }

    public bool IsBusy
    {
      get { return (QuestAt < 0); }
    }

    public bool IsReady
    {
      // Busy heroes are never ready, even after LocalNextQuestAt has passed.
      get { return (!IsBusy && (LocalNextQuestAt <= DateTime.Now)); }
    }

    /// <summary>
    /// With IsBusy and IsReady, these two split every hero into exactly one of four states;
    /// IsInjured alone separates healing from resting.
    /// </summary>
    public bool IsHealing
    {
      get { return (!IsReady && IsInjured && !IsBusy); }
    }

    public bool IsResting
    {
      get { return (!IsReady && !IsInjured && !IsBusy); }
    }

    public bool IsBoosted
    {
      get { return (Convert.ToDouble(Game.instance.user.Modifier.value["boost." + Uid]) > 0); }
    }

    /// <summary>
    /// The remaining seconds are rounded up, priced through the heal curve, rounded up again, and
    /// kept at least 1; it is 0 once the time has passed. E.g. 90.2 s → 91 into the curve; a curve
    /// result of 2.3 → 3.
    /// </summary>
    public long healGemCost
    {
      get
      {
        TimeSpan timeDiff     = LocalNextQuestAt.Get() - DateTime.Now;
        if (timeDiff.TotalSeconds > 0)
        {
          double rawCost      = Utils.applySegmentedCurve(Game.instance.data.healCurves, (long) Math.Ceiling(timeDiff.TotalSeconds));
          return Math.Max(1, (long) Math.Ceiling(rawCost));
        }

        return 0;
      }
    }

    public long healDiscountedGemCost
    {
      get
      {
        long healCost     = this.healGemCost;
        // The discount is rounded up and taken off, with a floor of 1. Cost 10 with discount 0.25
        // → 10 − 3 = 7; cost 1 → 1. A busy hero is never ready, so it gets at least 1 even when
        // healGemCost is 0.
        return this.IsReady ? 0 : Math.Max(1, healCost - Mathf.CeilToInt(healCost * Game.instance.data.Constants.questHealAllDiscount));
      }
    }

    /// <summary>
    /// Non-leader power totals, rebuilt on first read after a change handler cleared them.
    /// </summary>
    public Powers powers
    {
      get
      {
        if (this._powers == null)
        {
          this._powers        = new Powers(this, false);
        }

        return this._powers;
      }
    }

    /// <summary>
    /// Totals with every power applied, used by maximumQuestCompanions for the companions bonus.
    /// </summary>
    public Powers leaderPowers
    {
      get
      {
        if (this._leaderPowers == null)
        {
          this._leaderPowers  = new Powers(this, true);
        }

        return this._leaderPowers;
      }
    }

    /// <summary>
    /// Reads innate powers l1P, l2P, l3P in order with level requirements l1, l2, l3, stopping at
    /// the first null slot, so an empty slot hides the ones after it. After slot 3, cap_req reaches
    /// 4, no slot matches, and the loop ends.
    /// </summary>
    public List<PowerInfo> PowersInfo
    {
      get
      {
        if (this._powersInfo == null)
        {
          this._powersInfo  = new List<PowerInfo>();

          object   uid      = null;
          int      cap_req  = 1;
          do
          {
            uid = null;

            if (cap_req == 1)
            {
              uid = this.data.l1P;
            }
            else
            if (cap_req == 2)
            {
              uid = this.data.l2P;
            }
            else
            if (cap_req == 3)
            {
              uid = this.data.l3P;
            }

            if (uid != null)
            {
              if (cap_req == 1)
              {
                this._powersInfo.Add(new PowerInfo(Game.instance.data.FindPower(uid as string), data.l1));
              }
              else
              if (cap_req == 2)
              {
                this._powersInfo.Add(new PowerInfo(Game.instance.data.FindPower(uid as string), data.l2));
              }
              else
              if (cap_req == 3)
              {
                this._powersInfo.Add(new PowerInfo(Game.instance.data.FindPower(uid as string), data.l3));
              }

              cap_req += 1;
            }
          }
          while (uid != null);

          // equipment powers

          foreach (var kv in this.equipments)
          {
            if (!string.IsNullOrEmpty(kv.Value.uid))
            {
              ItemData data         = Game.instance.data.FindItem(kv.Value.uid);
              if (data != null)
              {
                InventoryItemProxy p = Game.instance.user.FindInventoryItemProxyByUid(data.uid);
                if ((p != null) && (p.InventoryItem.EquipPowers != null) && (p.InventoryItem.EquipPowers.value != null))
                {
                  foreach (var valuePair in p.InventoryItem.EquipPowers.value)
                  {
                    if ((long) valuePair.Value <= kv.Value.quality)
                    {
                      PowerData data1 = Game.instance.data.FindPower(valuePair.Key);
                      this._powersInfo.Add(new PowerInfo(data1, 0));
                    }
                  }
                }
              }
            }
          }
        }
        return this._powersInfo;
      }
    }

    /// <summary>
    /// Reads pvp1, pvp2, pvp3 in order, stopping at the first null, and gives them storyReq 1, 2
    /// and 3.
    /// </summary>
    public List<PvpPowerInfo> pvpPowersInfo
    {
      get
      {
        if (this._pvpPowersInfo == null)
        {
          this._pvpPowersInfo = new List<PvpPowerInfo>();

          object  uid         = null;
          int     cap_req     = 0;
          do
          {
            uid     = null;

            if (cap_req == 0)
            {
              uid = this.data.pvp1;
            }
            else
            if (cap_req == 1)
            {
              uid = this.data.pvp2;
            }
            else
            if (cap_req == 2)
            {
              uid = this.data.pvp3;
            }

            if (uid != null)
            {
              if (cap_req == 0)
              {
                this._pvpPowersInfo.Add(new PvpPowerInfo(Game.instance.data.FindPvPPower(uid as string), cap_req + 1));
              }
              else
              if (cap_req == 1)
              {
                this._pvpPowersInfo.Add(new PvpPowerInfo(Game.instance.data.FindPvPPower(uid as string), cap_req + 1));
              }
              else
              if (cap_req == 2)
              {
                this._pvpPowersInfo.Add(new PvpPowerInfo(Game.instance.data.FindPvPPower(uid as string), cap_req + 1));
              }

              cap_req += 1;
            }
          }
          while (uid != null);
        }

        return this._pvpPowersInfo;
      }
    }

    /// <summary>
    /// The head and dialog names build on the data's hdAsset, while the full-body name builds on
    /// Uid.
    /// </summary>
    public string headTextureName
    {
      get { return data.hdAsset + "_head"; }
    }

    public string fullTextureName
    {
      get { return Uid + "_full"; }
    }

    public string dialogAssetName
    {
      get { return data.hdAsset + "_dialog"; }
    }

    /// <summary>
    /// Clamps the target level at the maximum. With a maximum of 50, oldLevel 48 reads level 49's
    /// xp, while both 49 and 50 read level 50's.
    /// </summary>
    public long oldNextLevelXp
    {
      get  
      { 
        long lvl = (oldLevel + 1 >= Game.instance.data.Constants.maximumHeroLevel) ? Game.instance.data.Constants.maximumHeroLevel : oldLevel + 1; 
        return Game.instance.data.GetHeroLevel(lvl).xp;
      }
    }

    public override long nextLevelXp
    {
      get
      { 
        long lvl = (Level.value + 1 >= Game.instance.data.Constants.maximumHeroLevel) ? Game.instance.data.Constants.maximumHeroLevel : Level.value + 1; 
        return Game.instance.data.GetHeroLevel(lvl).xp;
      }
    }

    /// <summary>
    /// Returns 0 when the user's modifiers lack a "&lt;uid&gt;_max_level" entry.
    /// </summary>
    public long maxLevel
    {
      get
      {
        if (Game.instance.user.Modifier.value.ContainsKey(Uid.value + "_max_level"))
        {
          return Convert.ToInt64(Game.instance.user.Modifier.value[Uid.value + "_max_level"]);
        }
        else
        {
          return 0;
        }
      }
    }

    public bool InQuest
    {
      get
      {
        return (QuestAt == -1);
      }
    }

    /// <summary>
    /// Takes the highest companion threshold the level reaches, adds the leader powers' companions
    /// bonus, and caps at 5. A level between companion2Level and companion3Level gives 2; a leader
    /// bonus of 1 makes 3, and a bonus of 4 caps at 5. Below companion1Level the base is 0.
    /// </summary>
    public long maximumQuestCompanions
    {
      get
      {
        long max  = 0;
        if (Level >= Game.instance.data.Constants.companion5Level)
        {
          max      = 5;
        }
        else
        if (Level >= Game.instance.data.Constants.companion4Level)
        {
          max      = 4;
        }
        else
        if (Level >= Game.instance.data.Constants.companion3Level)
        {
          max      = 3;
        }
        else
        if (Level >= Game.instance.data.Constants.companion2Level)
        {
          max      = 2;
        }
        else
        if (Level >= Game.instance.data.Constants.companion1Level)
        {
          max      = 1;
        }
          
        max       += this.leaderPowers.companions;

        return Math.Min(5, max);
      }
    }

    /// <summary>
    /// Quest ids are the uid plus a two-digit number, so Story 4 looks up uid + "05". Returns null
    /// when the hero isn't in "heroes", the quest doesn't exist, or its level exceeds the hero's
    /// Level.
    /// </summary>
    public QuestData availableQuestData
    {
      get
      {
        var heroes  = Game.instance.user.Modifier.value["heroes"] as List<object>;
        if (!heroes.Contains(Uid.value))
        {
          return null;
        }

        long level  = Story + 1;
        QuestData newQuestData = Game.instance.data.FindQuest(Uid.value + string.Format("{0:00}", level));
        return newQuestData != null && newQuestData.level <= Level ? newQuestData : null;
      }
    }

    /// <summary>
    /// Collects quests 01 up to the "&lt;uid&gt;_max_level" modifier, stopping at the first missing
    /// id, so a gap ends the list early.
    /// </summary>
    public List<QuestData> allQuestsData
    {
      get
      {
        var heroes = Game.instance.user.Modifier.value["heroes"] as List<object>;
        if (!heroes.Contains(Uid.value))
        {
          return null;
        }

        var availableQuests = new List<QuestData>();
        for (int n = 1; n <= (long)Game.instance.user.Modifier.value[Uid.value + "_max_level"]; n++)
        {
          var q = Game.instance.data.FindQuest(Uid.value + string.Format("{0:00}", n));
          if (q == null)
          {
            break;
          }

          availableQuests.Add(q);
        }

        return availableQuests;
      }
    }

    /// <summary>
    /// "*" matches anything; null or empty matches nothing. A string that is an item key must match
    /// an equipped uid exactly; otherwise it is compared with each equipped item's type. Either way
    /// the equipped quality must be at least the given quality, and only regular slots are checked.
    /// </summary>
    public bool HasRequiredItem(string equipment, long quality)
    {
      if (equipment == "*")
      {
        return true;
      }
      else
      if (!string.IsNullOrEmpty(equipment))
      {
        bool byUid  = Game.instance.data.Items.ContainsKey(equipment);
        foreach (var customerEquip in equipments)
        {
          if ((customerEquip.Value != null) && !string.IsNullOrEmpty(customerEquip.Value.uid))
          {
            if (byUid)
            {
              if ((customerEquip.Value.uid == equipment) && (customerEquip.Value.quality >= quality))
              {
                return true;
              }
            }
            else
            {
              ItemData itemData  = Game.instance.data.FindItem(customerEquip.Value.uid);
              if ((itemData.type == equipment) && (customerEquip.Value.quality >= quality))
              {
                return true;
              }
            }
            
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Clears only the power list; already built Powers totals and the cached summary keep their
    /// values until a change handler clears them.
    /// </summary>
    public void ResetHeroPowers()
    {
      this._powersInfo = null;
    }

    /// <summary>
    /// Finds which of the quest's five companion slots holds this hero; n stays 0 when none does,
    /// and 0 is what is passed on.
    /// </summary>
    public KeyValuePair<string, long> GetRequiredItem(QuestData questData)
    {
      int n = 0;
      if (Uid.value == questData.companion1)
      {
        n = 1;
      }
      else
      if (Uid.value == questData.companion2)
      {
        n = 2;
      }
      else
      if (Uid.value == questData.companion3)
      {
        n = 3;
      }
      else
      if (Uid.value == questData.companion4)
      {
        n = 4;
      }
      else
      if (Uid.value == questData.companion5)
      {
        n = 5;
      }

      return new KeyValuePair<string, long>(questData.GetEquipment(n), questData.GetEquipmentQuantity(n));
    }

    /// <summary>
    /// Spends xp level by level while it strictly exceeds the next requirement, so exactly enough
    /// does not count. At Level 3 with level-4 xp 100 and level-5 xp 150, gaining 260 gives 2: 260
    /// &gt; 100 leaves 160, 160 &gt; 150 leaves 10. It stops at the maximum level.
    /// </summary>
    public int EvaluateLevelUpCountFromXp(long gainedXp)
    {
      var nLevelUp      = 0;
      var nNextLevelXp  = this.nextLevelXp;
      
      for
      (
        ;
        (gainedXp > nNextLevelXp) && (Level + nLevelUp < Game.instance.data.Constants.maximumHeroLevel);
        nLevelUp += 1, gainedXp -= nNextLevelXp, nNextLevelXp = Game.instance.data.GetHeroLevel(Math.Min(Level.value + nLevelUp + 1, Game.instance.data.Constants.maximumHeroLevel)).xp
      ) {}

      return nLevelUp;
    }

    public bool CanUseItemType(string itemType)
    {
      return !string.IsNullOrEmpty(this.GetProficiencyForType(itemType));
    }
      
    /// <summary>
    /// Built once from every type in InventoryItem.ITEM_TYPES, keyed by the grade string as stored;
    /// a grade the hero has no types for returns an empty sequence.
    /// </summary>
    public IEnumerable<string> GetWeaponsProficiencies(string proficiency)
    {
      if (this.weaponsProficiencies == null)
      {
        this.weaponsProficiencies = new Dictionary<string, List<string>>();

        foreach (var itemTypes in InventoryItem.ITEM_TYPES.Values)
        {
          foreach (var itemType in itemTypes)
          {
            var customerProficiency = this.GetProficiencyForType(itemType);
            if (!string.IsNullOrEmpty(customerProficiency))
            {
              Utils.AddValueToList(this.weaponsProficiencies, customerProficiency, itemType);
            }
          }
        }
      }

      if (this.weaponsProficiencies.ContainsKey(proficiency))
      {
        return this.weaponsProficiencies[proficiency];
      }

      return Enumerable.Empty<string>();
    }

    /// <summary>
    /// Case-sensitive match on the stored grade; anything else, including no grade, gives a
    /// multiplier of 0.
    /// </summary>
    public float GetProficiencyMultiplier(string itemType)
    {
      string prof = GetProficiencyForType(itemType);
      switch (prof)
      {
        case CUSTOMER_PROFICIENCY_S:
          return Game.instance.data.Constants.weaponProficiencyMultiplierS;
        case CUSTOMER_PROFICIENCY_A:
          return Game.instance.data.Constants.weaponProficiencyMultiplierA;
        case CUSTOMER_PROFICIENCY_B:
          return Game.instance.data.Constants.weaponProficiencyMultiplierB;
        case CUSTOMER_PROFICIENCY_C:
          return Game.instance.data.Constants.weaponProficiencyMultiplierC;
        case CUSTOMER_PROFICIENCY_D:
          return Game.instance.data.Constants.weaponProficiencyMultiplierD;
      }

      return 0;
    }

    /// <summary>
    /// Upper-cases the grade before matching. An unmatched or missing grade caches value 0, white
    /// and the raw grade, which may be null. Entries are computed once per item type.
    /// </summary>
    public WeaponInfo GetWeaponProficiency(string itemType)
    {
      if (!_weaponProficiencies.ContainsKey(itemType))
      {
        string prof   = GetProficiencyForType(itemType);
        if (!string.IsNullOrEmpty(prof))
        {
          prof        = prof.ToUpper();
        }

        double value  = 0;
        Color color   = Color.white;

        if (prof == CUSTOMER_PROFICIENCY_S)
        {
          color       = CUSTOMER_PROFICIENCY_S_COLOR;
          value       = Game.instance.data.Constants.weaponProficiencyMultiplierS;
        }
        else
        if (prof == CUSTOMER_PROFICIENCY_A)
        {
          color       = CUSTOMER_PROFICIENCY_A_COLOR;
          value       = Game.instance.data.Constants.weaponProficiencyMultiplierA;
        }
        else
        if (prof == CUSTOMER_PROFICIENCY_B)
        {
          color       = CUSTOMER_PROFICIENCY_B_COLOR;
          value       = Game.instance.data.Constants.weaponProficiencyMultiplierB;
        }
        else
        if (prof == CUSTOMER_PROFICIENCY_C)
        {
          color       = CUSTOMER_PROFICIENCY_C_COLOR;
          value       = Game.instance.data.Constants.weaponProficiencyMultiplierC;
        }
        else
        if (prof == CUSTOMER_PROFICIENCY_D)
        {
          color       = CUSTOMER_PROFICIENCY_D_COLOR;
          value       = Game.instance.data.Constants.weaponProficiencyMultiplierD;
        }

        _weaponProficiencies.Add(itemType, new WeaponInfo(prof, value, color));
      }
      return _weaponProficiencies[itemType];
    }

    /// <summary>
    /// Starts at 1, subtracts a per-level penalty for the level gap and a penalty scaled by the
    /// missing proficiency, then clamps to [0, 1]. E.g. level delta value 0.05 with gap 4 takes
    /// 0.2; multiplier 0.8 with proficiency value 0.5 takes 0.1; result 0.7. A type the hero can't
    /// use has multiplier 0 and loses the full proficiency value.
    /// </summary>
    public float GetItemAdequacy(long itemLevel, string itemType)
    {
      float levelDiff   = Mathf.Abs(this.Level.value - itemLevel);
      float weaponMult  = GetProficiencyMultiplier(itemType);
      float result      = 1;

      result            -= Game.instance.data.Constants.itemAdequacyLevelDeltaValue * levelDiff;
      result            -= (1 - weaponMult) * Game.instance.data.Constants.itemAdequacyProficiencyValue;

      return Math.Max(0, Math.Min(1, result));
    }

    /// <summary>
    /// Compares b to a, so sorting with it puts the most adequate items first.
    /// </summary>
    public int CompareAdequacies(object itemA, object itemB)
    {
      InventoryItem a   = itemA as InventoryItem;
      InventoryItem b   = itemB as InventoryItem;
      float aVal        = this.GetItemAdequacy(a.itemData.level, a.itemData.type);
      float bVal        = this.GetItemAdequacy(b.itemData.level, b.itemData.type);
      return (bVal.CompareTo(aVal));
    }

    public void SortItemsByAdequacy(InventoryItem[] items)
    {
      // The array is passed as object[] through array covariance, so the sort reorders the
      // caller's array.
      Utils.Quicksort((object[]) items, CompareAdequacies);
    }

    public WeaponInfo GetWeaponAdequacy(InventoryItem ii)
    {
      string itemType = ii.itemData.type;
      string cacheKey = itemType + "_" + ii.itemData.level + "_" + this.Level.value;
      if (!_weaponAdequacies.ContainsKey(cacheKey))
      {
        string prof     = GetProficiencyForType(itemType);
        if (!string.IsNullOrEmpty(prof))
        {
          prof          = prof.ToUpper();
        }

        // Raises the grade's multiplier to the absolute level gap: 0.9 with gap 2 gives 0.81. With
        // no gap the value is 1 for any grade, including a missing one with multiplier 0.
        double value    = Mathf.Pow((float) GetWeaponProficiency(itemType).value, Mathf.Abs(ii.itemData.level - this.Level));
        Color color     = Color.white;

        if (prof == CUSTOMER_PROFICIENCY_S)
        {
          color         = CUSTOMER_PROFICIENCY_S_COLOR;
        }
        else
        if (prof == CUSTOMER_PROFICIENCY_A)
        {
          color         = CUSTOMER_PROFICIENCY_A_COLOR;
        }
        else
        if (prof == CUSTOMER_PROFICIENCY_B)
        {
          color         = CUSTOMER_PROFICIENCY_B_COLOR;
        }
        else
        if (prof == CUSTOMER_PROFICIENCY_C)
        {
          color         = CUSTOMER_PROFICIENCY_C_COLOR;
        }
        else
        if (prof == CUSTOMER_PROFICIENCY_D)
        {
          color         = CUSTOMER_PROFICIENCY_D_COLOR;
        }

        _weaponAdequacies.Add(cacheKey, new WeaponInfo(prof, value, color));
      }

      return _weaponAdequacies[cacheKey];
    }

    public float GetItemBreakChance(float adequacy, int quality)
    {
      // One minus adequacy raised to the configured power, kept at least the minimum before the
      // quality multiplier. Adequacy 0.8 with power 2 gives 0.36; a quality multiplier of 0.5
      // gives 0.18. Because the minimum is applied first, the final chance can fall below it.
      float chance    = Mathf.Max(Game.instance.data.Constants.minimumBreakChance, 1 - Mathf.Pow(adequacy, Game.instance.data.Constants.itemAdequacyToBreakChancePower));

      // apply quality multiplier
      float mult;
      switch (quality)
      {
        // Quality 0 and any value outside 1 through 16 use multiplier 1.
        case 0:
        default:
          mult  = 1;
          break;
        case 1:
          mult  = Game.instance.data.Constants.breakChanceQuality1Mult;
          break;
        case 2:
          mult  = Game.instance.data.Constants.breakChanceQuality2Mult;
          break;
        case 3:
          mult  = Game.instance.data.Constants.breakChanceQuality3Mult;
          break;
        case 4:
          mult  = Game.instance.data.Constants.breakChanceQuality4Mult;
          break;
        case 5:
          mult  = Game.instance.data.Constants.breakChanceQuality5Mult;
          break;
        case 6:
          mult  = Game.instance.data.Constants.breakChanceQuality6Mult;
          break;
        case 7:
          mult  = Game.instance.data.Constants.breakChanceQuality7Mult;
          break;
        case 8:
          mult  = Game.instance.data.Constants.breakChanceQuality8Mult;
          break;
        case 9:
          mult  = Game.instance.data.Constants.breakChanceQuality9Mult;
          break;
        case 10:
          mult  = Game.instance.data.Constants.breakChanceQuality10Mult;
          break;
        case 11:
          mult  = Game.instance.data.Constants.breakChanceQuality11Mult;
          break;
        case 12:
          mult  = Game.instance.data.Constants.breakChanceQuality12Mult;
          break;
        case 13:
          mult  = Game.instance.data.Constants.breakChanceQuality13Mult;
          break;
        case 14:
          mult  = Game.instance.data.Constants.breakChanceQuality14Mult;
          break;
        case 15:
          mult  = Game.instance.data.Constants.breakChanceQuality15Mult;
          break;
        case 16:
          mult  = Game.instance.data.Constants.breakChanceQuality16Mult;
          break;
      }
      chance *= mult;

      return chance;
    }

    /// <summary>
    /// Checks regular slots only; PvP slots are ignored.
    /// </summary>
    public bool HasBrokenItems
    {
      get
      {
        foreach (var i in this.equipments)
        {
          if ((i.Value != null) && (i.Value.broken == true))
          {
            return true;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// The discount is applied per broken item with a floor of 1 each: cost 40 at 0.1 gives 36, and
    /// cost 1 still gives 1.
    /// </summary>
    public long BrokenItemsDiscountedRepairCost
    {
      get
      {
        float discount  = Game.instance.data.Constants.questRepairAllDiscount;
        long total      = 0;

        foreach (var i in this.equipments)
        {
          if ((i.Value != null) && (i.Value.broken == true))
          {
            long cost   = InventoryItem.CalculateRepairCost(i.Value.uid, Convert.ToInt32(i.Value.quality));
            total       += Math.Max(1, cost - Mathf.CeilToInt(cost * discount));
          }
        }

        return total;
      }
    }

    /// <summary>
    /// Empty slots count as inadequate, as do items below the adequacy threshold; slots whose item
    /// data isn't found are not counted. True at 4 or more of the 7 regular slots.
    /// </summary>
    public bool HasInadequateItems
    {
      get
      {
        int countUnadequateItems  = 0;

        foreach (var i in this.equipments)
        {
          if ((i.Value != null) && string.IsNullOrEmpty(i.Value.uid))
          {
            countUnadequateItems  += 1;
          }
          else
          {
            ItemData item         = Game.instance.data.FindItem(i.Value.uid);
            if (item != null)
            {
              float adequacy      = GetItemAdequacy(item.level, item.type);
              if (adequacy < Game.instance.data.Constants.equipmentAdequacyThreshold)
              {
                countUnadequateItems += 1;
              }
            }
          }
        }

        return countUnadequateItems > 3;
      }
    }

    /// <summary>
    /// Uses the same slot codes as GetEquipmentType; an unknown code returns false.
    /// </summary>
    public bool HasBrokenEquipmentByType(string type)
    {
      switch (type)
      {
        case "wp":
          return (bool) Weapon.broken;
        case "bd":
          return (bool) BodyArmor.broken;
        case "ht":
          return (bool) HelmetArmor.broken;
        case "gv":
          return (bool) GloveArmor.broken;
        case "bt":
          return (bool) BootArmor.broken;
        case "us":
          return (bool) Usable.broken;
        case "jw":
          return (bool) Jewel.broken;
      }

      return false;
    }

    public bool HasEquipedType(string type)
    {
      switch (type)
      {
        case "wp":
          return !string.IsNullOrEmpty(Weapon.uid);
        case "bd":
          return !string.IsNullOrEmpty(BodyArmor.uid);
        case "ht":
          return !string.IsNullOrEmpty(HelmetArmor.uid);
        case "gv":
          return !string.IsNullOrEmpty(GloveArmor.uid);
        case "bt":
          return !string.IsNullOrEmpty(BootArmor.uid);
        case "us":
          return !string.IsNullOrEmpty(Usable.uid);
        case "jw":
          return !string.IsNullOrEmpty(Jewel.uid);
      }

      return false;
    }

    /// <summary>
    /// An iterator, so each enumeration reads the slot fields afresh in enum order; holding the
    /// sequence does not freeze the slots.
    /// </summary>
    public IEnumerable<KeyValuePair<EquipmentType, CustomerEquipment>> equipments
    {
      get
      {
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.Weapon, this.Weapon);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.BodyArmor, this.BodyArmor);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.HelmetArmor, this.HelmetArmor);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.GloveArmor, this.GloveArmor);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.BootArmor, this.BootArmor);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.Jewelry, this.Jewel);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.Usable, this.Usable);
      }
    }

    public IEnumerable<KeyValuePair<EquipmentType, CustomerEquipment>> pvpEquipments
    {
      get
      {
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.Weapon, this.PvpWeapon);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.BodyArmor, this.PvpBodyArmor);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.HelmetArmor, this.PvpHelmetArmor);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.GloveArmor, this.PvpGloveArmor);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.BootArmor, this.PvpBootArmor);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.Jewelry, this.PvpJewel);
        yield return new KeyValuePair<EquipmentType,CustomerEquipment>(EquipmentType.Usable, this.PvpUsable);
      }
    }

    /// <summary>
    /// The cache is used only when no powers are passed and isPvp is false, and only while the
    /// stored boost modifier equals the user's current one. Results computed with caller-supplied
    /// powers, or for PvP, are never stored.
    /// </summary>
    public HeroPowerInfo GetHeroPowerInfo(Powers powers = null, bool isPvp = false)
    {
      bool update = false;
      if ((powers == null) && !isPvp)
      {
        powers = this.powers;
        if ((this._cached != null) && (this._cached.boostModifier == Convert.ToDouble(Game.instance.user.Modifier.value["boost." + Uid])))
        {
          return this._cached;
        }
        update = true;
      }

      ConstantsData constants   = Game.instance.data.Constants;
      HeroPowerInfo info        = new HeroPowerInfo();
      var isComplete            = true;
      var equips                = !isPvp ? this.equipments : this.pvpEquipments;
      
      foreach (var kv in equips)
      {
        var customerEquip = kv.Value;
        // if this is PvP and the equip is a copy of the welcome hall
        if (isPvp && customerEquip.copy)
        {
          customerEquip = this.GetEquipment(kv.Key);
        }

        // A slot adds power only if it is filled and unbroken; any other slot prevents the set
        // bonus.
        if ((customerEquip != null) && !string.IsNullOrEmpty(customerEquip.uid) && !customerEquip.broken)
        {
          string uid  = customerEquip.uid;
          long quality  = customerEquip.quality;
          ItemData item = Game.instance.data.FindItem(uid);

          // Each item adds its power times the multiplier for its quality, rounded per item. A
          // quality outside 0 through 16 adds nothing but still counts as filled.
          if ((quality >= 0) && (quality <= 16))
          {
            switch ((int) quality)
            {
              case 0:
                info.equipPower    += Utils.RealRound(item.power * constants.quality0EquipMultiplier);
                break;
              case 1:
                info.equipPower    += Utils.RealRound(item.power * constants.quality1EquipMultiplier);
                break;
              case 2:
                info.equipPower    += Utils.RealRound(item.power * constants.quality2EquipMultiplier);
                break;
              case 3:
                info.equipPower    += Utils.RealRound(item.power * constants.quality3EquipMultiplier);
                break;
              case 4:
                info.equipPower    += Utils.RealRound(item.power * constants.quality4EquipMultiplier);
                break;
              case 5:
                info.equipPower    += Utils.RealRound(item.power * constants.quality5EquipMultiplier);
                break;
              case 6:
                info.equipPower    += Utils.RealRound(item.power * constants.quality6EquipMultiplier);
                break;
              case 7:
                info.equipPower    += Utils.RealRound(item.power * constants.quality7EquipMultiplier);
                break;
              case 8:
                info.equipPower    += Utils.RealRound(item.power * constants.quality8EquipMultiplier);
                break;
              case 9:
                info.equipPower    += Utils.RealRound(item.power * constants.quality9EquipMultiplier);
                break;
              case 10:
                info.equipPower    += Utils.RealRound(item.power * constants.quality10EquipMultiplier);
                break;
              case 11:
                info.equipPower    += Utils.RealRound(item.power * constants.quality11EquipMultiplier);
                break;
              case 12:
                info.equipPower    += Utils.RealRound(item.power * constants.quality12EquipMultiplier);
                break;
              case 13:
                info.equipPower    += Utils.RealRound(item.power * constants.quality13EquipMultiplier);
                break;
              case 14:
                info.equipPower    += Utils.RealRound(item.power * constants.quality14EquipMultiplier);
                break;
              case 15:
                info.equipPower    += Utils.RealRound(item.power * constants.quality15EquipMultiplier);
                break;
              case 16:
                info.equipPower    += Utils.RealRound(item.power * constants.quality16EquipMultiplier);
                break;
            }
          }

          // Adequacy is measured against the hero's current Level even for PvP slots; one
          // inadequate item cancels the set bonus.
          if (GetItemAdequacy(item.level, item.type) < Game.instance.data.Constants.equipmentAdequacyThreshold)
          {
            isComplete              = false;
          }
        }
        else
        {
          isComplete                = false;
        }
      }

      if (isComplete)
      {
        // Granted only when every slot is filled, unbroken and adequate, as a fraction of the
        // summed equipment power.
        info.equipSetPower     = info.equipPower * constants.equipmentSetBonus;
      }

      info.heroPower                  = data.power;
    
      // Base data power plus the level table's power scaled by the hero's multiplier, e.g. 20 + 40
      // × 2 = 100.
      info.heroPower                  += Game.instance.data.GetHeroLevel(Level).power * data.multiplier;

      // PvP skips skill weights, boost and caching, matching pvpPower, which sums only hero,
      // equipment and set power.
      if (!isPvp)
      {
        if (powers != null)
        {
          // Skill powers are the weights applied to base values: hero 100 at weight 0.1 gives 10;
          // equipment 50 at weight 0.2 gives 10.
          info.heroSkillsPower          = info.heroPower * powers.hero_weight;
          info.equipSkillsPower         = info.equipPower * powers.equip_weight;
          info.hasLeaderPowers          = powers.hasLeaderPowers;
        }

        info.boostModifier              = Convert.ToDouble(Game.instance.user.Modifier.value["boost." + Uid]);
        if (info.boostModifier > 0)
        {
          // info.power is read before boostPower is set, so the boost scales everything except
          // itself: a pre-boost total of 170 at modifier 0.5 adds 85, making 255.
          info.boostPower               = Utils.RealRound(info.power * info.boostModifier);
        }

        if (update)
        {
          this._cached                  = info;
        }
      }

      return info;
    }
  }
}
