using System;
using UnityEngine;

namespace Bellanor
{
	// A sign-in choice. The outside sign-in services (facebook, googleplay, gamecenter, steam,
	// kongregate, ...) are not available here: they never sign in. AuthDeviceId and AuthDev work locally.
	// StateLogin builds the sign-in command from the prefered Auth: name (the "auth" field),
	// authId (the id that auth knows the player by) and authToken (a password hash, dev only).
	public class Auth : AuthInterface
	{
		public enum LinkResult
		{
			Completed,
			Failed,
			CannotCreate
		}

		public enum UnlinkResult
		{
			Completed,
			Failed
		}

		/// <summary>
		/// AuthManager sets secure for the outside services and isdebug only for the dev choice.
		/// </summary>
		public bool secure { get; private set; }
		public bool isdebug { get; private set; }

		public Auth(string name, bool secure, bool isdebug) : base(name)
		{
			this.secure = secure;
			this.isdebug = isdebug;
		}

		/// <summary>
		/// The base choice is never signed in; AuthDev and AuthDeviceId override this.
		/// </summary>
		public virtual bool signedIn
		{
			get { return false; }
		}

		public virtual string authId
		{
			get { return null; }
		}

		public virtual string authToken
		{
			get { return null; }
		}

		public virtual string authUser
		{
			// Never null: empty when there is no authId.
			get { return authId ?? string.Empty; }
		}

		/// <summary>
		/// The callback runs whether or not sign-in happened, so callers must check signedIn
		/// afterwards.
		/// </summary>
		public void SignIn(bool silent, Action callback)
		{
			if (!signedIn)
				Debug.WriteLine("Auth {0}: not available", name);
			if (callback != null)
				callback();
		}

		public virtual void SignOut()
		{
		}

		public string GetDisplayName()
		{
			// The text key is "auth_" plus the name, e.g. auth_device.
			return Game.instance.text.GetText("auth_" + name);
		}

		public Sprite GetIcon()
		{
			// Loads from a Resources folder, e.g. Textures/auth_steam.
			return Resources.Load<Sprite>("Textures/auth_" + name);
		}

		// The user id field the server fills when this auth is linked to the account.
		public bool IsLinked(User user)
		{
			// Names must match the ones AuthManager registers; an unknown name counts as not
			// linked.
			switch (name)
			{
				case "device": return !string.IsNullOrEmpty(user.DeviceId);
				case "facebook": return !string.IsNullOrEmpty(user.FacebookId);
				case "gamecenter": return !string.IsNullOrEmpty(user.GameCenterId);
				case "steam": return !string.IsNullOrEmpty(user.SteamId);
				case "googleplay": return !string.IsNullOrEmpty(user.GooglePlayId);
				case "kongregate": return !string.IsNullOrEmpty(user.KongregateId);
				case "miniclip": return !string.IsNullOrEmpty(user.MiniclipId);
				case "u77": return !string.IsNullOrEmpty(user.U77Id);
				case "armorgames": return !string.IsNullOrEmpty(user.ArmorGamesId);
				case "dev": return !string.IsNullOrEmpty(user.Name);
				default: return false;
			}
		}
	}
}
