/*
 * Assigns each network event type a name and a dense index, in the order RegisterEvents lists
 * them, and looks registrations up by name or by type. The index selects a dispatcher's listener
 * slot and the name selects the type CreateEvent instantiates. RegisterEvents must therefore run
 * before dispatchers are built or events are created.
 */
using System;

namespace Bellanor
{
	public class NetworkEventRegistry
	{
		private string _name;
		/// <summary>
		/// Position in _registries at registration, counting from 0 upward with no gaps.
		/// </summary>
		private int _index;
		private Type _type;

		internal NetworkEventRegistry( string name, Type type, int index )
		{
			_name = name;
			_type = type;
			_index = index;
		}
		
		public string name
		{
			get
			{
				return _name;
			}
		}
		
		public Type type
		{
			get
			{
				return _type;
			}
		}
		
		public int index
		{
			get
			{
				return _index;
			}
		}
		
		/// <summary>
		/// Exposes the list as an ICollection; NetworkEventDispatcher uses its Count to size its
		/// listener slots.
		/// </summary>
		static public System.Collections.Generic.ICollection<NetworkEventRegistry> registries
		{
			get
			{
				return _registries;
			}
		}
		
		/// <summary>
		/// The three collections hold the same entries, and Register fills all of them together.
		/// </summary>
		static private System.Collections.Generic.Dictionary<string, NetworkEventRegistry> _nameToRegistry = new System.Collections.Generic.Dictionary<string, NetworkEventRegistry>();
		static private System.Collections.Generic.List<NetworkEventRegistry> _registries = new System.Collections.Generic.List<NetworkEventRegistry>();
		static private System.Collections.Generic.Dictionary<Type, NetworkEventRegistry> _typeToRegistry = new System.Collections.Generic.Dictionary<Type, NetworkEventRegistry>();

		/// <summary>
		/// Registers 90 types, NetworkEvent itself included. A second call throws on the first
		/// duplicate name, and inserting a type into the list shifts the index of every type after
		/// it.
		/// </summary>
		public static void RegisterEvents()
		{
			// AchievementClaimRewardEvent gets index 0; NetworkEvent, the 81st call, gets index
			// 80.
			Register(typeof(AchievementClaimRewardEvent));
			Register(typeof(AchievementUnlockedEvent));
			Register(typeof(AchievementUpdateEvent));
			Register(typeof(AdventureStatusUpdateEvent));
			Register(typeof(ChatChannelEvent));
			Register(typeof(ChatEvent));
			Register(typeof(DeleteMessageEvent));
			Register(typeof(CityActionEvent));
			Register(typeof(CityInvestmentEvent));
			Register(typeof(CompleteFusionEvent));
			Register(typeof(CraftHighQualityEvent));
			Register(typeof(DailyGemsEvent));
			Register(typeof(DailyGoalUpdateEvent));
			Register(typeof(EmployeeUpdateEvent));
			Register(typeof(EnergyChangeEvent));
			Register(typeof(ExclusiveRewardEvent));
			Register(typeof(GemsChangeEvent));
			Register(typeof(GetCitiesEvent));
			Register(typeof(GetLinkInfoResultEvent));
			Register(typeof(GetRankingsEvent));
			Register(typeof(GetTopInvestors));
			Register(typeof(GetTradeItemEvent));
			Register(typeof(GetTradeItemsEvent));
			Register(typeof(GetUserInfoEvent));
			Register(typeof(GoldChangeEvent));
			Register(typeof(HeroUpdateEvent));
			Register(typeof(InstallModuleEvent));
			Register(typeof(InventoryChangeEvent));
			Register(typeof(ItemLevelUpEvent));
			Register(typeof(LinkAccountResultEvent));
			Register(typeof(MoveModuleEvent));
			Register(typeof(NameCityEvent));
			Register(typeof(OpenChestEvent));
			Register(typeof(OutOfSyncEvent));
			Register(typeof(PlayerNameEvent));
			Register(typeof(QuestUpdateEvent));
			Register(typeof(RefineItemResultEvent));
			Register(typeof(ResourceChangeEvent));
			Register(typeof(ServerEvent));
			Register(typeof(ShopkeeperUpdateEvent));
			Register(typeof(SignInErrorEvent));
			Register(typeof(SignInEvent));
			Register(typeof(SlotCraftEvent));
			Register(typeof(SlotCraftQualityEvent));
			Register(typeof(SlotUpdateEvent));
			Register(typeof(SpinRouletteEvent));
			Register(typeof(StartFusionEvent));
			Register(typeof(StoreItemEvent));
			Register(typeof(SteamResultEvent));
			Register(typeof(TradeAlreadyGoneEvent));
			Register(typeof(TutorialInvestEvent));
			Register(typeof(UnLinkAccountResultEvent));
			Register(typeof(UnlockNewRecipeEvent));
			Register(typeof(UnlockNextSlotEvent));
			Register(typeof(UpdateBulkEvent));
			Register(typeof(UpdateCityEvent));
			Register(typeof(UpdateCityInvitationsEvent));
			Register(typeof(UpdateCityMembersEvent));
			Register(typeof(UpdateFullModifierEvent));
			Register(typeof(UpdateModifierEvent));
			Register(typeof(UpdateNotificationsEvent));
			Register(typeof(UpdateQuestsEvent));
			Register(typeof(UpdateResourcesEvent));
			Register(typeof(UpdateRouletteEvent));
			Register(typeof(UpdateShopkeeperUserEvent));
			Register(typeof(UpdateSlotsEvent));
			Register(typeof(UpdateTradeEvent));
			Register(typeof(UpdateTradesEvent));
			Register(typeof(UpdateUserEvent));
			Register(typeof(UpdateVisitingUser));
			Register(typeof(UpgradeShopEvent));
			Register(typeof(VerifyReceiptEvent));
			Register(typeof(VisitorEnterEvent));
			Register(typeof(VisitorLeaveEvent));
			Register(typeof(VisitorUpdateEvent));
			Register(typeof(VoteUpdateEvent));
			Register(typeof(WorkerGainXpEvent));
			Register(typeof(WorkerLevelUpEvent));
			Register(typeof(WorkerUpdateEvent));
			Register(typeof(XpChangeEvent));
			Register(typeof(NetworkEvent));
			Register(typeof(UnlockPremiumSlotEvent));
			Register(typeof(OpenBagEvent));
			Register(typeof(PvpAttackResultEvent));
			Register(typeof(GetCityInfoEvent));
			Register(typeof(PvpEloChangeEvent));
			Register(typeof(PvpSeasonEndEvent));
			Register(typeof(GetPvPRanksEvent));
			Register(typeof(GetChestChancesEvent));
			Register(typeof(UpdateLiveOps));
		}
		
		private static void Register( Type type )
		{
			var nameAttribute = Reflection.GetClassAttribute<NetworkEventName>( type );
			// The NetworkEventName attribute overrides the name; without it the type's simple name
			// is used, so a class named ChatEvent registers as "ChatEvent".
			var name = nameAttribute != null ? nameAttribute.Name : type.Name;
			// The index is taken from the list count before the entry is added, so it equals the
			// new entry's position.
			var registry = new NetworkEventRegistry( name, type, _registries.Count );
			_registries.Add( registry );
			// Dictionary.Add throws ArgumentException on a repeated name or type, so two types
			// sharing a name attribute cannot both register.
			_nameToRegistry.Add( name, registry );
			_typeToRegistry.Add( type, registry );
		}
		
		static public NetworkEventRegistry GetRegistry( string name )
		{
			NetworkEventRegistry registry = null;
			// Unknown names yield null rather than throwing.
			_nameToRegistry.TryGetValue( name, out registry );
			return registry;
		}

		static public NetworkEventRegistry GetRegistry<T>()
		{
			return GetRegistry(typeof(T));
		}
		
		static public NetworkEventRegistry GetRegistry(Type type)
		{
			NetworkEventRegistry registry = null;
			// Matches the exact type only, so an unregistered subclass yields null.
			_typeToRegistry.TryGetValue( type, out registry );
			return registry;
		}
		
		/// <summary>
		/// Turns a registered name back into a new instance of its type.
		/// </summary>
		static public INetworkEvent CreateEvent( string name )
		{
			var registry = GetRegistry( name );
			if ( registry == null ) return null;
			// Requires a public parameterless constructor; the as cast yields null when the
			// registered type does not implement INetworkEvent.
			var networkEvent = Activator.CreateInstance( registry.type ) as INetworkEvent;
			return networkEvent;
		}
	}
}
