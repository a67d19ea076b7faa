#!/usr/bin/env python3
"""Writes the game's static data and language files from readable JSON.

    python3 tools/staticdata/build.py

reads   tools/staticdata/staticdata.json  (rows of every StaticData table)
        tools/staticdata/texts.json       (English texts, the 19 TextData dictionaries)
writes  src/Assets/StreamingAssets/bundles/win/high/staticdata/staticdata.bytes
        src/Assets/StreamingAssets/bundles/win/high/staticdata/staticdata_hash.txt
        src/Assets/Resources/Languages/en.bytes
        src/Assets/Resources/Languages/<lang>.bytes for each texts.<lang>.json

The files are in the .NET BinaryReader form that StaticData.DeSerialize
(src/Bellanor/StaticData.cs) and TextData.DeSerialize
(src/Assets/Scripts/Data/TextData.cs) read: little-endian numbers, bool as one
byte, strings as UTF-8 with a 7-bit-encoded length prefix, dictionaries and
lists as a UInt16 count followed by the entries (dictionaries: the key string,
then the row).

There is one writer function per *Data class below, each writing the fields in
the order of that class's DeSerialize (the C# file is named above it). A row
may leave out a field: it is then written as 0, "" or false. A row key that no
writer reads is an error (it catches misspelt field names). In a dictionary
table the row's "uid" defaults to its key.
Python 3, standard library only.
"""

import hashlib
import json
import os
import struct
import sys

ROOT = os.path.normpath(os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", ".."))
HERE = os.path.join(ROOT, "tools", "staticdata")
STATICDATA_DIR = os.path.join(ROOT, "src", "Assets", "StreamingAssets", "bundles", "win", "high", "staticdata")
LANGUAGES_DIR = os.path.join(ROOT, "src", "Assets", "Resources", "Languages")


class Row(object):
    """A JSON row; remembers which keys the writer read."""

    def __init__(self, data, where, implicit=None):
        if not isinstance(data, dict):
            raise ValueError("%s: a row must be a JSON object" % where)
        self.data = data
        self.where = where
        self.implicit = implicit or {}
        self.read = set()

    def get(self, key, default):
        self.read.add(key)
        if key in self.data:
            return self.data[key]
        return self.implicit.get(key, default)

    def check_all_read(self):
        unknown = [k for k in self.data if k not in self.read]
        if unknown:
            raise ValueError("%s: unknown field(s) %s" % (self.where, ", ".join(unknown)))


class Writer(object):
    """The BinaryWriter side of System.IO.BinaryReader."""

    def __init__(self):
        self.out = bytearray()

    def _pack(self, fmt, value, r, key):
        try:
            self.out += struct.pack("<" + fmt, value)
        except struct.error as e:
            raise ValueError("%s.%s = %r: %s" % (r.where, key, value, e))

    # BinaryReader.ReadString: 7-bit-encoded byte length, then UTF-8
    def raw_string(self, s):
        b = s.encode("utf-8")
        n = len(b)
        while n >= 0x80:
            self.out.append((n & 0x7F) | 0x80)
            n >>= 7
        self.out.append(n)
        self.out += b

    def raw_count(self, n, where):
        if n > 0xFFFF:
            raise ValueError("%s: more than 65535 entries" % where)
        self.out += struct.pack("<H", n)

    def string(self, r, key):
        v = r.get(key, "")
        if v is None:
            v = ""
        if not isinstance(v, str):
            raise ValueError("%s.%s: a string is expected, got %r" % (r.where, key, v))
        self.raw_string(v)

    def byte(self, r, key):      self._pack("B", int(r.get(key, 0)), r, key)
    def bool_byte(self, r, key): self._pack("B", 1 if r.get(key, False) else 0, r, key)
    def int16(self, r, key):     self._pack("h", int(r.get(key, 0)), r, key)
    def uint16(self, r, key):    self._pack("H", int(r.get(key, 0)), r, key)
    def int32(self, r, key):     self._pack("i", int(r.get(key, 0)), r, key)
    def int64(self, r, key):     self._pack("q", int(r.get(key, 0)), r, key)
    def single(self, r, key):    self._pack("f", float(r.get(key, 0)), r, key)
    def double(self, r, key):    self._pack("d", float(r.get(key, 0)), r, key)

    # a List<T> inside a row: UInt16 count, then each entry
    def list(self, r, key, write_row):
        rows = r.get(key, [])
        self.raw_count(len(rows), "%s.%s" % (r.where, key))
        for i, row in enumerate(rows):
            write_row_checked(self, write_row, Row(row, "%s.%s[%d]" % (r.where, key, i)))

    # List<string>: UInt16 count, then each string
    def string_list(self, r, key):
        values = r.get(key, [])
        self.raw_count(len(values), "%s.%s" % (r.where, key))
        for v in values:
            self.raw_string(v)

    # List<List<int>> of bytes (LayoutRawData): UInt16 count, then per inner list UInt16 count + bytes
    def byte_lists(self, r, key):
        lists = r.get(key, [])
        self.raw_count(len(lists), "%s.%s" % (r.where, key))
        for inner in lists:
            self.raw_count(len(inner), "%s.%s" % (r.where, key))
            for v in inner:
                self.out += struct.pack("<B", v)

    # Dictionary<string, int> of bytes (LayoutRawData.origin)
    def string_byte_dict(self, r, key):
        d = r.get(key, {})
        self.raw_count(len(d), "%s.%s" % (r.where, key))
        for k, v in d.items():
            self.raw_string(k)
            self.out += struct.pack("<B", v)


def write_row_checked(w, write_row, row):
    write_row(w, row)
    row.check_all_read()


# ---------------------------------------------------------------------------
# One writer per *Data class, fields in the order of its DeSerialize.
# ---------------------------------------------------------------------------

# src/Bellanor/LocalData/AchievementData.cs
def write_AchievementData(w, r):
    w.string(r, "uid")
    w.string(r, "parent")
    w.string(r, "family")
    w.byte(r, "level")
    w.bool_byte(r, "hidden")
    w.string(r, "unlock")
    w.int32(r, "threshold")
    w.string(r, "reward")
    w.string(r, "hash")
    w.string(r, "googlePlayId")


# src/Assets/Scripts/Snapshots/Adventures/AdventureData.cs
def write_AdventureData(w, r):
    w.string(r, "uid")
    w.string(r, "parent")
    w.int32(r, "difficulty")
    w.int32(r, "duration")
    w.int32(r, "lootGems")
    w.string(r, "reward")
    w.int32(r, "required")
    w.string(r, "q0")
    w.string(r, "q1")
    w.string(r, "q2")
    w.string(r, "q3")
    w.string(r, "q4")
    w.string(r, "q5")
    w.int32(r, "ex1")
    w.int32(r, "ex2")
    w.int32(r, "ex3")
    w.int32(r, "ex4")
    w.int32(r, "ex5")
    w.int32(r, "tier")
    w.string(r, "hash")


# src/Bellanor/Scripts/BulkData.cs
def write_BulkData(w, r):
    w.string(r, "uid")
    w.string(r, "family")
    w.uint16(r, "index")
    w.uint16(r, "level")
    w.string(r, "item1")
    w.string(r, "item2")
    w.string(r, "item3")
    w.string(r, "reward1")
    w.string(r, "reward2")
    w.string(r, "reward3")


# src/Bellanor/Scripts/CityData.cs
def write_BuildingCityData(w, r):
    w.string(r, "name")
    w.int16(r, "x")
    w.int16(r, "y")
    w.int16(r, "w")
    w.int16(r, "h")


# src/Bellanor/Scripts/CityData.cs
def write_ImprovementCityData(w, r):
    w.string(r, "name")
    w.bool_byte(r, "show")
    w.int16(r, "x")
    w.int16(r, "y")
    w.int16(r, "w")
    w.int16(r, "h")


# src/Bellanor/Scripts/CityData.cs
def write_CityData(w, r):
    w.string(r, "name")
    w.int16(r, "w")
    w.int16(r, "h")
    w.list(r, "buildings", write_BuildingCityData)
    w.list(r, "improvements", write_ImprovementCityData)


# src/Bellanor/Scripts/CityCustomizationBoostData.cs
def write_CityCustomizationBoostData(w, r):
    w.string(r, "modifies")
    w.single(r, "val")
    w.string(r, "op")
    w.int32(r, "type")


# src/Bellanor/Scripts/CityCustomizationData.cs
def write_CityCustomizationData(w, r):
    w.string(r, "uid")
    w.string(r, "family")
    w.int32(r, "level")
    w.string(r, "kind")
    w.int32(r, "cost")
    w.int32(r, "fame")
    w.list(r, "upgrades", write_CityCustomizationBoostData)
    w.string(r, "hash")


# src/Bellanor/LocalData/ConstantsData.cs
def write_ConstantsData(w, r):
    w.int32(r, "startingGold")
    w.string(r, "startingModules")
    w.string(r, "startingWorkers")
    w.string(r, "startingInventory")
    w.int32(r, "defaultStorageCapacity")
    w.int32(r, "defaultEnergyCapacity")
    w.int32(r, "maxSlots")
    w.int32(r, "maxFusions")
    w.int32(r, "maxVisitors")
    w.int32(r, "maxEmployees")
    w.int32(r, "maxQuests")
    w.int32(r, "maxTrades")
    w.int32(r, "maxCityTrades")
    w.int32(r, "numItemLevels")
    w.int32(r, "maximumWorkerLevel")
    w.single(r, "energyDiscountLevelRatio")
    w.single(r, "energySurchargeLevelRatio")
    w.single(r, "energySuggestLevelRatio")
    w.single(r, "energyBargainLevelRatio")
    w.single(r, "energyComplimentRefillRatio")
    w.single(r, "energyIntelligenceMultiplier")
    w.single(r, "energyPatienceMultiplier")
    w.single(r, "energyProfBMult")
    w.single(r, "energyProfCMult")
    w.single(r, "energyProfDMult")
    w.single(r, "energyMaxWaitCost")
    w.int32(r, "energyRefillCost")
    w.single(r, "quality0Multiplier")
    w.single(r, "quality1Multiplier")
    w.single(r, "quality2Multiplier")
    w.single(r, "quality3Multiplier")
    w.single(r, "quality4Multiplier")
    w.single(r, "quality5Multiplier")
    w.single(r, "quality6Multiplier")
    w.single(r, "quality7Multiplier")
    w.single(r, "quality8Multiplier")
    w.single(r, "quality9Multiplier")
    w.single(r, "quality10Multiplier")
    w.single(r, "quality11Multiplier")
    w.single(r, "quality12Multiplier")
    w.single(r, "quality13Multiplier")
    w.single(r, "quality14Multiplier")
    w.single(r, "quality15Multiplier")
    w.single(r, "quality16Multiplier")
    w.int32(r, "maximumAdventureFloors")
    w.int32(r, "companion1Level")
    w.int32(r, "companion2Level")
    w.int32(r, "companion3Level")
    w.int32(r, "companion4Level")
    w.int32(r, "companion5Level")
    w.int32(r, "minCustomerItemLevelDelta")
    w.int32(r, "maxCustomerItemLevelDelta")
    w.int32(r, "minCustomerSuggestLevelDelta")
    w.int32(r, "maxCustomerSuggestLevelDelta")
    w.int32(r, "maximumFameLevel")
    w.int32(r, "maximumHeroLevel")
    w.single(r, "visitorItemInStockProbability")
    w.single(r, "visitorItemCraftableProbability")
    w.single(r, "surchargeRatio")
    w.single(r, "discountRatio")
    w.single(r, "impatientRatio")
    w.single(r, "visitorPercentageToBeSeller")
    w.single(r, "sellerBaseRatio")
    w.single(r, "sellerBargainRatio")
    w.single(r, "sellerBargainMax")
    w.single(r, "findCityLowerRange")
    w.int32(r, "findCityUpperRange")
    w.int32(r, "findCityMaximumLowerRangeValue")
    w.int32(r, "findCityMinimumUpperRangeValue")
    w.int32(r, "cityInactivityDays")
    w.single(r, "cityResidualInvestOnLeave")
    w.int32(r, "rouletteLoseStreakThreshold")
    w.int32(r, "rouletteLoseStreakPassedThreshold")
    w.int32(r, "rouletteDailyReset")
    w.int32(r, "rouletteConsecutivePriceIncrease")
    w.int64(r, "tradeMaxGold")
    w.int32(r, "tradeMaxGems")
    w.single(r, "tradeMaxGoldNetworthPercent")
    w.int32(r, "tradeMaxQuantityOffer")
    w.int32(r, "tradeMaxQuantityOfferPremium")
    w.int32(r, "tradeMaxQuantityRequest")
    w.int32(r, "tradeMaxQuantityRequestPremium")
    w.single(r, "tradeTaxGemsLow")
    w.single(r, "tradeTaxGemsHigh")
    w.single(r, "tradeTaxGoldMin")
    w.single(r, "tradeTaxGoldMax")
    w.single(r, "tradeTaxGoldIncreasePerLevel")
    w.int32(r, "tradeGemsMinLevel")
    w.int32(r, "tradeMinGems")
    w.int32(r, "tradeCancelPreDelayCooldown")
    w.int32(r, "tradeCancelDelayCooldown")
    w.int32(r, "tradeCancelCooldown")
    w.int32(r, "tradeItemMaxMultiplier")
    w.int32(r, "tradeSiMaxMultiplier")
    w.single(r, "equipmentSetBonus")
    w.single(r, "equipmentAdequacyThreshold")
    w.single(r, "weaponProficiencyMultiplierS")
    w.single(r, "weaponProficiencyMultiplierA")
    w.single(r, "weaponProficiencyMultiplierB")
    w.single(r, "weaponProficiencyMultiplierC")
    w.single(r, "weaponProficiencyMultiplierD")
    w.int32(r, "minimumCraftTimeSeconds")
    w.int32(r, "minimumQuestTimeSeconds")
    w.single(r, "minimumInvestment1")
    w.single(r, "minimumInvestment2")
    w.single(r, "minimumInvestment3")
    w.single(r, "minimumInvestment4")
    w.single(r, "minimumInvestment5")
    w.single(r, "quality0EquipMultiplier")
    w.single(r, "quality1EquipMultiplier")
    w.single(r, "quality2EquipMultiplier")
    w.single(r, "quality3EquipMultiplier")
    w.single(r, "quality4EquipMultiplier")
    w.single(r, "quality5EquipMultiplier")
    w.single(r, "quality6EquipMultiplier")
    w.single(r, "quality7EquipMultiplier")
    w.single(r, "quality8EquipMultiplier")
    w.single(r, "quality9EquipMultiplier")
    w.single(r, "quality10EquipMultiplier")
    w.single(r, "quality11EquipMultiplier")
    w.single(r, "quality12EquipMultiplier")
    w.single(r, "quality13EquipMultiplier")
    w.single(r, "quality14EquipMultiplier")
    w.single(r, "quality15EquipMultiplier")
    w.single(r, "quality16EquipMultiplier")
    w.single(r, "questEvenSurvivalRate")
    w.single(r, "questSurvivalRateBonusPerCompanion")
    w.single(r, "questDifficultyPower")
    w.single(r, "adventureGoldMin")
    w.single(r, "adventureGoldMax")
    w.single(r, "questXpFactor")
    w.single(r, "adventureXpFactor")
    w.single(r, "itemAdequacyLevelDeltaValue")
    w.single(r, "itemAdequacyProficiencyValue")
    w.single(r, "itemAdequacyToBreakChancePower")
    w.int32(r, "chestWoodContentLevelFloor")
    w.int32(r, "chestLeatherContentLevelFloor")
    w.int32(r, "chestIronContentLevelFloor")
    w.int32(r, "chestGoldContentLevelFloor")
    w.int32(r, "chestMagicContentLevelFloor")
    w.int32(r, "chestDwarvishContentLevelFloor")
    w.int32(r, "chestPrimalContentLevelFloor")
    w.single(r, "minimumBreakChance")
    w.single(r, "zeroBreakChanceThreshold")
    w.single(r, "breakChanceQuality1Mult")
    w.single(r, "breakChanceQuality2Mult")
    w.single(r, "breakChanceQuality3Mult")
    w.single(r, "breakChanceQuality4Mult")
    w.single(r, "breakChanceQuality5Mult")
    w.single(r, "breakChanceQuality6Mult")
    w.single(r, "breakChanceQuality7Mult")
    w.single(r, "breakChanceQuality8Mult")
    w.single(r, "breakChanceQuality9Mult")
    w.single(r, "breakChanceQuality10Mult")
    w.single(r, "breakChanceQuality11Mult")
    w.single(r, "breakChanceQuality12Mult")
    w.single(r, "breakChanceQuality13Mult")
    w.single(r, "breakChanceQuality14Mult")
    w.single(r, "breakChanceQuality15Mult")
    w.single(r, "breakChanceQuality16Mult")
    w.single(r, "heroValueMultiplier")
    w.single(r, "questRewardXpMultiplier")
    w.single(r, "questRewardXpPower")
    w.single(r, "fusionSuccessBase")
    w.single(r, "fusionQuality1Weight")
    w.single(r, "fusionQuality2Weight")
    w.single(r, "fusionQuality3Weight")
    w.single(r, "fusionQuality4Weight")
    w.single(r, "fusionQuality5Weight")
    w.single(r, "fusionQuality6Weight")
    w.single(r, "fusionQuality7Weight")
    w.single(r, "fusionQuality8Weight")
    w.single(r, "fusionQuality9Weight")
    w.single(r, "fusionQuality10Weight")
    w.single(r, "fusionQuality11Weight")
    w.single(r, "fusionQuality12Weight")
    w.single(r, "fusionQuality13Weight")
    w.single(r, "fusionQuality14Weight")
    w.single(r, "fusionQuality15Weight")
    w.single(r, "fusionQuality16Weight")
    w.single(r, "fusionQuality1Power")
    w.single(r, "fusionQuality2Power")
    w.single(r, "fusionQuality3Power")
    w.single(r, "fusionQuality4Power")
    w.single(r, "fusionQuality5Power")
    w.single(r, "fusionQuality6Power")
    w.single(r, "fusionQuality7Power")
    w.single(r, "fusionQuality8Power")
    w.single(r, "fusionQuality9Power")
    w.single(r, "fusionQuality10Power")
    w.single(r, "fusionQuality11Power")
    w.single(r, "fusionQuality12Power")
    w.single(r, "fusionQuality13Power")
    w.single(r, "fusionQuality14Power")
    w.single(r, "fusionQuality15Power")
    w.single(r, "fusionQuality16Power")
    w.single(r, "brokenItemBasePercentage")
    w.single(r, "brokenItemLevelDifferenceMultiplier")
    w.single(r, "brokenItemQualityMultiplier")
    w.int32(r, "workerRespecCostPerDisciplines")
    w.int32(r, "workerSkillReset")
    w.int32(r, "medalsDecayThreshold")
    w.int32(r, "borrowHeroMax")
    w.int32(r, "borrowHeroReset")
    w.single(r, "workerResetSkillsFactor")
    w.int32(r, "boostDurationSeconds")
    w.int32(r, "cityUnlockInvestStep")
    w.int32(r, "cityUnlockInvestTotal")
    w.single(r, "hireLevelPower")
    w.single(r, "difficultyXpMultiplierPerLevel")
    w.int32(r, "cityJoinCooldown")
    w.int32(r, "autoCraftPriceOnce")
    w.single(r, "questHealAllDiscount")
    w.single(r, "questRepairAllDiscount")
    w.single(r, "explore1Mult")
    w.single(r, "explore2Mult")
    w.single(r, "explore3Mult")
    w.single(r, "explore4Mult")
    w.single(r, "explore5Mult")
    w.single(r, "boss1Mult")
    w.single(r, "boss2Mult")
    w.single(r, "boss3Mult")
    w.single(r, "boss4Mult")
    w.single(r, "boss5Mult")
    w.single(r, "blueprintCostLevelMult")
    w.single(r, "blueprintCostLevelPow")
    w.int32(r, "reportsMax")
    w.int32(r, "reportsRegenRate")
    w.int32(r, "bulkWaitDuration")
    w.int32(r, "bulkVisitDuration")
    w.int32(r, "pveQuestDuration")
    w.int32(r, "pveReward1Cap")
    w.int32(r, "pveReward2Cap")
    w.int32(r, "pveReward3Cap")
    w.int32(r, "pveReward4Cap")
    w.int32(r, "pveReward5Cap")
    w.int32(r, "pveReward6Cap")
    w.int32(r, "pveReward7Cap")
    w.int32(r, "pveReward8Cap")
    w.int32(r, "pveReward9Cap")
    w.int32(r, "pveReward1Level")
    w.int32(r, "pveReward2Level")
    w.int32(r, "pveReward3Level")
    w.int32(r, "pveReward4Level")
    w.int32(r, "pveReward5Level")
    w.int32(r, "pveReward6Level")
    w.int32(r, "pveReward7Level")
    w.int32(r, "pveReward8Level")
    w.int32(r, "pveReward9Level")
    w.int32(r, "pveLevel1Recommended")
    w.int32(r, "pveLevel2Recommended")
    w.int32(r, "pveLevel3Recommended")
    w.int32(r, "pveLevel4Recommended")
    w.int32(r, "pveLevel5Recommended")
    w.int32(r, "pveLevel6Recommended")
    w.int32(r, "pveLevel7Recommended")
    w.int32(r, "pveLevel8Recommended")
    w.int32(r, "pveLevel9Recommended")
    w.int32(r, "pveLevel1Required")
    w.int32(r, "pveLevel2Required")
    w.int32(r, "pveLevel3Required")
    w.int32(r, "pveLevel4Required")
    w.int32(r, "pveLevel5Required")
    w.int32(r, "pveLevel6Required")
    w.int32(r, "pveLevel7Required")
    w.int32(r, "pveLevel8Required")
    w.int32(r, "pveLevel9Required")
    w.int32(r, "pveLootGemCost")
    w.int32(r, "pveExpiredLootToGold")
    w.int32(r, "pveMaxLoot")
    w.int32(r, "pveMinLoot")
    w.int32(r, "promotionStarterLevel")
    w.single(r, "promotionStarterPriceMultiplicator")
    w.int32(r, "promotionStarterReplay")
    w.int32(r, "promotionClassicLevel")
    w.single(r, "promotionFirstTimeGem")
    w.int32(r, "promotionStarterBLevel")
    w.int32(r, "promotionStarterBReplay")
    w.single(r, "cityMayorPickDiscount")
    w.int32(r, "cityMayorPickCooldown")
    w.int32(r, "liveOpsShowAgain")
    w.single(r, "pvpSearchCostPower")
    w.int32(r, "pvpMaxArena")
    w.int32(r, "pvpArenaBagWins")
    w.int32(r, "pvpArenaFreeLives")
    w.int32(r, "pvpArenaPaidLives")
    w.int32(r, "pvpArenaCooldown")
    w.int32(r, "pvpBagReset")
    w.int32(r, "checkCityActivity")
    w.int32(r, "playerInactiveAt")
    w.int32(r, "pvpSeasonResetElo")
    w.int32(r, "cityTradeMaxSi")
    w.int32(r, "cityTradeMaxCh")
    w.int32(r, "cityTradeMaxQuality0")
    w.int32(r, "cityTradeMaxQuality1")
    w.int32(r, "cityTradeMaxQuality2")
    w.int32(r, "cityTradeMaxQuality3")
    w.int32(r, "cityTradeMaxQuality4")
    w.int32(r, "cityTradeMaxQuality5")
    w.int32(r, "cityTradeMaxQuality6")
    w.int32(r, "cityTradeMaxQuality7")
    w.int32(r, "cityTradeMaxQuality8")
    w.int32(r, "cityTradeMaxQuality9")
    w.int32(r, "cityTradeMaxQuality10")
    w.int32(r, "cityTradeMaxQuality11")
    w.int32(r, "cityTradeMaxQuality12")
    w.int32(r, "cityTradeMaxQuality13")
    w.int32(r, "cityTradeMaxQuality14")
    w.int32(r, "cityTradeMaxQuality15")
    w.int32(r, "cityTradeMaxQuality16")
    w.int32(r, "cityTradeCooldown")
    w.int32(r, "applovinFreeCap")
    w.int32(r, "applovinPaidCap")
    w.int32(r, "pvpEpicRanking")
    w.int32(r, "pvpCoolRanking")
    w.int32(r, "pvpNoIconRanking")
    w.int32(r, "pvpTotalRewardedRanks")
    w.int32(r, "tradeKeyChestWood")
    w.int32(r, "tradeKeyChestLeather")
    w.int32(r, "tradeKeyChestIron")
    w.int32(r, "tradeKeyChestGold")
    w.int32(r, "tradeKeyChestMagic")
    w.int32(r, "tradeKeyChestDwarvish")
    w.int32(r, "tradeKeyChestPrimal")
    w.int32(r, "cityEmblems")
    w.int32(r, "cityCustomizationLevels")
    w.int32(r, "promotionStarterCLevel")
    w.int32(r, "promotionStarterCReplay")
    w.int32(r, "promotionStarterDLevel")
    w.int32(r, "promotionStarterDReplay")
    w.int32(r, "promotionStarterELevel")
    w.int32(r, "promotionStarterEReplay")
    w.int32(r, "promotionStarterFLevel")
    w.int32(r, "promotionStarterFReplay")


# src/Bellanor/LocalData/CurveData.cs
def write_CurveData(w, r):
    w.int64(r, "value")
    w.int64(r, "target")
    w.double(r, "unit")


# src/Bellanor/Scripts/CustomerData.cs
def write_CustomerData(w, r):
    w.string(r, "uid")
    w.int16(r, "level")
    w.int32(r, "flag")
    w.int64(r, "recruit")
    w.string(r, "gender")
    w.string(r, "classtype")
    w.single(r, "multiplier")
    w.int32(r, "power")
    w.byte(r, "intelligence")
    w.byte(r, "sociability")
    w.byte(r, "patience")
    w.string(r, "isPackage")
    w.string(r, "isBulk")
    w.string(r, "ws")
    w.string(r, "wa")
    w.string(r, "wd")
    w.string(r, "wp")
    w.string(r, "wm")
    w.string(r, "wt")
    w.string(r, "wb")
    w.string(r, "wg")
    w.string(r, "ah")
    w.string(r, "am")
    w.string(r, "al")
    w.string(r, "hh")
    w.string(r, "hl")
    w.string(r, "gh")
    w.string(r, "gl")
    w.string(r, "bh")
    w.string(r, "bl")
    w.string(r, "s")
    w.string(r, "uh")
    w.string(r, "up")
    w.string(r, "us")
    w.string(r, "uw")
    w.string(r, "xl")
    w.string(r, "xp")
    w.string(r, "xr")
    w.string(r, "weapon")
    w.string(r, "armor")
    w.string(r, "body")
    w.string(r, "usable")
    w.string(r, "jewel")
    w.byte(r, "passByLvl")
    w.byte(r, "l1")
    w.string(r, "l1P")
    w.byte(r, "l2")
    w.string(r, "l2P")
    w.byte(r, "l3")
    w.string(r, "l3P")
    w.string(r, "pvp1")
    w.string(r, "pvp2")
    w.string(r, "pvp3")
    w.string(r, "miniAsset")
    w.string(r, "hdAsset")
    w.string(r, "hash")


# src/Bellanor/LocalData/DailyGoalData.cs
def write_DailyGoalData(w, r):
    w.string(r, "uid")
    w.string(r, "type")
    w.string(r, "description")


# src/Assets/Scripts/Data/FameLevelData.cs
def write_FameLevelData(w, r):
    w.int64(r, "xp")
    w.int32(r, "investment")
    w.int32(r, "gems")


# src/Assets/Scripts/Data/GemPackageData.cs
def write_GemPackageData(w, r):
    w.string(r, "uid")
    w.int32(r, "priority")
    w.int32(r, "info")
    w.int32(r, "gems")
    w.int32(r, "kreds")
    w.int32(r, "days")
    w.string(r, "usd")
    w.string(r, "rmb")
    w.string(r, "hash")
    w.string(r, "productUnit")
    w.string(r, "descriptionChina")


# src/Assets/Scripts/Data/HeroLevelData.cs
def write_HeroLevelData(w, r):
    w.int64(r, "xp")
    w.int32(r, "power")


# src/Bellanor/Scripts/ImprovementData.cs
def write_BoostData(w, r):
    w.string(r, "modifies")
    w.single(r, "val")
    w.string(r, "op")
    w.int32(r, "type")


# src/Bellanor/Scripts/ImprovementData.cs
def write_ImprovementData(w, r):
    w.string(r, "uid")
    w.string(r, "family")
    w.int32(r, "level")
    w.int64(r, "amount")
    w.string(r, "parent")
    w.int16(r, "population")
    w.byte(r, "tavern")
    w.string(r, "resource")
    w.int16(r, "resourceRate")
    w.string(r, "worker")
    w.byte(r, "workerMaxLevel")
    w.string(r, "hero")
    w.byte(r, "heroMaxLevel")
    w.string(r, "adventure")
    w.byte(r, "adventureMaxBoss")
    w.byte(r, "pveMax")
    w.string(r, "pvpHero")
    w.string(r, "collective")
    w.string(r, "individual")
    w.string(r, "asset")
    w.list(r, "collectives", write_BoostData)
    w.list(r, "individuals", write_BoostData)
    w.string(r, "hash")


# src/Assets/Scripts/Data/ItemLevelData.cs
def write_ItemLevelData(w, r):
    w.int32(r, "value")
    w.int32(r, "xp")
    w.int32(r, "fusionTime")


# src/Bellanor/Scripts/ItemData.cs
def write_ItemData(w, r):
    w.string(r, "uid")
    w.int16(r, "level")
    w.int32(r, "price")
    w.int32(r, "power")
    w.int32(r, "xp")
    w.string(r, "type")
    w.uint16(r, "rare")
    w.uint16(r, "iron")
    w.uint16(r, "wood")
    w.uint16(r, "leather")
    w.uint16(r, "herb")
    w.uint16(r, "steel")
    w.uint16(r, "hardwood")
    w.uint16(r, "fabric")
    w.uint16(r, "oil")
    w.uint16(r, "gems")
    w.uint16(r, "mana")
    w.string(r, "item1")
    w.string(r, "i1t")
    w.byte(r, "i1q")
    w.byte(r, "i1c")
    w.string(r, "item2")
    w.string(r, "i2t")
    w.byte(r, "i2q")
    w.byte(r, "i2c")
    w.int32(r, "metalworking")
    w.int32(r, "woodworking")
    w.int32(r, "textileworking")
    w.int32(r, "alchemy")
    w.int32(r, "channeling")
    w.int32(r, "weaponcrafting")
    w.int32(r, "armormaking")
    w.int32(r, "craftsmanship")
    w.int32(r, "jewelry")
    w.int32(r, "enchanting")
    w.int32(r, "tinkering")
    w.uint16(r, "l1")
    w.uint16(r, "l2")
    w.uint16(r, "l3")
    w.uint16(r, "l4")
    w.uint16(r, "l5")
    w.string(r, "l1B")
    w.string(r, "l2B")
    w.string(r, "l3B")
    w.string(r, "l4B")
    w.string(r, "l5B")
    w.string(r, "hash")


# src/Assets/Scripts/Data/LayoutRawData.cs
def write_LayoutRawData(w, r):
    w.byte_lists(r, "b")
    w.byte_lists(r, "f")
    w.byte_lists(r, "t")
    w.byte_lists(r, "d")
    w.byte_lists(r, "s")
    w.byte_lists(r, "e")
    w.string_byte_dict(r, "origin")


# src/Bellanor/DataStructures/ModuleData.cs
def write_ModuleData(w, r):
    w.string(r, "uid")
    w.string(r, "family")
    w.string(r, "type")
    w.byte(r, "level")
    w.byte(r, "levelRequirement")
    w.int32(r, "cost")
    w.int32(r, "costGold")
    w.int32(r, "time")
    w.string(r, "anchor")
    w.byte(r, "width")
    w.byte(r, "height")
    w.uint16(r, "maximum")
    w.uint16(r, "metalworking")
    w.uint16(r, "woodworking")
    w.uint16(r, "textileworking")
    w.uint16(r, "alchemy")
    w.uint16(r, "channeling")
    w.uint16(r, "weaponcrafting")
    w.uint16(r, "armormaking")
    w.uint16(r, "craftsmanship")
    w.uint16(r, "jewelry")
    w.uint16(r, "enchanting")
    w.uint16(r, "tinkering")
    w.int32(r, "appealScore")
    w.int32(r, "capacity")
    w.int32(r, "resStorage")
    w.int32(r, "energyCapacity")
    w.int32(r, "energyBonus")
    w.int32(r, "storage")
    w.string(r, "energyItemtype")
    w.string(r, "resource")
    w.int32(r, "fusionMax")
    w.int32(r, "fusionSlots")
    w.single(r, "craftMultiplier")
    w.single(r, "questMultiplier")
    w.single(r, "fusetimeMultiplier")
    w.single(r, "fusesuccessMultiplier")
    w.single(r, "healMultiplier")
    w.single(r, "masteryMultiplier")
    w.string(r, "hash")
    w.int32(r, "extraSlots")


# src/Bellanor/PowerData.cs
def write_PowerData(w, r):
    w.string(r, "uid")
    w.string(r, "target")
    w.string(r, "condition")
    w.string(r, "modifies")
    w.string(r, "hash")


# src/Assets/Scripts/Data/ProfanityData.cs
def write_ProfanityData(w, r):
    w.string_list(r, "bannedWords")


# src/Bellanor/DataStructures/PveData.cs
def write_PveData(w, r):
    w.string(r, "uid")
    w.string(r, "loot")
    w.string(r, "bulkIcon")
    w.string(r, "adventure")
    w.string(r, "bonus")
    w.string(r, "reward1")
    w.string(r, "reward2")
    w.string(r, "reward3")
    w.string(r, "reward4")
    w.string(r, "reward5")
    w.string(r, "reward6")
    w.string(r, "reward7")
    w.string(r, "reward8")
    w.string(r, "reward9")
    w.string(r, "reward10")
    w.string(r, "reward11")
    w.string(r, "reward12")
    w.string(r, "reward13")
    w.string(r, "reward14")
    w.string(r, "reward15")
    w.string(r, "reward16")
    w.string(r, "reward17")
    w.string(r, "reward18")
    w.string(r, "reward19")
    w.string(r, "reward20")
    w.string(r, "reward21")
    w.string(r, "reward22")
    w.string(r, "reward23")
    w.string(r, "reward24")
    w.string(r, "reward25")
    w.string(r, "reward26")
    w.string(r, "reward27")
    w.string(r, "reward28")
    w.string(r, "reward29")
    w.string(r, "reward30")
    w.string(r, "hash")


# src/Assets/Scripts/Data/PveDifficultyData.cs
def write_PveDifficultyData(w, r):
    w.int32(r, "required")
    w.int32(r, "recommended")
    w.int32(r, "minLoot")
    w.int32(r, "maxLoot")
    w.int32(r, "lootCost")
    w.int32(r, "xp")
    w.int32(r, "tier")
    w.int32(r, "level")


# src/Assets/Scripts/Data/PveLevelData.cs
def write_PveLevelData(w, r):
    w.int64(r, "cap")
    w.int64(r, "mLevel")


# src/Bellanor/DataStructures/PvPCoinLevelData.cs
def write_PvPCoinLevelData(w, r):
    w.int32(r, "coin0")
    w.int32(r, "coin1")
    w.int32(r, "coin2")
    w.int32(r, "coin3")
    w.int32(r, "coin4")
    w.int32(r, "coin5")
    w.int32(r, "coin6")
    w.int32(r, "coin7")
    w.int32(r, "coin8")
    w.int32(r, "coin9")
    w.int32(r, "coin10")
    w.int32(r, "coin11")
    w.int32(r, "coin12")
    w.int32(r, "coin13")
    w.int32(r, "coin14")
    w.int32(r, "coin15")


# src/Assets/Scripts/Data/PvPEloLevelData.cs
def write_PvPEloLevelData(w, r):
    w.int32(r, "elo")
    w.int32(r, "runCost")
    w.int32(r, "skipBaseCost")
    w.string(r, "bag")
    w.int32(r, "coinLevel")
    w.string(r, "league")


# src/Bellanor/DataStructures/PvpPowerData.cs
def write_PvpPowerData(w, r):
    w.string(r, "uid")
    w.single(r, "probability")
    w.int32(r, "max")
    w.string(r, "triggers")
    w.string(r, "triggerTeam")
    w.string(r, "triggerOffsets")
    w.string(r, "targetTeam")
    w.string(r, "targetOffsets")
    w.string(r, "effect")
    w.single(r, "value")


# src/Assets/Scripts/Data/PvPSeasonRewards.cs
def write_PvPSeasonRewards(w, r):
    w.int32(r, "rank")
    w.int32(r, "gems")
    w.string(r, "iconName")


# src/Bellanor/DataStructures/QuestData.cs
def write_QuestData(w, r):
    w.string(r, "uid")
    w.byte(r, "index")
    w.uint16(r, "difficulty")
    w.uint16(r, "level")
    w.int64(r, "duration")
    w.string(r, "hero")
    w.string(r, "equipment0")
    w.byte(r, "q0")
    w.string(r, "companion1")
    w.string(r, "equipment1")
    w.byte(r, "q1")
    w.string(r, "companion2")
    w.string(r, "equipment2")
    w.byte(r, "q2")
    w.string(r, "companion3")
    w.string(r, "equipment3")
    w.byte(r, "q3")
    w.string(r, "companion4")
    w.string(r, "equipment4")
    w.byte(r, "q4")
    w.string(r, "companion5")
    w.string(r, "equipment5")
    w.byte(r, "q5")
    w.string(r, "reward")


# src/Bellanor/DataStructures/RouletteLevelData.cs
def write_RouletteLevelData(w, r):
    w.int64(r, "level")
    w.int64(r, "priceSpin")
    w.int64(r, "gold")
    w.int64(r, "gems")
    w.string(r, "key")
    w.int64(r, "item")
    w.string(r, "roulette1")
    w.int64(r, "w1")
    w.string(r, "roulette2")
    w.int64(r, "w2")
    w.string(r, "roulette3")
    w.int64(r, "w3")
    w.string(r, "roulette4")
    w.int64(r, "w4")
    w.string(r, "roulette5")
    w.int64(r, "w5")
    w.string(r, "roulette6")
    w.int64(r, "w6")
    w.string(r, "roulette7")
    w.int64(r, "w7")
    w.string(r, "roulette8")
    w.int64(r, "w8")
    w.string(r, "roulette9")
    w.int64(r, "w9")
    w.string(r, "roulette10")
    w.int64(r, "w10")
    w.string(r, "roulette11")
    w.int64(r, "w11")
    w.string(r, "roulette12")
    w.int64(r, "w12")


# src/Bellanor/DataStructures/RouletteStreakData.cs
def write_RouletteStreakData(w, r):
    w.int64(r, "streak")
    w.string(r, "type")
    w.string(r, "effect")


# src/Bellanor/DataStructures/ShopCustomizationData.cs
def write_ShopCustomizationData(w, r):
    w.string(r, "uid")
    w.string(r, "family")
    w.string(r, "identifier")
    w.int32(r, "cost")
    w.int32(r, "costGold")
    w.string(r, "isExclusive")
    w.string(r, "name")


# src/Assets/Scripts/Data/ShopLevelData.cs
def write_ShopLevelData(w, r):
    w.int64(r, "cost")
    w.int32(r, "gems")
    w.byte(r, "maximumVisitors")
    w.byte(r, "maximumFurniture")


# src/Assets/Scripts/Data/ShopkeeperCustomizationData.cs
def write_ShopkeeperCustomizationData(w, r):
    w.string(r, "uid")
    w.string(r, "gender")
    w.string(r, "family")
    w.string(r, "hasIcon")
    w.int32(r, "cost")
    w.int32(r, "level")
    w.string(r, "assetName")
    w.bool_byte(r, "fullHead")
    w.string(r, "hash")


# src/Assets/Scripts/Data/SlotData.cs
def write_SlotData(w, r):
    w.int32(r, "gold")
    w.byte(r, "level")
    w.int32(r, "gems")
    w.int32(r, "premium")


# src/Bellanor/StarterPackageData.cs
def write_StarterPackageData(w, r):
    w.string(r, "uid")
    w.int32(r, "priority")
    w.string(r, "usd")
    w.string(r, "rmb")
    w.int32(r, "flag")
    w.string(r, "isPartial")
    w.string(r, "parent")
    w.int32(r, "expiry")
    w.string(r, "starts")
    w.string(r, "expiresFrom")
    w.int32(r, "gems")
    w.int32(r, "kreds")
    w.int32(r, "days")
    w.int32(r, "gold")
    w.string(r, "items")
    w.string(r, "slots")
    w.string(r, "blueprints")
    w.string(r, "modules")
    w.string(r, "customizations")
    w.string(r, "shopCustomization")
    w.string(r, "workers")
    w.string(r, "heroes")
    w.string(r, "hash")
    w.string(r, "constituents")
    w.string(r, "productUnit")
    w.string(r, "descriptionChina")


# src/Assets/Scripts/Data/TemporaryPowerData.cs
def write_TemporaryPowerData(w, r):
    w.string(r, "uid")
    w.string(r, "key")
    w.int64(r, "duration")
    w.string(r, "power")
    w.int32(r, "cost")
    w.string(r, "hash")


# src/Bellanor/TutorialData.cs
def write_TutorialData(w, r):
    w.string(r, "uid")
    w.int64(r, "level")
    w.string(r, "location")
    w.byte(r, "index")
    w.byte(r, "order")
    w.string(r, "ignoreObjective")
    w.string(r, "hash")


# src/Assets/Scripts/Data/WorkerLevelData.cs
def write_WorkerLevelData(w, r):
    w.int64(r, "xp")


# src/Bellanor/WorkerData.cs
def write_WorkerData(w, r):
    w.string(r, "uid")
    w.int32(r, "flag")
    w.uint16(r, "metalworking")
    w.uint16(r, "woodworking")
    w.uint16(r, "textileworking")
    w.uint16(r, "alchemy")
    w.uint16(r, "channeling")
    w.uint16(r, "weaponcrafting")
    w.uint16(r, "armormaking")
    w.uint16(r, "craftsmanship")
    w.uint16(r, "jewelry")
    w.uint16(r, "enchanting")
    w.uint16(r, "tinkering")
    w.uint16(r, "mastery")
    w.string(r, "startingRecipes")
    w.single(r, "xpScale")
    w.int32(r, "payBase")
    w.single(r, "payScale")
    w.uint16(r, "pointsPerLevel")
    w.string(r, "hash")



# ---------------------------------------------------------------------------
# StaticData.DeSerialize (src/Bellanor/StaticData.cs): the tables in order.
# ("dict": UInt16 count + (uid, row)*; "list": UInt16 count + row*; "one": a row)
# ---------------------------------------------------------------------------

STATICDATA = [
    ("achievements",                 "dict", write_AchievementData),
    ("adventures",                   "dict", write_AdventureData),
    ("bulks",                        "dict", write_BulkData),
    ("city",                         "one",  write_CityData),
    ("cityCustomizationsData",       "dict", write_CityCustomizationData),
    ("constants",                    "one",  write_ConstantsData),
    ("investCurve",                  "list", write_CurveData),
    ("craftingCurves",               "list", write_CurveData),
    ("goldCurves",                   "list", write_CurveData),
    ("questCurves",                  "list", write_CurveData),
    ("repairCurves",                 "list", write_CurveData),
    ("resourceT1Curves",             "list", write_CurveData),
    ("resourceT2Curves",             "list", write_CurveData),
    ("resourceT3Curves",             "list", write_CurveData),
    ("healCurves",                   "list", write_CurveData),
    ("customers",                    "dict", write_CustomerData),
    ("dailygoals",                   "dict", write_DailyGoalData),
    ("fameLevels",                   "list", write_FameLevelData),
    ("gemPackages",                  "dict", write_GemPackageData),
    ("heroLevels",                   "list", write_HeroLevelData),
    ("improvements",                 "dict", write_ImprovementData),
    ("itemLevels",                   "list", write_ItemLevelData),
    ("items",                        "dict", write_ItemData),
    ("layoutsStoreFront",            "dict", write_LayoutRawData),
    ("modules",                      "dict", write_ModuleData),
    ("powers",                       "dict", write_PowerData),
    ("profanities",                  "dict", write_ProfanityData),
    ("pve",                          "dict", write_PveData),
    ("pveDifficulties",              "list", write_PveDifficultyData),
    ("pveLevels",                    "list", write_PveLevelData),
    ("pvpCoinLevels",                "list", write_PvPCoinLevelData),
    ("pvpEloLevels",                 "list", write_PvPEloLevelData),
    ("pvpPowers",                    "dict", write_PvpPowerData),
    ("pvPSeasonRewards",             "list", write_PvPSeasonRewards),
    ("quests",                       "dict", write_QuestData),
    ("rouletteLevels",               "list", write_RouletteLevelData),
    ("rouletteStreaks",              "list", write_RouletteStreakData),
    ("shopCustomizations",           "dict", write_ShopCustomizationData),
    ("shopLevels",                   "list", write_ShopLevelData),
    ("shopkeeperCustomizationsData", "dict", write_ShopkeeperCustomizationData),
    ("craftSlotLevels",              "list", write_SlotData),
    ("fusionSlotLevels",             "list", write_SlotData),
    ("questSlotLevels",              "list", write_SlotData),
    ("employeeSlotLevels",           "list", write_SlotData),
    ("tradeSlotLevels",              "list", write_SlotData),
    ("cityTradeSlotLevels",          "list", write_SlotData),
    ("starterPackages",              "dict", write_StarterPackageData),
    ("temporaryPowers",              "dict", write_TemporaryPowerData),
    ("tutorials",                    "dict", write_TutorialData),
    ("workerLevels",                 "list", write_WorkerLevelData),
    ("workers",                      "dict", write_WorkerData),
]

# TextData.DeSerialize (src/Assets/Scripts/Data/TextData.cs): 19 string dictionaries in order.
TEXTDATA = [
    "modules", "improvements", "items", "texts", "workers", "customers", "bulks", "pve",
    "adventures", "quests", "achievements", "dialogs", "gemPackages", "starterPackages",
    "powers", "pvpPowers", "temporaryPowers", "shopkeeperCustomization", "shopCustomization",
]


def build_staticdata(source):
    unknown = [k for k in source if k not in [t[0] for t in STATICDATA] and not k.startswith("_")]
    if unknown:
        raise ValueError("staticdata.json: unknown table(s) %s" % ", ".join(unknown))
    w = Writer()
    for name, kind, write_row in STATICDATA:
        if name not in source:
            raise ValueError("staticdata.json: table %s is missing" % name)
        table = source[name]
        if kind == "one":
            write_row_checked(w, write_row, Row(table, name))
        elif kind == "list":
            w.raw_count(len(table), name)
            for i, row in enumerate(table):
                write_row_checked(w, write_row, Row(row, "%s[%d]" % (name, i)))
        else:
            w.raw_count(len(table), name)
            for uid, row in table.items():
                w.raw_string(uid)
                write_row_checked(w, write_row, Row(row, "%s.%s" % (name, uid), {"uid": uid}))
    return bytes(w.out)


def build_texts(source):
    unknown = [k for k in source if k not in TEXTDATA and not k.startswith("_")]
    if unknown:
        raise ValueError("texts.json: unknown dictionary(ies) %s" % ", ".join(unknown))
    w = Writer()
    for name in TEXTDATA:
        d = source.get(name, {})
        w.raw_count(len(d), name)
        for key, value in d.items():
            w.raw_string(key)
            w.raw_string(value)
    return bytes(w.out)


def load(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)
    print("wrote %s (%d bytes)" % (os.path.relpath(path, ROOT), len(data)))


def main():
    staticdata = build_staticdata(load(os.path.join(HERE, "staticdata.json")))
    write(os.path.join(STATICDATA_DIR, "staticdata.bytes"), staticdata)
    write(os.path.join(STATICDATA_DIR, "staticdata_hash.txt"), hashlib.md5(staticdata).hexdigest().encode("ascii"))
    english = load(os.path.join(HERE, "texts.json"))
    write(os.path.join(LANGUAGES_DIR, "en.bytes"), build_texts(english))
    # texts.<lang>.json: the texts translated into <lang>, written over the English ones
    for name in sorted(os.listdir(HERE)):
        parts = name.split(".")
        if len(parts) == 3 and parts[0] == "texts" and parts[2] == "json":
            translated = json.loads(json.dumps(english))
            for dictionary, texts in load(os.path.join(HERE, name)).items():
                if not dictionary.startswith("_"):
                    translated.setdefault(dictionary, {}).update(texts)
            write(os.path.join(LANGUAGES_DIR, parts[1] + ".bytes"), build_texts(translated))
    return 0


if __name__ == "__main__":
    sys.exit(main())
