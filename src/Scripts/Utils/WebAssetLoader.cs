/*
 * Downloads one URL at a time through a state machine. Load registers UpdateFsm with the game
 * scheduler and enters a LoadAsset state. That state starts a WWW request on entry, returns Stop
 * once the request is done, and hands the finished WWW to the callback on exit. OnLoaderStop then
 * unsubscribes and unregisters.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	public class WebAssetLoader
	{
		class LoadAsset : State
		{
			WWW _loader;
			string _url;
			Action<WWW> _callback;
			public LoadAsset(string url, Action<WWW> callback)
			{
				_url = url;
				_callback = callback;
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);
				_loader = new WWW(_url);
			}

			protected override Result Update()
			{
				if(_loader.isDone)
					return Result.Stop;

				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);
				Utils.Fire(_callback, _loader);
			}
		}

		Machine _fsmLoader;
		public WebAssetLoader()
		{
			_fsmLoader = new Machine("WebAssetLoader");
		}

		public void Load(string url, Action<WWW> callback)
		{
			// A Load made while another is running is dropped along with its callback.
			if (_fsmLoader.started)
				return;

			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
			_fsmLoader.onStop += OnLoaderStop;
			_fsmLoader.TransitionTo(new LoadAsset(url, callback));
		}

		void OnLoaderStop(object sender, Machine.EventArgs e)
		{
			_fsmLoader.onStop -= OnLoaderStop;
			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
		}

		void UpdateFsm()
		{
			if(_fsmLoader.started)
				_fsmLoader.Update();
		}
	}
}
