namespace Bellanor
{
	// What every sign-in choice has: its name ("device", "dev", "facebook", ...).
	public class AuthInterface
	{
		/// <summary>
		/// Set only by the constructor; AuthManager finds choices by this name.
		/// </summary>
		public string name { get; private set; }

		public AuthInterface(string name)
		{
			this.name = name;
		}
	}
}
