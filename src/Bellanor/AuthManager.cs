/*
 * A lazily created singleton holds a fixed list of sign-in choices, found by name, and stores the
 * name of the preferred one in the game cookie. When the stored name matches none of them, the
 * device auth is used. Link sends a LinkAccount command and turns the answer into a LinkResult.
 * Relog and SignOut change the preference before handing control back to Game.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	// The sign-in choices (as ControlSignInAuth lists them) and the prefered one, kept in the cookie "preferedAuth".
	public class AuthManager
	{
		const string COOKIE = "preferedAuth";

		static AuthManager _instance;

		public static AuthManager instance
		{
			get
			{
				if (_instance == null)
					_instance = new AuthManager();
				return _instance;
			}
		}

		List<Auth> _auths = new List<Auth>();
		/// <summary>
		/// One command object serves every Link call, so Link clears its callbacks first and an
		/// earlier call's handler does not fire again.
		/// </summary>
		ServerCommand _linkCommand = new ServerCommand();

		public event Action OnSignedOut;

		AuthManager()
		{
			_auths.Add(new AuthDeviceId());
			_auths.Add(new Auth("facebook", true, false));
			_auths.Add(new Auth("googleplay", true, false));
			_auths.Add(new Auth("gamecenter", true, false));
			_auths.Add(new Auth("steam", true, false));
			_auths.Add(new Auth("kongregate", true, false));
			_auths.Add(new Auth("miniclip", true, false));
			_auths.Add(new Auth("u77", true, false));
			_auths.Add(new Auth("armorgames", true, false));
			_auths.Add(new AuthDev());
		}

		public IEnumerable<Auth> Auths
		{
			get { return _auths; }
		}

		public Auth GetAuth(string name)
		{
			return _auths.Find(x => x.name == name);
		}

		public Auth GetPreferedAuth()
		{
			// A stored name that matches no auth, such as "steam2", finds nothing and falls back
			// to the device auth.
			return GetAuth(Game.instance.gameCookie.GetString(COOKIE, "device")) ?? GetAuth("device");
		}

		public void SetPreferedAuth(string name)
		{
			SetPreferedAuth(GetAuth(name));
		}

		public void SetPreferedAuth(Auth auth)
		{
			Game.instance.gameCookie.SetString(COOKIE, auth != null ? auth.name : "device");
			Game.instance.gameCookie.Flush();
		}

		// Links the signed-in auth to the account: the server answers LinkAccountResultEvent {result, error}.
		public void Link(Auth auth, Action<Auth.LinkResult> callback)
		{
			_linkCommand.ClearCallbacks();
			_linkCommand.onServerResponseEvent += () =>
			{
				LinkAccountResultEvent evt = _linkCommand.GetResponseEvent<LinkAccountResultEvent>();
				Auth.LinkResult result = Auth.LinkResult.Failed;
				// A missing event counts as Failed, an empty error as Completed, "cannot_create"
				// as CannotCreate, and any other error as Failed.
				if (evt != null && string.IsNullOrEmpty(evt.error))
					result = Auth.LinkResult.Completed;
				else if (evt != null && evt.error == "cannot_create")
					result = Auth.LinkResult.CannotCreate;
				if (callback != null)
					callback(result);
			};
			// When Send returns -1, Failed is reported at once instead of waiting for a response.
			if (_linkCommand.Send("command", "LinkAccount", "auth", auth.name, "authId", auth.authId) == -1 && callback != null)
				callback(Auth.LinkResult.Failed);
		}

		// Signs in again with this auth: back to the login screen.
		public void Relog(Auth auth)
		{
			SetPreferedAuth(auth);
			Game.instance.Relog();
		}

		public void SignOut()
		{
			// The preferred auth signs out before the preference resets to device, so the auth
			// signed out is the one that was in use.
			GetPreferedAuth().SignOut();
			SetPreferedAuth("device");
			if (OnSignedOut != null)
				OnSignedOut();
			Game.instance.GotoLoginScreen();
		}
	}
}
