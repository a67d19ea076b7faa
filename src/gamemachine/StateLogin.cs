using UnityEngine;

namespace Bellanor
{
	// The login screen: shows ViewLogin and the start options, connects to the game server, signs in
	// (command SignIn), loads the signed-in user, waits for the static data and the first bundle level,
	// then enters the shop (StateWorkshop).
	public class StateLogin : State {

		public const string userIdCookie = "userId";

		enum Step
		{
			ShowLogin,
			StartOptions,
			DevOptions,
			Connect,
			Connecting,
			SigningIn,
			SignInRefused,
			LoadingUser,
			LoadingData,
		}

		// The first login screen since the program (its Bootstrap) started signs in by itself.
		static Bootstrap _bootedBy;

		private Step _step;
		private ViewLogin _view;
		private ControlSignIn _signIn;
		private ControlDevOptions _devOptions;
		private SignInEvent _signInEvent;

		protected override void TransitionIn(State previous)
		{
			_view = Game.instance.views.ViewCreate<ViewLogin>();
			_step = Step.ShowLogin;

			Game.instance.OnConnected += OnConnected;
			Game.instance.serverEventDispatcher.AddListener<SignInEvent>(OnSignInEvent);
			Game.instance.serverEventDispatcher.AddListener<SignInErrorEvent>(OnSignInErrorEvent);
		}

		protected override void TransitionOut(State next)
		{
			Game.instance.OnConnected -= OnConnected;
			Game.instance.serverEventDispatcher.RemoveListener<SignInEvent>(OnSignInEvent);
			Game.instance.serverEventDispatcher.RemoveListener<SignInErrorEvent>(OnSignInErrorEvent);

			if (_signIn != null)
			{
				_signIn.onClose = null;
				Control.Destroy(_signIn);
				_signIn = null;
			}
			if (_devOptions != null)
			{
				_devOptions.onClose = null;
				Control.Destroy(_devOptions);
				_devOptions = null;
			}
			if (Bootstrap.instance.controlLogin != null)
			{
				Control.Destroy(Bootstrap.instance.controlLogin);
				Bootstrap.instance.controlLogin = null;
			}
			if (_view != null && Game.instance.views != null)
			{
				Game.instance.views.ViewDispose(_view);
				_view = null;
			}
		}

		protected override Result Update()
		{
			switch (_step)
			{
				case Step.ShowLogin:
					if (_view.IsLoaded)
					{
						bool booting = _bootedBy != Bootstrap.instance;
						_bootedBy = Bootstrap.instance;

						if (Game.instance.relogging)
						{
							// One silent attempt: if it fails, the next login screen shows the start options.
							Game.instance.relogging = false;
							_step = Step.Connect;
						}
						else
						{
							ShowStartOptions(booting);
						}
					}
					break;

				case Step.Connect:
					Connect();
					break;

				case Step.LoadingUser:
					_signInEvent.Update();
					if (_signInEvent.done)
					{
						Game.instance.gameCookie.SetString(userIdCookie, Game.instance.user.Id);
						Game.instance.gameCookie.Flush();

						Bootstrap.instance.SetLoadingProgress(0.6f);
						LoadingManager.instance.RequestBundleLevel(LoadingManager.instance.initialLoadLevel);
						_step = Step.LoadingData;
					}
					break;

				case Step.LoadingData:
					if (LoadingManager.instance.IsStaticDataLoaded()
						&& LoadingManager.instance.RequestBundleLevel(LoadingManager.instance.initialLoadLevel))
					{
						Bootstrap.instance.SetLoadingProgress(1.0f);
						Game.instance.user.Init();
						Game.instance.ServerProcessMessage = true;
						return Result.TransitionTo<StateWorkshop>();
					}
					break;
			}

			return Result.Continue;
		}

		void ShowStartOptions(bool autoSignIn)
		{
			_signIn = _view.ShowStartOptions(autoSignIn);
			_signIn.onClose = OnSignInClosed;
			_step = Step.StartOptions;
		}

		void OnSignInClosed(ControlSignIn control)
		{
			_signIn = null;

			if (control.showDevOption)
			{
				_devOptions = _view.ShowControlDevOptions();
				_devOptions.onClose = OnDevOptionsClosed;
				_step = Step.DevOptions;
			}
			else
			{
				_step = Step.Connect;
			}
		}

		void OnDevOptionsClosed(ControlDevOptions control)
		{
			_devOptions = null;
			ShowStartOptions(true);
		}

		// The game server's address is final once the loading settings are read (settings.json, whereami).
		void Connect()
		{
			LoadingManager loading = LoadingManager.instance;

			if (loading.state == LoadingManager.ManagerState.UnInitialized)
			{
				loading.Initialize(Game.instance.dataServerAddress, Bootstrap.instance.quality, Game.instance.clearBundlesCache);
			}

			if (loading.state == LoadingManager.ManagerState.LoadingSettings
				|| loading.state == LoadingManager.ManagerState.LoadingServerLocation)
			{
				return;
			}

			Bootstrap.instance.SetLoadingProgress(0.1f);
			Bootstrap.instance.SetProgressText(Game.instance.text.GetText("connecting"));

			_step = Step.Connecting;
			Game.instance.trySoftReconnect = false;
			Game.instance.ServerConnect();
		}

		void OnConnected(object sender, Game.ServerConnectedEvent e)
		{
			if (_step != Step.Connecting)
			{
				return;
			}

			Auth auth = AuthManager.instance.GetPreferedAuth();

			// id: the user last signed in on this device (empty the first time); auth, authId, authToken:
			// the chosen sign-in and how it knows the player (authToken: the dev password hash).
			Game.instance.ServerSend(
				"command", "SignIn",
				"id", Game.instance.gameCookie.GetString(userIdCookie),
				"deviceId", AuthDeviceId.GetDeviceId(),
				"auth", auth.name,
				"authId", auth.authId,
				"authToken", auth.authToken,
				"lang", Game.instance.currentLanguage);

			Bootstrap.instance.SetLoadingProgress(0.2f);
			_step = Step.SigningIn;
		}

		void OnSignInEvent(object sender, NetworkEventDispatcher.EventArgs args)
		{
			if (_step != Step.SigningIn)
			{
				return;
			}

			_signInEvent = args.evt as SignInEvent;
			_signInEvent.BeginAsyncLoading();
			Bootstrap.instance.SetLoadingProgress(0.3f);
			_step = Step.LoadingUser;
		}

		// Sign-in refused (ban, maintenance, unknown account...): tell the player, then back to the start options.
		void OnSignInErrorEvent(object sender, NetworkEventDispatcher.EventArgs args)
		{
			if (_step != Step.SigningIn)
			{
				return;
			}

			SignInErrorEvent error = args.evt as SignInErrorEvent;
			_step = Step.SignInRefused;

			string text = Game.instance.text.GetText(error.reason, false);
			if (string.IsNullOrEmpty(text))
			{
				text = error.reason;
			}
			if (error.estimateTime > 0)
			{
				text = string.Format("{0} ({1})", text, Utils.FormatTimeSpan(System.TimeSpan.FromSeconds(error.estimateTime)));
			}

			PopupUtils.OkPopupShow("Shop Heroes", text, () => Game.instance.GotoLoginScreen(), true);
		}
	}
}
