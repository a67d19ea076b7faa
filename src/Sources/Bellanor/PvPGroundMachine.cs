/*
 * Machine that holds the PvPGround its states read through ground.
 */
namespace Bellanor
{
	public class PvPGroundMachine : Machine
	{
		public PvPGround ground { get; private set; }

		public PvPGroundMachine (string name, PvPGround ground) : base (name)
		{
			this.ground = ground;
		}
	}
}
