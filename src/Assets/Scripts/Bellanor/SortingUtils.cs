/*
 * Comparison functions over pairs of objects for sorting heroes, inventory and recipe entries, and
 * city members. Each returns a negative value when a should come first. Many of them chain: when
 * their own criterion ties, they defer to another comparer. For example, locked state leads to
 * busy state, then questing, then recovery time, and finally hero power. Arguments are cast with
 * `as`, so callers must pass the types each comparer expects. Items may arrive as ItemData,
 * InventoryItem, InventoryItemProxy or CustomerItem, and each comparer unwraps only the forms it
 * handles.
 */
using UnityEngine;
using System;

namespace Bellanor
{
	public static class SortingUtils
	{
		//---- Town --------------------------------------------------//
		
		public static int SortCustomerByLocked(object a, object b)
		{
			Customer aa = a as Customer;
			Customer bb = b as Customer;
		
			if (aa.isLocked && !bb.isLocked)
				return 1;
			
			if (!aa.isLocked && bb.isLocked)
				return -1;
			
			return SortCustomerByBusy(a, b);
		}
		
		/// <summary>
		/// PvP-locked heroes go last. Between two locked heroes, the one whose unlock improvement
		/// has the lower level comes first, and the pair ties when either lacks unlock data. Two
		/// unlocked heroes are ordered by PvP power.
		/// </summary>
		public static int SortCustomerByPvpLocked(object a, object b)
		{
			Customer aa = a as Customer;
			Customer bb = b as Customer;
			if (aa.isPvpLocked && !bb.isPvpLocked) 
			{
				return 1;
			}
			else if (!aa.isPvpLocked && bb.isPvpLocked) 
			{
				return -1;
			} 
			else if (aa.isPvpLocked && bb.isPvpLocked)
			{
				HeroUnlockData aaPvpUnlock = aa.pvpUnlock;
				HeroUnlockData bbPvpUnlock = bb.pvpUnlock;
				
				if (aaPvpUnlock != null && bbPvpUnlock != null) {
					return aa.pvpUnlock.improvementData.level.CompareTo(bb.pvpUnlock.improvementData.level);
				}
				return 0;
			}
			
			return SortCustomerByPvPScore (a, b);
		}
		
		/// <summary>
		/// Ready heroes come first and are ranked by power among themselves. Two heroes that are
		/// both not ready are passed on to the questing check.
		/// </summary>
		public static int SortCustomerByBusy(object a, object b)
		{
			Customer aa = a as Customer;
			Customer bb = b as Customer;
			
			if (!aa.IsReady && bb.IsReady)
				return 1;
			
			if (aa.IsReady && !bb.IsReady)
				return -1;
			
			if (aa.IsReady && bb.IsReady)
				return SortCustomerBySurvivalScore(a, b);
			
			return SortCustomerByQuesting(a, b);
		}
		
		/// <summary>
		/// Heroes currently in a quest sort after those that are not.
		/// </summary>
		public static int SortCustomerByQuesting(object a, object b)
		{
			Customer aa = a as Customer;
			Customer bb = b as Customer;
			
			if (aa.InQuest && !bb.InQuest)
				return 1;
			
			if (!aa.InQuest && bb.InQuest)
				return -1;
			
			return SortCustomerByRecoveryTime(a, b);
		}
		
		public static int SortCustomerByRecoveryTime(object a, object b)
		{
			Customer aa = a as Customer;
			Customer bb = b as Customer;
			
			// Heroes whose next quest comes sooner sort first. Differences within 0.1 seconds
			// count as a tie, so times 0.05 s apart fall through to power.
			TimeSpan timeDiff = aa.LocalNextQuestAt.Get() - bb.LocalNextQuestAt.Get();
			
			if (timeDiff.TotalSeconds > 0.1)
				return 1;
			
			if (timeDiff.TotalSeconds < -0.1)
				return -1;
			
			return SortCustomerBySurvivalScore(a, b);
		}
		
		/// <summary>
		/// Sorts by descending power: powers 120 and 80 return -1, putting the stronger hero first.
		/// </summary>
		public static int SortCustomerBySurvivalScore(object a, object b)
		{
			Customer aa = a as Customer;
			Customer.HeroPowerInfo aaPowerInfo = aa.GetHeroPowerInfo(null);
			
			Customer bb = b as Customer;
			Customer.HeroPowerInfo bbPowerInfo = bb.GetHeroPowerInfo(null);
			
			if (aaPowerInfo.power < bbPowerInfo.power)
				return 1;
			
			if (aaPowerInfo.power > bbPowerInfo.power)
				return -1;
			
			return 0;
		}
		
		public static int SortCustomerByPvPScore(object a, object b)
		{
			Customer aa = a as Customer;
			// The extra true argument requests PvP power, which is then compared in descending
			// order.
			Customer.HeroPowerInfo aaPowerInfo = aa.GetHeroPowerInfo(null, true);
			
			Customer bb = b as Customer;
			Customer.HeroPowerInfo bbPowerInfo = bb.GetHeroPowerInfo(null, true);
			
			if (aaPowerInfo.pvpPower < bbPowerInfo.pvpPower)
				return 1;
			
			if (aaPowerInfo.pvpPower > bbPowerInfo.pvpPower)
				return -1;
			
			return 0;
		}
		
		
		//---- Weapons Inventory -------------------------------------//
		
		public static int FilterByRecents(object a, object b)
		{
			// Compares b to a, so the item with the most recent LastActivity comes first.
			InventoryItem a_item = a as InventoryItem;
			InventoryItem b_item = b as InventoryItem;
			
			return b_item.LastActivity.CompareTo(a_item.LastActivity);
		}
		
		/// <summary>
		/// Favorites come first. If only one argument is an InventoryItem, it goes first only when
		/// it is a favorite. Any remaining tie is settled by level.
		/// </summary>
		public static int FilterByFavorites(object a, object b)
		{
			InventoryItem a_item = a as InventoryItem;
			InventoryItem b_item = b as InventoryItem;
			
			if (a_item != null && b_item != null)
			{
				if (!a_item.IsFavorite && b_item.IsFavorite)
					return 1;
				
				if (a_item.IsFavorite && !b_item.IsFavorite)
					return -1;
			}
			else if (a_item != null)
			{
				if (a_item.IsFavorite)
					return -1;
			}
			else if (b_item != null)
			{
				if (b_item.IsFavorite)
					return 1;
			}
			
			return FilterByLevel(a, b);
		}
		
		/// <summary>
		/// Each side may be an ItemData, a proxy or an InventoryItem. Items are sorted by
		/// descending level.
		/// </summary>
		public static int FilterByLevel(object a, object b)
		{
			ItemData a_level = (a is ItemData) ? a as ItemData :
				(a is InventoryItemProxy) ? (a as InventoryItemProxy).ItemData :
					(a as InventoryItem).itemData;
			
			ItemData b_level = (b is ItemData) ? b as ItemData :
				(b is InventoryItemProxy) ? (b as InventoryItemProxy).ItemData :
					(b as InventoryItem).itemData;
			
			return b_level.level.CompareTo(a_level.level);
		}
		
		/// <summary>
		/// Sorts by descending quantity only when both arguments are proxies; any other pair ties.
		/// </summary>
		public static int FilterByQuantity(object a, object b)
		{
			if (a is InventoryItemProxy && b is InventoryItemProxy)
			{
				InventoryItemProxy a_proxy = a as InventoryItemProxy;
				InventoryItemProxy b_proxy = b as InventoryItemProxy;
				
				return b_proxy.Quantity.CompareTo(a_proxy.Quantity);
			}
			
			return 0;
		}
		
		/// <summary>
		/// Items are ranked by their uid's position in StaticData.RESOURCES, with the higher index
		/// first. For example, indices 3 and 1 put the item at 3 ahead.
		/// </summary>
		public static int FilterResources(object a, object b)
		{
			InventoryItem a_item = (a is InventoryItemProxy) ? (a as InventoryItemProxy).InventoryItem : (a as InventoryItem);
			InventoryItem b_item = (b is InventoryItemProxy) ? (b as InventoryItemProxy).InventoryItem : (b as InventoryItem);
			
			int a_num = StaticData.RESOURCES.IndexOf(a_item.Uid);
			int b_num = StaticData.RESOURCES.IndexOf(b_item.Uid);
			
			if (a_num < b_num)
				return 1;
			
			if (a_num > b_num)
				return -1;
			
			return 0;
		}
		
		/// <summary>
		/// Sorts by ascending level. Two "ch" entries break ties by uid, while other entries break
		/// ties by ascending quality when both are proxies.
		/// </summary>
		public static int FilterRecipeBook(object a, object b)
		{
			// basic item type match
			ItemData itemDataA = (a is InventoryItemProxy) ? (a as InventoryItemProxy).InventoryItem.itemData : a as ItemData;
			ItemData itemDataB = (b is InventoryItemProxy) ? (b as InventoryItemProxy).InventoryItem.itemData : b as ItemData;
			
			// handle characters differently to properly sort them
			if (itemDataA.type == "ch" && itemDataB.type == "ch")
			{
				int compareValue = itemDataA.level.CompareTo(itemDataB.level);
				if (compareValue == 0)
				{
					compareValue = itemDataA.uid.CompareTo(itemDataB.uid);
				}
				return compareValue;
			}
			
			// sort by level
			if (itemDataA.level > itemDataB.level || itemDataB.level > itemDataA.level)
			{
				// This point is reached only when the levels differ.
				return itemDataA.level.CompareTo(itemDataB.level);
			}
			
			// sort by quality
			if (a is InventoryItemProxy && b is InventoryItemProxy)
			{
				return SortItemProxyByQuality(a, b);
			}
			
			return 0;
		}
		
		/// <summary>
		/// Mirrors FilterRecipeBook with every comparison reversed, so higher levels, higher uids
		/// and higher quality come first. It also accepts CustomerItem wrappers.
		/// </summary>
		public static int FilterReversedRecipeBook(object a, object b)
		{
			// basic item type match
			ItemData itemDataA = (a is CustomerItem) ? (a as CustomerItem).iip.ItemData : (a is InventoryItemProxy) ? (a as InventoryItemProxy).InventoryItem.itemData : a as ItemData;
			ItemData itemDataB = (b is CustomerItem) ? (b as CustomerItem).iip.ItemData : (b is InventoryItemProxy) ? (b as InventoryItemProxy).InventoryItem.itemData : b as ItemData;
			
			// handle characters differently to properly sort them
			if (itemDataA.type == "ch" && itemDataB.type == "ch")
			{
				int compareValue = itemDataB.level.CompareTo(itemDataA.level);
				if (compareValue == 0)
				{
					compareValue = itemDataB.uid.CompareTo(itemDataA.uid);
				}
				return compareValue;
			}
			
			// sort by level
			if (itemDataA.level > itemDataB.level || itemDataB.level > itemDataA.level)
			{
				return itemDataB.level.CompareTo(itemDataA.level);
			}
			
			// sort by quality
			InventoryItemProxy iipA = (a is CustomerItem) ? (a as CustomerItem).iip : a as InventoryItemProxy;
			InventoryItemProxy iipB = (b is CustomerItem) ? (b as CustomerItem).iip : b as InventoryItemProxy;
			if (iipA != null && iipB != null)
			{
				// Passes the original arguments, so the CustomerItem versus proxy rule in the
				// quality comparer still applies.
				return SortItemProxyByReversedQuality(a, b);
			}
			
			return 0;
		}
		
		/// <summary>
		/// Normal items come before non-normal ones. Among non-normal items, type "si" goes first
		/// and the rest fall back to descending level. Two normal items are sorted by quantity.
		/// </summary>
		public static int FilterInventoryAll(object a, object b)
		{
		
			// prioritize popular items
			InventoryItemProxy iipA = (a is CustomerItem) ? (a as CustomerItem).iip : a as InventoryItemProxy;
			InventoryItemProxy iipB = (b is CustomerItem) ? (b as CustomerItem).iip : b as InventoryItemProxy;
			if (iipA.InventoryItem.IsNormalItem && !iipB.InventoryItem.IsNormalItem)
			{
				return -1;
			}
			if (!iipA.InventoryItem.IsNormalItem && iipB.InventoryItem.IsNormalItem)
			{
				return 1;
			}
			
			// prioritize standard items over popular items
			if (!iipA.InventoryItem.IsNormalItem && !iipB.InventoryItem.IsNormalItem)
			{
				// prioritize special over otherwise
				if (iipA.InventoryItem.itemData.type == "si" && iipB.InventoryItem.itemData.type != "si")
				{
					return -1;
				}
				if (iipA.InventoryItem.itemData.type != "si" && iipB.InventoryItem.itemData.type == "si")
				{
					return 1;
				}
				return iipB.InventoryItem.itemData.level.CompareTo(iipA.InventoryItem.itemData.level);
			}
			
			// sort normal items by quantity
			return SortItemProxyByQuantity(a, b);
		}
		
		/// <summary>
		/// Higher quantity comes first; equal quantities fall through to ordering by uid.
		/// </summary>
		public static int SortItemProxyByQuantity(object a, object b)
		{
			InventoryItemProxy iipA = (a is CustomerItem) ? (a as CustomerItem).iip : a as InventoryItemProxy;
			InventoryItemProxy iipB = (b is CustomerItem) ? (b as CustomerItem).iip : b as InventoryItemProxy;
			if (iipA.Quantity > iipB.Quantity || iipB.Quantity > iipA.Quantity)
			{
				return iipB.Quantity.CompareTo(iipA.Quantity);
			}
			return SortItemProxyByName(a, b);
		}
		
		/// <summary>
		/// The item with the latest LastCraft value comes first.
		/// </summary>
		public static int SortItemByLastCraft(object a, object b)
		{
			InventoryItem iA = a as InventoryItem;
			InventoryItem iB = b as InventoryItem;
			
			if (iA.LastCraft < iB.LastCraft)
				return 1;
			
			if (iA.LastCraft > iB.LastCraft)
				return -1;
			
			return 0;
		}
		
		/// <summary>
		/// Sorts by ascending uid, and uses quality for entries that share a uid.
		/// </summary>
		public static int SortItemProxyByName(object a, object b)
		{
			InventoryItemProxy iipA = (a is CustomerItem) ? (a as CustomerItem).iip : a as InventoryItemProxy;
			InventoryItemProxy iipB = (b is CustomerItem) ? (b as CustomerItem).iip : b as InventoryItemProxy;
			if (iipA.Uid == iipB.Uid)
			{
				return SortItemProxyByQuality(a, b);
			}
			return iipA.Uid.CompareTo(iipB.Uid);
		}
		
		/// <summary>
		/// A CustomerItem always sorts after a plain proxy, whatever its quality. Otherwise lower
		/// quality comes first.
		/// </summary>
		public static int SortItemProxyByQuality(object a, object b)
		{
			InventoryItemProxy iipA = (a is CustomerItem) ? (a as CustomerItem).iip : a as InventoryItemProxy;
			InventoryItemProxy iipB = (b is CustomerItem) ? (b as CustomerItem).iip : b as InventoryItemProxy;
			if (a is CustomerItem && b is InventoryItemProxy)
			{
				return 1;
			}
			if (a is InventoryItemProxy && b is CustomerItem)
			{
				return -1;
			}
			return iipA.Quality.CompareTo(iipB.Quality);
		}
		
		/// <summary>
		/// Applies the same CustomerItem rule, but higher quality comes first.
		/// </summary>
		public static int SortItemProxyByReversedQuality(object a, object b)
		{
			InventoryItemProxy iipA = (a is CustomerItem) ? (a as CustomerItem).iip : a as InventoryItemProxy;
			InventoryItemProxy iipB = (b is CustomerItem) ? (b as CustomerItem).iip : b as InventoryItemProxy;
			if (a is CustomerItem && b is InventoryItemProxy)
			{
				return 1;
			}
			if (a is InventoryItemProxy && b is CustomerItem)
			{
				return -1;
			}
			return iipB.Quality.CompareTo(iipA.Quality);
		}
		
		/// <summary>
		/// Higher-level members come first, and equal levels are decided by investment.
		/// </summary>
		public static int SortByCityMemberLevel(object a, object b)
		{
			CityMember aa = a as CityMember;
			CityMember bb = b as CityMember;
		
			if (aa.currentLevel < bb.currentLevel)
				return 1;
			
			if (aa.currentLevel > bb.currentLevel)
				return -1;
			
			return SortByInvestment(aa, bb);
		}
		
		/// <summary>
		/// Sorts by descending nw value, so the larger value comes first.
		/// </summary>
		public static int SortByInvestment(CityMember a, CityMember b)
		{
			return b.currentAchievementStats.nw.value.CompareTo(a.currentAchievementStats.nw.value);
		}
	}
}
