/*
 * Applies a change to the user's gem balance, first showing a popup when the change has a known
 * source. Init always enters Check, which picks one path. Before startup has finished, it goes to
 * UpdateStartUpManager, which stops without touching the balance. After startup, a known starter
 * or gem package, a pvp platform, or a support or invite reward leads to Popup, and anything else
 * goes straight to UpdatePlayer. Popup shows the matching popup and waits for its callback, and
 * then UpdatePlayer sets Gems to the new value.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class GemsChangeEvent : SequentialNetworkEvent
	{
		/// <summary>
		/// Maps the platform string to a transaction type; an unknown or null platform yields
		/// OtherTx.
		/// </summary>
		public GemsChangeEvent.TxType txType
		{
			get
			{
				// Transactions of the players (+/-)
				if (this.platform == "support")
				{
					return GemsChangeEvent.TxType.SupportTx;
				}
				else if (this.platform == "inviteReward")
				{
					return GemsChangeEvent.TxType.InviteRewardTx;
				}
				else if (this.platform == "pvp")
				{
					return GemsChangeEvent.TxType.PvPTx;
				}
				else
				{
					return GemsChangeEvent.TxType.OtherTx;
				}
			}
		}

		[NetworkEventAttribute(Alias="gems")]
		public long gems;
		[NetworkEventAttribute(Alias="package")]
		public string package;
		[NetworkEventAttribute(Alias="platform")]
		public string platform;
		
		public GemsChangeEvent():base()
		{
		}

		/// <summary>
		/// Reports 1, where DailyGemsEvent reports 2.
		/// </summary>
		public override int priority { get { return 1; } }

		protected override void Init()
		{
			base.Init();
			this.gameMachine.TransitionTo(new GemsChangeEvent.Check(this));
		}

		private class Check : State
		{
			private GemsChangeEvent _evt;
			
			public Check(GemsChangeEvent evt)
			{
				this._evt = evt;
			}
			
			protected override Result Update()
			{
				if (Game.instance.startUpManager.isFinished)
				{
					string package = this._evt.package;
					// Starter packages are checked before gem packages, so a package id present in
					// both uses the starter data.
					if (!(string.IsNullOrEmpty(this._evt.package)) && Game.instance.data.starterPackages.ContainsKey(package))
					{
						return Result.TransitionTo(new GemsChangeEvent.Popup(this._evt, Game.instance.data.starterPackages[package]));
					}
					if (!string.IsNullOrEmpty(package) && Game.instance.data.gemPackages.ContainsKey(package))
					{
						return Result.TransitionTo(new GemsChangeEvent.Popup(this._evt, Game.instance.data.gemPackages[package]));
					}
					// A PvP transaction without a matching package shows the season reward popup
					// instead of a transaction popup.
					if (this._evt.txType == TxType.PvPTx)
					{
						return Result.TransitionTo(new GemsChangeEvent.Popup(this._evt, "pvp"));
					}
					// Support and invite rewards get a transaction popup with no package data.
					if (this._evt.txType != TxType.OtherTx)
					{
						return Result.TransitionTo(new GemsChangeEvent.Popup(this._evt, null));
					}
					return Result.TransitionTo(new GemsChangeEvent.UpdatePlayer(this._evt));
				}
				// Before startup finishes, the gem value from this event is not applied to the
				// user.
				return Result.TransitionTo(new GemsChangeEvent.UpdateStartUpManager(this._evt));
			}
		}

		private class Popup : State
		{
			private GemsChangeEvent _evt;
			private object _data;
			private bool _shouldExit;
			
			public Popup(GemsChangeEvent evt, object data)
			{
				this._evt = evt;
				this._data = data;
			}
			
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				// The type of _data, set by Check, picks the popup: starter package, gem package,
				// the "pvp" marker, or null for a plain transaction.
				if (this._data is StarterPackageData)
				{
					PopupUtils.TransactionPopup(this._evt.gems, this._evt.txType, null, this._data as StarterPackageData, new System.Action(this.OnAction));
				}
				else if (this._data is GemPackageData)
				{
					PopupUtils.TransactionPopup(this._evt.gems, this._evt.txType, this._data as GemPackageData, null, new System.Action(this.OnAction));
				}
				else if (this._data is string && (this._data as string) == "pvp")
				{
					PopupUtils.PvpSeasonRewardPopup(new System.Action(this.OnAction), false, 0L);
				}
				else
				{
					PopupUtils.TransactionPopup(this._evt.gems, this._evt.txType, null, null, new System.Action(this.OnAction));
				}
			}
			
			protected override Result Update()
			{
				if (this._shouldExit)
				{
					return Result.TransitionTo(new GemsChangeEvent.UpdatePlayer(this._evt));
				}
				return Result.Continue;
			}
			
			private void OnAction()
			{
				// Set by the popup callback; Update sees it on its next call and moves to
				// UpdatePlayer.
				this._shouldExit = true;
			}
		}

		private class UpdatePlayer : State
		{
			
			private GemsChangeEvent _evt;
			
			public UpdatePlayer(GemsChangeEvent evt)
			{
				this._evt = evt;
			}
			
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				// Assigns the total sent by the server, replacing the old balance rather than
				// adding to it.
				Game.instance.user.Gems.value = this._evt.gems;
			}
			
			protected override Result Update()
			{
				return Result.Stop;
			}
		}

		private class UpdateStartUpManager : State
		{
			private GemsChangeEvent _evt;

			public UpdateStartUpManager(GemsChangeEvent evt)
			{
				this._evt = evt;
			}

			protected override Result Update()
			{
				return Result.Stop;
			}
		}

		public enum TxType
		{
			SupportTx,
			InviteRewardTx,
			PvPTx,
			OtherTx
		}
	}
}
