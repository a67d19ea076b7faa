namespace Bellanor
{
	// Side of a hero in the PvP logs, compared by number with PvPHero.HeroType (Ally is the attacker, 0).
	public enum HeroType
	{
		/// <summary>
		/// Renumbering this breaks the numeric match with PvPHero.HeroType.Attacker.
		/// </summary>
		Ally = 0,
	}
}
