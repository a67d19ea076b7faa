using System;

namespace Bellanor
{
	/// <summary>
	/// The [NetworkEvent(Alias="key")] form of NetworkEventAttributeAlias("key"): read the same way.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class NetworkEventAttribute : NetworkEventAttributeAlias
	{
		public NetworkEventAttribute() : base( null )
		{
		}

		public string Alias
		{
			get
			{
				return Name;
			}
			set
			{
				_Name = value;
			}
		}
	}
}
