/*
 * Network-synced description of a PvP opponent: identity, player name, level, city, emblem, Elo
 * and rank, plus the Customer list that forms the opponent's PvP team.
 */
using System;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class PvPTarget : NetworkObject
	{
		[NetworkObjectAttributeAlias("id")]
		public String id;
		
		[NetworkObjectAttributeAlias("name")]
		public String name;
		
		[NetworkObjectAttributeAlias("playerName")]
		public String playerName;
		
		[NetworkObjectAttributeAlias("level")]
		public Int64 level;
		
		[NetworkObjectAttributeAlias("pvpTeam")]
		public FieldList<Customer> pvpTeam;
		
		[NetworkObjectAttributeAlias("city")]
		public String city;
		
		[NetworkObjectAttributeAlias("emblem")]
		public Int64 emblem;
		
		[NetworkObjectAttributeAlias("pvpElo")]
		public Int64 pvpElo;
		
		[NetworkObjectAttributeAlias("pvpRank")]
		public Int64 pvpRank;
	}
}
