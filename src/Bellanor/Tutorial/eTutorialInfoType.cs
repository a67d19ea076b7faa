namespace Bellanor
{
	// How a tutorial event is shown: a highlight, or an info bubble on one side / from one character.
	public enum eTutorialInfoType
	{
		/// <summary>
		/// Unity stores serialized enum fields by number, so reordering or inserting members
		/// changes saved events.
		/// </summary>
		Highlight,
		InfoLeft,
		InfoLeftLowBubble,
		InfoRight,
		InfoRightBarman,
		InfoRightCarpenter,
	}
}
