/*
 * Declares tutorial state as a networked Flags object; HasBeenSkipped returns false in every case.
 */
namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Tutorials : Flags
	{
		public bool HasBeenSkipped()
		{
			return false;
		}
	}
}
