/*
 * Describes one starter package read from a binary stream and decides, from the current user's
 * state, whether it is consumed, expired, released or offerable. The expiresFrom text picks an
 * ExpiresType, which decides how isExpired, isReleased and timeLeft compute their dates. The
 * limited parameter, type, constituent list and parent are each parsed or looked up once and then
 * cached. Constituents and parent links resolve through the game's starter package table, so that
 * table must be loaded before they are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Bellanor
{
	public class StarterPackageData {
		public enum ExpiresType {
			Unknown,
			Consumable,						// No Expiration
			TimeLimited,					// Packages purchased after a certain amount of time
			WindowLimited,					// Window of time in which packages can be acquired
			DelayedRelease					// A date in which the package is released
		}

		private string _limitedParam = null;
		
		private List<StarterPackageData> _constituents = null;

		private ExpiresType _expiresType = ExpiresType.Unknown;
		
		private StarterPackageData _parentData = null;
		private StarterPackageData _rootParentData = null;
		
		public string uid = null;
		public int priority = 0;
		public string usd = null;
		public string rmb = null;
		public int flag = 0;
		public string isPartial = null;						// Determines how it is used/unlocked
		public string parent = null;
		public int expiry = 0;								// Flexible. Can refer to package expiry/package limit/release date
		public string starts = null;						// Can be limited date or package expiry to next package
		public string expiresFrom = null;					// Determines how it will expire by formula type:param
		
		public int gems = 0;
		public int kreds = 0;
		public int days = 0;
		public int gold = 0;
		public string items = null;
		public string slots = null;
		public string blueprints = null;
		public string modules = null;
		public string customizations = null;
		public string shopCustomization = null;
		public string workers = null;
		public string heroes = null;
		public string hash = null;
		public string constituents = null;
		public string productUnit = null;

		// Chinese Release
		public string descriptionChina = null;

		// Properties
		public string DebugString {
			get { return string.Format("{0} starts:{1} expiry:{2} expiresFrom:{3} days:{4} expiresType:{5} timeLeft:{6}", uid, starts, expiry, expiresFrom, days, expiresType, timeLeft); }
		}
		
		public string shortDescription {
			get { return Game.instance.text.GetStarterPackageShortDescription(this); }
		}
		
		public string limitedParam {
			get {
				// Cached text after the first colon of expiresFrom, e.g. "limited:promoA" gives
				// "promoA" and "limited" alone gives an empty string; expiresFrom must be
				// non-null.
				if (_limitedParam == null) {
					string[] expires_from = expiresFrom.Split(':');
					_limitedParam = expires_from.Length > 1 ? expires_from[1] : string.Empty;
				}
				
				return _limitedParam;
			}
		}
		
		public List<StarterPackageData> Constituents {
			get {
				// Built once from the semicolon-separated uids, skipping empty entries, so "a;;b;"
				// yields two packages; stays null when no uid is present, and each uid must exist
				// in the package table.
				if (_constituents == null &&
					string.IsNullOrEmpty(constituents) == false) {
					// Add all the constituents
					string[] consts = constituents.Split(';');
					for (int i = 0, size = consts.Length; i < size; ++i) {
						string uid = consts[i];
						
						if (string.IsNullOrEmpty(uid))
							continue;
						
						if (_constituents == null)
							_constituents = new List<StarterPackageData>();
						
						_constituents.Add(Game.instance.data.starterPackages[uid]);
					}
				}
				
				return _constituents;
			}
		}
		
		public ExpiresType expiresType {
			get {
				// Resolved once: "limited" gives TimeLimited, "date" gives WindowLimited when
				// expiry is positive and DelayedRelease otherwise, and any other prefix gives
				// Consumable.
				if (_expiresType == ExpiresType.Unknown) {
					string[] expires_from = expiresFrom.Split(':');
					switch (expires_from[0]) {
					case "limited": _expiresType = ExpiresType.TimeLimited; break;
					case "date": _expiresType = expiry > 0 ? ExpiresType.WindowLimited : ExpiresType.DelayedRelease; break;
					default: _expiresType = ExpiresType.Consumable; break;
					}
				}
				return _expiresType;
			}
		}
		
		public bool isValid { get { return !hasBeenConsumed && !isExpired; } }
		
		// Status
		public bool hasBeenConsumed {
			// A flag of zero means there is no consumption marker, so the package never counts as
			// consumed.
			get { return flag != 0 ? Game.instance.user.Flags.HasFlag(flag) : false; }
		}
		
		public bool hasBeenSeen {
			get {
				if (expiresType == ExpiresType.TimeLimited &&
					string.IsNullOrEmpty(limitedParam) == false) {
					object param = Game.instance.user.Promotions.GetField(limitedParam);
					if (param != null) {
						// Seen once the named promotion field, cast to Field<long>, holds a
						// positive value.
						return (param as Field<long>).value > 0;
					}
				}
				
				return false;
			}
		}
		
		public bool isExpired {
			get {
				switch (expiresType) {
				// The window of expiry days starts at account creation when there is no limited
				// parameter, otherwise at the local time stored in the named promotion field. A
				// missing field leaves MinValue, so the package counts as expired.
				case ExpiresType.TimeLimited:
					DateTime expires_on = DateTime.MinValue;
					if (string.IsNullOrEmpty(limitedParam)) {
						DateTime created = Game.instance.user.Created.Get();
						expires_on = new DateTime(created.Ticks).AddDays(expiry);
					} else {
						object param = Game.instance.user.Promotions.GetField(limitedParam);
						if (param != null) {
							DateTime limited = Utils.FromUnixTime((param as Field<long>).value);
							DateTime local = limited.ToLocalTime();
							expires_on = new DateTime(local.Ticks).AddDays(expiry);
						} else {
							expires_on = DateTime.MinValue;
						}
					}
					
					return expires_on < DateTime.Now;
					
				case ExpiresType.WindowLimited:
					// Uses the server epoch rather than the device clock: expired while the check
					// against starts with offset 0 fails, and again once the check with offset
					// expiry passes.
					return !Utils.dateGTEWindowedPackExpiry(Game.instance.user.ServerEpoch.Get(), 0, starts) || Utils.dateGTEWindowedPackExpiry(Game.instance.user.ServerEpoch.Get(), expiry, starts);
					
				case ExpiresType.DelayedRelease:
					// Counts as expired until the dateGTE check against starts with offset 0
					// passes; isReleased uses offset 1 instead.
					return !Utils.dateGTE(Game.instance.user.ServerEpoch.Get(), 0, starts);
				}
				
				return false;
			}
		}
		
		public bool isReleased {
			get {
				switch (expiresType) {
				case ExpiresType.DelayedRelease:
					// Both dated types use the offset 1 check, while every other type is released
					// at once.
					return Utils.dateGTE(Game.instance.user.ServerEpoch.Get(), 1, starts);

				case ExpiresType.WindowLimited:
					return Utils.dateGTE(Game.instance.user.ServerEpoch.Get(), 1, starts);

				default:
					return true;
				}
			}
		}
		
		public TimeSpan timeLeft {
			get {
				switch (expiresType) {
				case ExpiresType.TimeLimited:
					DateTime expires_on = DateTime.MinValue;
					if (string.IsNullOrEmpty(limitedParam)) {
						DateTime created = Game.instance.user.Created.Get();
						expires_on = new DateTime(created.Ticks).AddDays(expiry);
					} else {
						object param = Game.instance.user.Promotions.GetField(limitedParam);
						if (param != null) {
							DateTime limited = Utils.FromUnixTime((param as Field<long>).value);
							DateTime local = limited.ToLocalTime();
							expires_on = new DateTime(local.Ticks).AddDays(expiry);
						} else {
							expires_on = DateTime.MinValue;
						}
					}
					
					// Same start rule as isExpired, so the result turns negative once expired and
					// is hugely negative when the promotion field is missing.
					return expires_on - DateTime.Now;
					
				case ExpiresType.WindowLimited:
					// starts is read as year-month-day, with "*" taking the current UTC part, e.g.
					// "*-12-25" with expiry 7 ends seven days after 25 December this year,
					// measured against UTC.
					string[] dates = starts.Split('-');
					DateTime now = DateTime.UtcNow;
					int year = dates[0] == "*" ? now.Year : Convert.ToInt32(dates[0]);
					int month = dates[1] == "*" ? now.Month : Convert.ToInt32(dates[1]);
					int day = dates[2] == "*" ? now.Day : Convert.ToInt32(dates[2]);
					expires_on = new DateTime(year, month, day, 0, 0, 0);
					expires_on = expires_on.AddDays(expiry);
					
					return expires_on - DateTime.UtcNow;
				}
				
				return default(TimeSpan);
			}
		}
		
		// We need to check if the constituent package has been consumed because we allow the
		// a package to become valid, even with constituents even after time has passed from
		// when the constituent packages were granted.
		public bool AnyConstituentsConsumed {
			get {
				if (Constituents != null) {
					for (int i = 0; i < Constituents.Count; ++i) {
						if (Constituents[i].hasBeenConsumed) {
							return true;
						}
					}
				}
				return false;
			}
		}
		
		public bool isValidTarget {
			get {
				// Any consumed constituent blocks the package. Otherwise a child marked isPartial
				// "x" is offered only while its parent is unconsumed, any other child only after
				// its parent is consumed, and a package without a parent always qualifies.
				if (AnyConstituentsConsumed) {
					return false;
				} else if (parentData != null) {
					if (isPartial == "x") {
						return parentData.hasBeenConsumed == false;
					} else {
						return parentData.hasBeenConsumed;
					}
				}
				
				return true;
			}
		}
		
		public string name {
			get { return Game.instance.text.GetStarterPackageName(this); }
		}
		
		public string description {
			get { return Game.instance.text.GetStarterPackageDescription(this); }
		}

		// Parent Info
		public StarterPackageData parentData {
			get {
				if (string.IsNullOrEmpty(parent) == false &&
					_parentData == null) {
					// Looked up once by the parent uid and cached for later calls.
					_parentData = Game.instance.data.starterPackages[parent];
				}
				
				return _parentData;
			}
		}
		
		public StarterPackageData rootParentData {
			get {
				if (parentData != null) {
					StarterPackageData temp = parentData;
					// Follows parent links to the package with no parent, e.g. C→B→A returns A;
					// the chain must not loop or the walk never ends.
					for (; temp != null; temp = temp.parentData) {
						if (temp.parentData == null) {
							break;
						}
					}
					
					_rootParentData = temp;
				}

				return _rootParentData;
			}
		}

		/// <summary>
		/// Reads strings and 32-bit integers in this exact order, so reordering or changing a width
		/// misreads every later field.
		/// </summary>
		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			priority = reader.ReadInt32();
			usd = reader.ReadString();
			rmb = reader.ReadString();
			flag = reader.ReadInt32();
			isPartial = reader.ReadString();
			parent = reader.ReadString();
			expiry = reader.ReadInt32();
			starts = reader.ReadString();
			expiresFrom = reader.ReadString();
			gems = reader.ReadInt32();
			kreds = reader.ReadInt32();
			days = reader.ReadInt32();
			gold = reader.ReadInt32();
			items = reader.ReadString();
			slots = reader.ReadString();
			blueprints = reader.ReadString();
			modules = reader.ReadString();
			customizations = reader.ReadString();
			shopCustomization = reader.ReadString();
			workers = reader.ReadString();
			heroes = reader.ReadString();
			hash = reader.ReadString();
			constituents = reader.ReadString();
			productUnit = reader.ReadString();
			descriptionChina = reader.ReadString();
		}
	}
}
