/*
 * Base debug menu section: it draws a navigation button labelled with its name and, when open,
 * draws its content inside a scroll view whose position is kept per section.
 */
namespace Bellanor
{
	using UnityEngine;

	public class DebugMenuSection : MonoBehaviour, IDebugMenuSection
	{
		protected Vector2 _sectionScroll = new Vector2 ();

		public virtual string SectionName
		{
			get
			{
				return GetType().ToString();
			}
		}
		
		public virtual bool DrawNavigationButton()
		{
			return DebugMenuGUI.Button(SectionName);
		}
		
		public virtual void DrawMainGUI()
		{
			DebugMenuGUI.DrawScrollView(DrawMain, ref _sectionScroll);
		}
		
		protected virtual void DrawMain()
		{
		}
		
		public virtual void Selected()
		{
			// Every selection starts the content at the top.
			_sectionScroll = Vector2.zero;
		}
		
		public virtual void Deselected()
		{
		}
	}
}
