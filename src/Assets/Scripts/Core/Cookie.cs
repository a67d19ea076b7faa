/*
 * Thin wrapper over PlayerPrefs that adds versioning and JSON storage for string lists and
 * dictionaries. Constructing one compares a stored version number with its own and wipes all saved
 * preferences when they differ, so values written under another version are discarded. Lists and
 * dictionaries are serialized with MiniJSON into a single string entry.
 */
namespace Bellanor
{
	using UnityEngine;
	using System.Collections.Generic;
	using System.Linq;

    public class Cookie
    {
		public const string server = "ccserver";
		public const string dataServer = "ccdataserver";
		public const string chatServer = "ccchatserver";
		public const string promocode = "promocode";
		public const string language = "language";

		private const string versionkey = "cookieversion";
		private const int version = 11;

		public Cookie ()
		{
			// A missing key reads as 0, so a first run also wipes. For example, a stored 10, or no
			// value at all, against 11 clears everything and then writes 11.
			if (GetInt (versionkey, 0) != version)
			{
				DeleteAll ();
				SetInt (versionkey, version);
			}
		}

		public void DeleteAll()
		{
			PlayerPrefs.DeleteAll();
		}

        public void DeleteKey(string key)
        {
            PlayerPrefs.DeleteKey(key);
        }

        public float GetFloat(string key, float defaultValue = 0.0f)
		{
			return PlayerPrefs.GetFloat(key, defaultValue);
		}

		public int GetInt(string key, int defaultValue = 0)
		{
			return PlayerPrefs.GetInt(key, defaultValue);
		}

		public string GetString(string key, string defaultValue = "")
		{
			return PlayerPrefs.GetString(key, defaultValue);
		}

		public IEnumerable<string> GetStringList(string key)
		{
			// The null default makes a missing key and an empty value both return null rather than
			// an empty sequence.
			string v = PlayerPrefs.GetString(key, null);
			if (string.IsNullOrEmpty(v))
			{
				return null;
			}
			IEnumerable<object> list = MiniJSON.Json.Deserialize(v) as IEnumerable<object>;
			// Non-string elements of the stored array are dropped.
			return list.OfType<string>();
		}

		public bool HasKey(string key)
		{
			return PlayerPrefs.HasKey(key);
		}

		public void Flush() 
		{
			PlayerPrefs.Save();
		}

		public void SetFloat(string key, float value)
		{
			PlayerPrefs.SetFloat(key, value);
		}

		public void SetInt(string key, int value)
		{
			PlayerPrefs.SetInt(key, value);
		}

		public void SetString(string key, string value)
		{
			PlayerPrefs.SetString(key, value);
		}

		public void SetStringList(string key, List<string> value)
		{
			// A null or empty list removes the key, so reading it back gives null rather than an
			// empty list.
			if (value != null && value.Count > 0)
			{
				PlayerPrefs.SetString(key, MiniJSON.Json.Serialize(value));
			}
			else
			{
				PlayerPrefs.DeleteKey(key);
			}
		}

		public void SetDictionary(string key, Dictionary<string, object> value)
		{
			if (value != null && value.Count > 0)
			{
				PlayerPrefs.SetString(key, MiniJSON.Json.Serialize(value));
			}
			else
			{
				PlayerPrefs.DeleteKey(key);
			}
		}

		public Dictionary<string, object> GetDictionary(string key)
		{
			string v = PlayerPrefs.GetString(key, null);
			if (string.IsNullOrEmpty(v))
			{
				return null;
			}
			return MiniJSON.Json.Deserialize(v) as Dictionary<string, object>;
		}
	}
}
