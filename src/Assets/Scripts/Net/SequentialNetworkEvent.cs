/*
 * Base class for network events that drive a Machine across frames. Each Execute call first runs
 * Init if it has not run yet. It then ticks the machine and returns Continue while the machine is
 * started, or Stop once it is not. When the machine raises onStop, the event drops it and fires
 * OnComplete.
 */
using System;
using UnityEngine;
using Bellanor;


namespace Bellanor
{
	public abstract class SequentialNetworkEvent : NetworkEvent
	{
		//---Methods
		public
		SequentialNetworkEvent ()
		{
			_gameMachine = new Machine (this.GetType ().Name);
			_gameMachine.logEnable = true;
			_gameMachine.onStop += OnMachineStopped;
		}

		//---Properties
		protected Machine
		gameMachine {
			get { return _gameMachine; }
		}

		public virtual int
		priority {
			get { return 0; }
		}

		//---Virtual
		protected virtual void
		Init ()
		{
			// Overrides must call this base, or Init runs again on every Execute.
			_isInit = true;
		}

		public override NetworkEventExecuteResult
		Execute ()
		{
			if (!_isInit) {
				Init ();
			}
			// Once OnMachineStopped has nulled the machine, every later call returns Stop.
			if (_gameMachine != null && _gameMachine.started) {
				_gameMachine.Update ();
				return NetworkEventExecuteResult.Continue;
			}
			return NetworkEventExecuteResult.Stop;
		}

		private
		void OnMachineStopped (object sender, Machine.EventArgs e)
		{
			_gameMachine.onStop -= OnMachineStopped;
			_gameMachine = null;
			if (OnComplete != null) {
				OnComplete.Fire ();
			}
		}

		//---Event
		public System.Action
		OnComplete;

		//---Varialbles
		private Machine
		_gameMachine;

		private
		bool _isInit;
	}
}
