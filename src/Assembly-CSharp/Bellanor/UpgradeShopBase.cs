/*
 * Base for upgrade entries, from which the constructor derives the texture name, the detail text
 * and a fresh server command. Subclasses set cost and implement Execute, normally through
 * _command; the property setters are internal, so only this assembly can change them.
 */
namespace Bellanor
{
	public abstract class UpgradeShopBase
	{
		public string textureName
		{
			get;
			internal set;
		}

		public long cost
		{
			get;
			internal set;
		}

		public string detail
		{
			get;
			internal set;
		}

		public string name
		{
			get;
			internal set;
		}

		public long level
		{
			get;
			internal set;
		}

		protected ServerCommand _command;

		public abstract void Execute();

		public UpgradeShopBase(string upgradeName, long currentLevel)
		{
			this.level = currentLevel;
			this.name = upgradeName;
			this.textureName = "upgrade_" + this.name;
			// For name "shop" and level 4 this reads "Upgrade shop from level 4 to 5".
			this.detail = string.Format("Upgrade {0} from level {1} to {2}", this.name, this.level, this.level + 1L);
			this._command = new ServerCommand();
		}
	}
}
