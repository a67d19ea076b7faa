/*
 * Static helpers for the debug menu's immediate-mode GUI: fixed button and scrollbar sizes, a
 * scroll view wrapper, and label and button overloads that tint with a colour.
 */
namespace Bellanor
{
	using UnityEngine;

	public class DebugMenuGUI
	{
		public static GUIStyle GUIStyle;
		
		public static float ButtonHeight
		{
			get
			{
				return 40.0f;
			}
		}

		public static float ScrollBarWidth
		{
			get
			{
				return 30.0f;
			}
		}

		public static void DrawScrollView(System.Action drawCall, ref Vector2 scrollArea)
		{
			// The width is set on the shared GUI.skin, so every later vertical scrollbar drawn
			// with that skin gets it too.
			GUI.skin.verticalScrollbar.fixedWidth = ScrollBarWidth;
			GUI.skin.verticalScrollbarThumb.fixedWidth = ScrollBarWidth;
			Vector2 scroll = GUILayout.BeginScrollView(scrollArea);
			drawCall();
			GUILayout.EndScrollView();
			// Writing the position back through ref lets the caller keep its scroll state across
			// frames.
			scrollArea.x = scroll.x;
			scrollArea.y = scroll.y;
		}
		
		public static void Label(string text, Color color)
		{
			Color c = GUI.color;
			GUI.color = color;
			GUILayout.Label(text);
			GUI.color = c;
		}
		
		public static void Label(string text, params GUILayoutOption[] options)
		{
			// Needs DebugMenu.Instance to be set, since the style is read from that instance.
			GUILayout.Label(text, DebugMenu.Instance.GUIStyle, options);
		}

		public static bool Button(string label)
		{
			return GUILayout.Button(label, GUILayout.Height(ButtonHeight));
		}

		public static bool Button(string label, Color color)
		{
			Color c = GUI.color;
			GUI.color = color;
			bool b = Button(label);
			GUI.color = c;
			return b;
		}
	}
}
