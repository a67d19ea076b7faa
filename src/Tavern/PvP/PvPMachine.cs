/*
 * State machine holding a reference to the PvP manager that created it.
 */
using UnityEngine;

namespace Bellanor
{
	public class PvPMachine : Machine
	{
		public PvPMachine(string name, PvPManager manager) : base(name)
		{ this.manager = manager; }
		
		public PvPManager manager { get; private set; }
	}
}
