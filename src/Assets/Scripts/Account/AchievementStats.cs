/*
 * Holds per-account achievement and progress counters as networked long fields, each bound to a
 * short attribute alias. GetValue reads one counter by its C# field name using reflection, so a
 * caller can pick a stat from a string at runtime. An unknown name yields -1 instead of throwing.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor {
	[NetworkObjectMetaData]
	public class AchievementStats : NetworkObject {
		/// <summary>
		/// Each alias is the attribute key used on the network side. The C# field name is what
		/// GetValue matches, so renaming a field changes which strings GetValue accepts even if the
		/// alias stays the same.
		/// </summary>
		[NetworkObjectAttributeAlias("gold")]
		public Field<long> gold;
		[NetworkObjectAttributeAlias("layt")]
		public Field<long> layout;
		[NetworkObjectAttributeAlias("blds")]
		public Field<long> blades;
		[NetworkObjectAttributeAlias("stck")]
		public Field<long> sticks;
		[NetworkObjectAttributeAlias("rang")]
		public Field<long> range;
		[NetworkObjectAttributeAlias("tank")]
		public Field<long> tank;
		[NetworkObjectAttributeAlias("spel")]
		public Field<long> spell;
		[NetworkObjectAttributeAlias("rogu")]
		public Field<long> rogue;
		[NetworkObjectAttributeAlias("royl")]
		public Field<long> royals;
		[NetworkObjectAttributeAlias("qust")]
		public Field<long> questgiver;
		[NetworkObjectAttributeAlias("jobm")]
		public Field<long> jobmaker;
		[NetworkObjectAttributeAlias("invt")]
		public Field<long> investor;
		[NetworkObjectAttributeAlias("trdr")]
		public Field<long> trader;
		[NetworkObjectAttributeAlias("stng")]
		public Field<long> silvertongue;
		[NetworkObjectAttributeAlias("hagg")]
		public Field<long> haggler;
		[NetworkObjectAttributeAlias("fact")]
		public Field<long> factory;
		[NetworkObjectAttributeAlias("trnr")]
		public Field<long> trainer;
		[NetworkObjectAttributeAlias("heal")]
		public Field<long> healer;
		[NetworkObjectAttributeAlias("supp")]
		public Field<long> supplies;
		[NetworkObjectAttributeAlias("mrch")]
		public Field<long> merchant;
		[NetworkObjectAttributeAlias("deco")]
		public Field<long> decorator;
		[NetworkObjectAttributeAlias("equp")]
		public Field<long> equipment;
		[NetworkObjectAttributeAlias("hoar")]
		public Field<long> hoarder;
		[NetworkObjectAttributeAlias("deal")]
		public Field<long> dealer;
		[NetworkObjectAttributeAlias("good")]
		public Field<long> good;
		[NetworkObjectAttributeAlias("grat")]
		public Field<long> great;
		[NetworkObjectAttributeAlias("flaw")]
		public Field<long> flawless;
		[NetworkObjectAttributeAlias("epic")]
		public Field<long> epic;
		[NetworkObjectAttributeAlias("legd")]
		public Field<long> legendary;
		[NetworkObjectAttributeAlias("fixr")]
		public Field<long> fixer;
		[NetworkObjectAttributeAlias("sped")]
		public Field<long> speedster;
		[NetworkObjectAttributeAlias("loot")]
		public Field<long> looter;
		[NetworkObjectAttributeAlias("styl")]
		public Field<long> stylish;
		[NetworkObjectAttributeAlias("xp")]
		public Field<long> experience;
		[NetworkObjectAttributeAlias("mast")]
		public Field<long> mastery;
		[NetworkObjectAttributeAlias("tp")]
		public Field<long> timePlayed;
		[NetworkObjectAttributeAlias("lc")]
		public Field<long> loginCount;
		[NetworkObjectAttributeAlias("wc")]
		public Field<long> woodChests;
		[NetworkObjectAttributeAlias("leac")]
		public Field<long> leatherChests;
		[NetworkObjectAttributeAlias("iroc")]
		public Field<long> ironChests;
		[NetworkObjectAttributeAlias("golc")]
		public Field<long> goldChests;
		[NetworkObjectAttributeAlias("magc")]
		public Field<long> magicChests;
		[NetworkObjectAttributeAlias("dwac")]
		public Field<long> dwarvishChests;
		[NetworkObjectAttributeAlias("pric")]
		public Field<long> primalChests;
		[NetworkObjectAttributeAlias("apls")]
		public Field<long> appealScore;
		[NetworkObjectAttributeAlias("nw")]
		public Field<long> nw;
		[NetworkObjectAttributeAlias("myth")]
		public Field<long> mythical;
		[NetworkObjectAttributeAlias("pvpmelo")]
		public Field<long> pvpMaxElo;
		[NetworkObjectAttributeAlias("pvprank")]
		public Field<long> pvpSeasonRank;
		[NetworkObjectAttributeAlias("fuse")]
		public Field<long> fuse;
		[NetworkObjectAttributeAlias("raid")]
		public Field<long> raid;

		/// <summary>
		/// The family argument must match a public field name exactly, including case, not the
		/// alias: "layout" finds the layout counter, but "layt" returns -1. Any field found is read
		/// as Field&lt;long&gt; and its value is returned.
		/// </summary>
		public long GetValue(string family) {
			var field = this.GetType().GetField(family);
			// -1 marks a name with no matching field, so callers cannot tell it apart from a
			// counter whose stored value is -1.
			return field != null ? (field.GetValue(this) as Field<long>).value : -1;
		}
	}
}
