namespace Bellanor
{
	// A section of the debug menu (DebugMenuSection).
	public interface IDebugMenuSection
	{
		/// <summary>
		/// Name of this section as the debug menu shows it.
		/// </summary>
		string SectionName { get; }
		bool DrawNavigationButton();
		void DrawMainGUI();
	}
}
