/*
 * Base for PvP states, exposing the manager through their PvPMachine.
 */
using UnityEngine;

namespace Bellanor
{
	public class PvPState : State
	{
		public new PvPManager manager { get { return (Machine as PvPMachine).manager; } }
	}
}
