/*
 * Holds one city notification as synced from the server. initName picks the label to show: the
 * improvement name for a known building, the raw building id for an unknown one, otherwise name.
 * notificationType sorts it by building, then type. FormatNotification stores the filled-in
 * language text in formatedNotification for the HUD to read.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class CityNotification : NetworkObject
	{
		public enum NotificationType
		{
			Player,
			PlayerInvestment,
			Building,
			Admin
		}

		// name: who it is about, "playername#tag" for players; type: the text key; score: when (unix time).
		[NetworkObjectAttributeAlias("name")]     public string name;
		[NetworkObjectAttributeAlias("type")]     public string type;
		[NetworkObjectAttributeAlias("score")]    public long score;
		[NetworkObjectAttributeAlias("building")] public string building;
		[NetworkObjectAttributeAlias("data")]     public Dictionary<string, object> data;

		public string formatedNotification;

		public string initName
		{
			get
			{
				if (building != null)
				{
					ImprovementData improvement;
					if (Game.instance.data.Improvements.TryGetValue(building, out improvement))
						return Game.instance.data.FindImprovementName(improvement);
					return building;
				}
				return name ?? string.Empty;
			}
		}

		public NotificationType notificationType
		{
			get
			{
				// The order of checks matters: a notification with a building is Building even
				// when its type starts with city_invest or is admin.
				if (building != null)
					return NotificationType.Building;
				if (type != null && type.StartsWith("city_invest"))
					return NotificationType.PlayerInvestment;
				if (type == "admin")
					return NotificationType.Admin;
				return NotificationType.Player;
			}
		}

		// The text of the notification: the language text named by its type, each "{key}" replaced by data[key].
		public void FormatNotification(bool isLogin, bool isShort = false)
		{
			string text = Game.instance.text.GetText(type ?? string.Empty);
			if (data != null)
			{
				foreach (var kvp in data)
				{
					// Example: text "{name} gave {amount}" with data {amount: 500} becomes "{name}
					// gave 500"; a placeholder with no data key stays as it is, and a null value
					// becomes empty text.
					text = text.Replace("{" + kvp.Key + "}", kvp.Value != null ? kvp.Value.ToString() : string.Empty);
				}
			}
			formatedNotification = text;
		}
	}
}
