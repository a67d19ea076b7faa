using UnityEngine;

namespace Bellanor
{
	// Sign-in by this device: always signed in, known by its device id
	// (SystemInfo.deviceUniqueIdentifier, kept in the cookie "deviceId" once read).
	public class AuthDeviceId : Auth
	{
		const string COOKIE = "deviceId";

		public AuthDeviceId() : base("device", false, false)
		{
		}

		public static string GetDeviceId()
		{
			// Read from the system once, then kept in PlayerPrefs, so later calls return the
			// stored id.
			string id = PlayerPrefs.GetString(COOKIE, string.Empty);
			if (string.IsNullOrEmpty(id))
			{
				id = SystemInfo.deviceUniqueIdentifier;
				PlayerPrefs.SetString(COOKIE, id);
				PlayerPrefs.Save();
			}
			return id;
		}

		public override bool signedIn
		{
			// Always signed in.
			get { return true; }
		}

		public override string authId
		{
			get { return GetDeviceId(); }
		}
	}
}
