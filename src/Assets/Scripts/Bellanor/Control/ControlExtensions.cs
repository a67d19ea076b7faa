namespace Bellanor
{
	/// <summary>
	/// prefab.Clone() written on a control prefab: the same as Control.Clone(prefab).
	/// </summary>
	public static class ControlExtensions
	{
		public static T Clone<T>(this T prefab, bool willDestroyLoader = false) where T : Control
		{
			return Control.Clone<T>(prefab, willDestroyLoader);
		}
	}
}
