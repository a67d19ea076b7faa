/*
 * Draws a draggable on-screen debug window that reports the LoadingManager's state: its data
 * paths, load levels and quality, a table of bundles and a scrollable table of handles, each
 * narrowed by toggles. Initialize creates one logger as a child of the LoadingManager's object,
 * and Shutdown destroys it; the asserts expect them to be called in that order, once each. Every
 * OnGUI pass sets the skin's font sizes and then draws the window through GUIWindow, which hands
 * the handle table to GUIDisplayHandleList. The window rectangle, toggle states and scroll
 * position live in fields, so they persist from frame to frame.
 */
using UnityEngine;

namespace Bellanor
{
	public class LoadingLogger : MonoBehaviour
	{
		/// <summary>
		/// Holds the single logger; it is null before Initialize and after Shutdown.
		/// </summary>
		private static LoadingLogger _instance;

		//-------------------------------------------------
		private Rect guiWindowRect = new Rect(0, 0, Screen.width/2, Screen.height);
		private bool guiShowBundles = true;
		private bool guiShowOnlyBundlesLoaded = true;
		private bool guiShowHandles = true;
		private bool guiShowOnlyHandlesLoaded = true;
		private bool guiShowHandlesOnlyDynamic = true;
		private Vector2 srollPosition = Vector2.zero;
		
		//-------------------------------------------------
		public static void Initialize()
		{
			// LoadingManager.instance must already exist, because the new object is parented to
			// its transform below.
			LoadingDebug.Assert(_instance == null);

			var element = new GameObject();
			_instance = element.AddComponent<LoadingLogger>();
			element.transform.parent = LoadingManager.instance.gameObject.transform;
		}
		
		//-------------------------------------------------
		public static void Shutdown()
		{
			LoadingDebug.Assert(_instance != null);
            
            Game.instance.DestroyObject(_instance.gameObject);
            // Clearing the field allows Initialize to pass its assert again.
            _instance = null;
		}
		
		//-------------------------------------------------
		void OnGUI()
		{
			// These settings change the shared GUI.skin, so other IMGUI drawing in the same frame
			// also uses them.
			GUI.skin.label.normal.textColor = Color.white;
			// iOS and Android players get font size 20; the editor and every other platform get
			// 10.
			if(Application.isEditor == false && (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android))
				GUI.skin.toggle.fontSize = GUI.skin.label.fontSize = 20;
			else
				GUI.skin.toggle.fontSize = GUI.skin.label.fontSize = 10;
			
			// The fixed window ID lets IMGUI recognise this window across frames.
			guiWindowRect = GUI.Window(123452, guiWindowRect, GUIWindow, "Loading");
		}
		
		//-------------------------------------------------
		void GUIWindow(int windowID)
		{
			GUILayout.BeginVertical();
			
			// System Info
			{
				if(Application.isEditor) GUILayout.Label(string.Format("Editor Mode: {0}", LoadingManager.instance.editorMode.ToString()));
				// Paths and load levels are hidden only in the editor when the mode is Embedded.
				if(Application.isEditor == false || LoadingManager.instance.editorMode != LoadingManager.EditorMode.Embedded)
				{
					GUILayout.Label(string.Format("Data Server: {0}", LoadingManager.instance.serverBundlesPath));
					GUILayout.Label(string.Format("Data Embedded: {0}", LoadingManager.instance.embeddedBundlesPath));
					GUILayout.Label(string.Format("Load Level: {0}/{1}", LoadingManager.instance.requestedLoadLevel, LoadingManager.instance.currentLoadLevel));
				}
				GUILayout.Label(string.Format("Quality: {0}", LoadingManager.instance.assetQuality));
			}
			
			// Bundles
			{
				GUILayout.BeginHorizontal();
				guiShowBundles = GUILayout.Toggle(guiShowBundles, "Bundles");
				if(guiShowBundles) guiShowOnlyBundlesLoaded = GUILayout.Toggle(guiShowOnlyBundlesLoaded, "Loaded only");
				GUILayout.EndHorizontal();
			}
			if(guiShowBundles)
			{
				GUILayout.BeginHorizontal();
				// The width is split into seven units: two for the name and one for each of the
				// other five columns. For example, a width of 700 gives a size of 90, so the name
				// column is 180 wide.
				float size = guiWindowRect.width/7-10;
				GUILayout.Label("name", GUILayout.Width(size*2));
				GUILayout.Label("state", GUILayout.Width(size));
				GUILayout.Label("type", GUILayout.Width(size));
				GUILayout.Label("ref", GUILayout.Width(size));
				GUILayout.Label("cached", GUILayout.Width(size));
				GUILayout.Label("level", GUILayout.Width(size));
				GUILayout.EndHorizontal();
                
				foreach(LoadingBundle bundle in LoadingManager.instance.bundles)
				{
					if(guiShowOnlyBundlesLoaded == true && bundle.state != LoadingBundle.BundleState.Loaded) continue;
					GUILayout.BeginHorizontal();
					GUILayout.Label(bundle.name, GUILayout.Width(size*2));
					GUILayout.Label(bundle.state.ToString(), GUILayout.Width(size));
					GUILayout.Label(bundle.type.ToString(), GUILayout.Width(size));
					GUILayout.Label(bundle.refCount.ToString(), GUILayout.Width(size));
					GUILayout.Label(bundle.cached ? "true" : "false", GUILayout.Width(size));
					GUILayout.Label(bundle.loadLevel.ToString(), GUILayout.Width(size));
					GUILayout.EndHorizontal();
				}
			}
			
			// Handles
			{
				GUILayout.BeginHorizontal();
				guiShowHandles = GUILayout.Toggle(guiShowHandles, "Handles");
				if(guiShowHandles)
				{
					guiShowOnlyHandlesLoaded = GUILayout.Toggle(guiShowOnlyHandlesLoaded, "Loaded only");
				}
				if(guiShowHandles) guiShowHandlesOnlyDynamic = GUILayout.Toggle(guiShowHandlesOnlyDynamic, "Dynamic");
				GUILayout.EndHorizontal();
			}
			if(guiShowHandles)
			{
                GUIDisplayHandleList(LoadingManager.instance.handles, guiShowOnlyHandlesLoaded, true);
			}
			
			GUILayout.EndVertical();
			
			// The drag area is larger than any window, so the whole window can be used to drag it.
			GUI.DragWindow(new Rect(0, 0, 10000, 10000));
		}
		
		//-------------------------------------------------
		void GUIDisplayHandleList(System.Collections.Generic.List<LoadingHandle> handles, bool onlyLoaded, bool writeHeader)
		{
			// Here there are six units: two for the name and one each for the next four columns.
			// The bundle column has no set width, so it takes whatever space is left.
			float size = guiWindowRect.width/6-10;
			
			if(writeHeader)
			{
				GUILayout.BeginHorizontal();
				GUILayout.Label("name", GUILayout.Width(size*2));
				GUILayout.Label("type", GUILayout.Width(size));
				GUILayout.Label("asset", GUILayout.Width(size));
				GUILayout.Label("ref", GUILayout.Width(size));
				GUILayout.Label("bundle", GUILayout.Width(size));
				GUILayout.EndHorizontal();
			}
			
			srollPosition = GUILayout.BeginScrollView(srollPosition);
			
			foreach(LoadingHandle handle in handles)
			{
				// This reads the Dynamic filter from the field, not from a parameter. When
				// onlyLoaded is set, handles with a refCount of zero are skipped as well.
				if(guiShowHandlesOnlyDynamic == true && handle.bundle.type != LoadingBundle.BundleType.Dynamic) continue;
				if(onlyLoaded == false || handle.refCount != 0)
				{
					GUILayout.BeginHorizontal();
					GUILayout.Label(handle.name, GUILayout.Width(size*2));
					GUILayout.Label(handle.type.Name, GUILayout.Width(size));
					// Only shows whether an asset is assigned.
					GUILayout.Label(handle.asset == null ? "null" : "valid", GUILayout.Width(size));
					GUILayout.Label(handle.refCount.ToString(), GUILayout.Width(size));
					GUILayout.Label(handle.bundle.name);
					GUILayout.EndHorizontal();
				}
			}
			
			GUILayout.EndScrollView();
		}
	}
}
