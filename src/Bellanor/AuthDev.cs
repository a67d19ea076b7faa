namespace Bellanor
{
	// The developers' sign-in: the user and password hash that ControlDevOptions stores
	// in the cookies loginTypeDevUser / loginTypeDevPassword.
	public class AuthDev : Auth
	{
		public AuthDev() : base("dev", false, true)
		{
		}

		public override bool signedIn
		{
			// Signed in as soon as a dev user name is stored.
			get { return !string.IsNullOrEmpty(authId); }
		}

		public override string authId
		{
			// Empty when the cookie is missing.
			get { return Game.instance.gameCookie.GetString("loginTypeDevUser", string.Empty); }
		}

		public override string authToken
		{
			get { return Game.instance.gameCookie.GetString("loginTypeDevPassword", string.Empty); }
		}

		/// <summary>
		/// After both keys go, signedIn returns false.
		/// </summary>
		public override void SignOut()
		{
			Game.instance.gameCookie.DeleteKey("loginTypeDevUser");
			Game.instance.gameCookie.DeleteKey("loginTypeDevPassword");
		}
	}
}
