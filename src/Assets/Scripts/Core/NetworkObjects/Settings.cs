/*
 * Holds the player's preferences as networked fields and sends changes to the server. SetSetting
 * writes a value locally by its network alias through reflection and then sends it. The push-token
 * methods send commands without touching local state, and GetSetting reads back only the push
 * notification switches named by the constants.
 */
using System.Reflection;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Settings : NetworkObject
	{
		/// <summary>
		/// These names equal the aliases of the push notification fields below, so they can be
		/// passed straight to SetSetting and GetSetting.
		/// </summary>
		public const string CRAFT_PUSH_NOTIFICATIONS_NAME = "craft_push_notifications";
		public const string QUEST_PUSH_NOTIFICATIONS_NAME = "quest_push_notifications";
		public const string TRADE_PUSH_NOTIFICATIONS_NAME = "trade_push_notifications";
		public const string MODULE_UPGRADE_PUSH_NOTIFICATIONS_NAME = "module_upgrade_push_notifications";
		public const string PVP_PUSH_NOTIFICATIONS_NAME = "pvp_push_notifications";
		public const string DAILY_PUSH_NOTIFICATIONS_NAME = "daily_push_notifications";

		[NetworkObjectAttributeAlias("hide_uncraftable")]
		public bool hideUncraftable;
		[NetworkObjectAttributeAlias("multicraft")]
		public bool multicraft;
		[NetworkObjectAttributeAlias("auto_quest_select")]
		public bool auto_quest_select;
		[NetworkObjectAttributeAlias("city_notifications")]
		public bool cityNotifications;
		[NetworkObjectAttributeAlias("world_notifications")]
		public bool worldNotifications;
		[NetworkObjectAttributeAlias("notif_notifications")]
		public bool notifNotifications;
		[NetworkObjectAttributeAlias("refill_energy_prompt")]
		public bool refillEnergyPrompt;

		[NetworkObjectAttributeAlias("craft_push_notifications")]
		public bool craftPushNotifications;
		[NetworkObjectAttributeAlias("quest_push_notifications")]
		public bool questPushNotifications;
		[NetworkObjectAttributeAlias("trade_push_notifications")]
		public bool tradePushNotifications;
		[NetworkObjectAttributeAlias("module_upgrade_push_notifications")]
		public bool moduleUpgradePushNotifications;
		[NetworkObjectAttributeAlias("pvp_push_notifications")]
		public bool pvpPushNotifications;
		[NetworkObjectAttributeAlias("daily_push_notifications")]
		public bool dailyPushNotifications;

		[NetworkObjectAttributeAlias("music_volume")]
		public Field<float> musicVolume;
		[NetworkObjectAttributeAlias("sound_volume")]
		public Field<float> soundVolume;

		[NetworkObjectAttributeAlias("gpdr_accepted")]
		public bool gpdrAccepted;

		private ServerCommand _command = new ServerCommand();

		public void SetSetting<T>(string name, T value)
		{
			var metadata = GetMetaData();
			MemberInfo memberInfo;
			// The name is looked up among the metadata's aliases, and the member it maps to
			// supplies the C# field name; an unknown name skips the local update but is still sent
			// to the server below.
			if (metadata.memberInfos.TryGetValue(name, out memberInfo))
			{
				var fieldInfo = GetType().GetField(memberInfo.Name);
				if (fieldInfo != null)
				{
					// Wrapped Field values go through TrySetValue; a plain field gets the value by
					// reflection, where FieldInfo.SetValue throws ArgumentException if T can't be
					// stored in the field's type, for example a string for a bool.
					if (typeof(Field).IsAssignableFrom(fieldInfo.FieldType))
					{
						(fieldInfo.GetValue(this) as Field).TrySetValue(value);
					}
					else
					{
						fieldInfo.SetValue(this, value);
					}
				}
			}

			Game.instance.ServerSend("command", "SaveSetting", "name", name, "value", value);
		}

		public void AddToken(string platform, string id)
		{
			_command.Send("command", "AddPushToken", "platform", platform, "value", id);
		}

		public void RemoveToken(string platform, string id)
		{
			_command.Send("command", "RemovePushToken", "platform", platform, "value", id);
		}

		/// <summary>
		/// Only the six push notification aliases are handled; any other name, including other
		/// boolean settings such as multicraft, returns false.
		/// </summary>
		public bool GetSetting(string name)
		{
			switch (name)
			{
				case "craft_push_notifications":
					return craftPushNotifications;
				case "quest_push_notifications":
					return questPushNotifications;
				case "trade_push_notifications":
					return tradePushNotifications;
				case "module_upgrade_push_notifications":
					return moduleUpgradePushNotifications;
				case "pvp_push_notifications":
					return pvpPushNotifications;
				case "daily_push_notifications":
					return dailyPushNotifications;
				default:
					return false;
			}
		}
	}
}
