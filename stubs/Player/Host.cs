// Stand-in for the Unity player: starts the game the way the player does (one GameObject "Bootstrap"
// holding Bellanor.Bootstrap), runs frames, and is the screen and the touch (tree, click, tap, hold, drag, slide, type).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static class Host
    {
        // Real time left to the network and other threads after each frame.
        public static int frameSleepMs = 2;

        static IDisposable _logger;

        public static bool started { get; private set; }

        // Arguments: --server <ws url>, --data <folder or file:// URL>, --data-root <game data root (src/Assets)>,
        // --persistent <folder for PlayerPrefs>, --log (game log on the console), --development (a development build).
        public static void Start(string[] args)
        {
            if (started)
            {
                Stop();
            }

            Dictionary<string, string> options = ParseArgs(args);

            string dataRoot;
            if (!options.TryGetValue("--data-root", out dataRoot))
            {
                dataRoot = FindDataRoot(AppContext.BaseDirectory);
            }

            string persistent;
            if (!options.TryGetValue("--persistent", out persistent))
            {
                persistent = Path.Combine(Path.GetTempPath(), "bellanor-player-" + Guid.NewGuid().ToString("N"));
            }
            Directory.CreateDirectory(persistent);

            Engine.Reset();
            Engine.Configure(Path.GetFullPath(dataRoot), Path.GetFullPath(persistent));

            // The addresses are settings of the game (the cookies its dev options store), written through
            // the game's own Cookie (which also keeps its version).
            object cookie = Activator.CreateInstance(GameType("Bellanor.Cookie"));
            string server;
            if (options.TryGetValue("--server", out server))
            {
                SetCookie(cookie, "server", server);
            }
            string data;
            if (options.TryGetValue("--data", out data))
            {
                SetCookie(cookie, "dataServer", ToDataUrl(data));
            }
            PlayerPrefs.Save();

            if (options.ContainsKey("--log"))
            {
                _logger = (IDisposable)Activator.CreateInstance(GameType("Bellanor.OutputDebugLogger"));
            }

            StartGameStatics();
            started = true;
            // the scene's one object; its Bootstrap holds what the scene gives it (a development build: buildSettings.development)
            // before it wakes
            GameObject bootstrap = new GameObject("Bootstrap");
            bootstrap.SetActive(false);
            Component boot = bootstrap.AddComponent(GameType("Bellanor.Bootstrap"));
            if (options.ContainsKey("--development"))
            {
                object buildSettings = boot.GetType().GetField("buildSettings").GetValue(boot);
                buildSettings.GetType().GetField("development").SetValue(buildSettings, true);
            }
            bootstrap.SetActive(true);
        }

        // The game's static fields as a new process has them (its classes initialized, nothing run yet), taken at the
        // first start; each later start is a new process to the game, so they are put back (and collections that
        // started empty emptied): nothing of one run (a singleton, a counter, a registration) is left to the next.
        static List<KeyValuePair<FieldInfo, object>> _statics;
        static HashSet<object> _emptyAtStart;

        static void StartGameStatics()
        {
            if (_statics == null)
            {
                _statics = new List<KeyValuePair<FieldInfo, object>>();
                _emptyAtStart = new HashSet<object>(ReferenceEqualityComparer.Instance);
                foreach (System.Type type in Assembly.Load("Assembly-CSharp").GetTypes())
                {
                    if (type.ContainsGenericParameters)
                    {
                        continue;
                    }
                    try
                    {
                        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    }
                    catch (TypeInitializationException)
                    {
                        continue;
                    }
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsLiteral)
                        {
                            continue;
                        }
                        object value = field.GetValue(null);
                        _statics.Add(new KeyValuePair<FieldInfo, object>(field, value));
                        if (value is System.Collections.IEnumerable items && !(value is string) && !(value is Array) && !items.GetEnumerator().MoveNext())
                        {
                            _emptyAtStart.Add(value);
                        }
                    }
                }
                return;
            }
            foreach (KeyValuePair<FieldInfo, object> entry in _statics)
            {
                if (!entry.Key.IsInitOnly)
                {
                    entry.Key.SetValue(null, entry.Value);
                }
                if (entry.Value != null && _emptyAtStart.Contains(entry.Value))
                {
                    MethodInfo clear = entry.Value.GetType().GetMethod("Clear", System.Type.EmptyTypes);
                    if (clear != null)
                    {
                        clear.Invoke(entry.Value, null);
                    }
                }
            }
        }

        // The game's scripts are found by name in Assembly-CSharp, as the Unity player does.
        static Type GameType(string name)
        {
            Assembly game = Assembly.Load("Assembly-CSharp");
            Type type = game.GetType(name);
            if (type == null)
            {
                throw new TypeLoadException(name + " is not in Assembly-CSharp");
            }
            return type;
        }

        static void SetCookie(object cookie, string keyConstant, string value)
        {
            string key = (string)cookie.GetType().GetField(keyConstant).GetValue(null);
            cookie.GetType().GetMethod("SetString").Invoke(cookie, new object[] { key, value });
        }

        public static void Stop()
        {
            if (!started)
            {
                return;
            }
            started = false;

            // As the Unity player does, an exception of the game's shutdown is logged, not fatal.
            try
            {
                GameType("Bellanor.Game").GetMethod("Shutdown", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[Exception] " + (e.InnerException ?? e));
            }
            try
            {
                Engine.Reset();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[Exception] " + e);
            }
            if (_logger != null)
            {
                _logger.Dispose();
                _logger = null;
            }
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; ++i)
            {
                Frame();
            }
        }

        public static void Frame()
        {
            Engine.Frame();
            if (frameSleepMs > 0)
            {
                Thread.Sleep(frameSleepMs);
            }
        }

        // Runs frames until cond is true (checked before each frame); false if maxFrames ran out.
        public static bool RunUntil(Func<bool> cond, int maxFrames)
        {
            for (int i = 0; i < maxFrames; ++i)
            {
                if (cond())
                {
                    return true;
                }
                Frame();
            }
            return cond();
        }

        // The active hierarchy: one object a line, indented, with its controls and visible texts.
        public static string Tree()
        {
            StringBuilder sb = new StringBuilder();
            foreach (GameObject root in Engine.AllRoots)
            {
                AppendTree(sb, root.transform, 0);
            }
            return sb.ToString();
        }

        static void AppendTree(StringBuilder sb, Transform t, int depth)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf)
            {
                return;
            }

            sb.Append(' ', depth * 2);
            sb.Append(go.name);

            Button button = go.GetComponent<Button>();
            if (button != null)
            {
                sb.Append(button.interactable ? " [button]" : " [button, disabled]");
            }
            Toggle toggle = go.GetComponent<Toggle>();
            if (toggle != null)
            {
                sb.Append(toggle.isOn ? " [toggle on]" : " [toggle off]");
            }
            if (go.GetComponent<InputField>() != null)
            {
                sb.Append(" [input]");
            }
            Slider slider = go.GetComponent<Slider>();
            if (slider != null)
            {
                sb.Append(" [slider ").Append(slider.normalizedValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append(']');
            }

            foreach (Component component in go.GetComponents<Component>())
            {
                string text = VisibleText(component);
                if (!string.IsNullOrEmpty(text))
                {
                    sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
                }
            }
            foreach (Component component in go.GetComponents<Component>())
            {
                // (a blank part of a prefab shows art named after itself: nothing to tell)
                string art = Art(component);
                if (!string.IsNullOrEmpty(art) && art != go.name)
                {
                    sb.Append(" {").Append(art).Append('}');
                }
            }
            sb.Append('\n');

            for (int i = 0; i < t.childCount; ++i)
            {
                AppendTree(sb, t.GetChild(i), depth + 1);
            }
        }

        // What an enabled image or renderer shows, by name: an image's or a sprite renderer's sprite, a raw image's texture, another
        // renderer's material (the texture it draws, else the material's own name).
        static string Art(Component component)
        {
            Image image = component as Image;
            if (image != null)
            {
                return image.enabled && image.sprite != null ? image.sprite.name : null;
            }
            RawImage raw = component as RawImage;
            if (raw != null)
            {
                return raw.enabled && raw.texture != null ? raw.texture.name : null;
            }
            SpriteRenderer sprite = component as SpriteRenderer;
            if (sprite != null)
            {
                return sprite.enabled && sprite.sprite != null ? sprite.sprite.name : null;
            }
            Renderer renderer = component as Renderer;
            if (renderer != null && renderer.enabled && renderer.sharedMaterial != null)
            {
                Material material = renderer.sharedMaterial;
                return material.mainTexture != null ? material.mainTexture.name : material.name;
            }
            return null;
        }

        static string VisibleText(Component component)
        {
            if (component == null || component is InputField)
            {
                return null;
            }
            PropertyInfo property = component.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
            if (property == null || property.PropertyType != typeof(string) || property.GetIndexParameters().Length != 0
                || property.GetGetMethod() == null)
            {
                return null;
            }
            try
            {
                return property.GetValue(component) as string;
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }

        // The active object at path "Root/child/child" (names as the tree shows them).
        public static GameObject Find(string path)
        {
            string[] names = path.Trim('/').Split('/');
            foreach (GameObject root in Engine.AllRoots)
            {
                GameObject found = Find(root.transform, names, 0);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        static GameObject Find(Transform t, string[] names, int index)
        {
            if (!t.gameObject.activeSelf || t.gameObject.name != names[index])
            {
                return null;
            }
            if (index == names.Length - 1)
            {
                return t.gameObject;
            }
            // "name#k": the k-th (from 0) active child of that name, where rows of a list share one name
            string next = names[index + 1];
            int hash = next.LastIndexOf('#');
            int nth;
            if (hash > 0 && int.TryParse(next.Substring(hash + 1), out nth))
            {
                string[] rest = (string[])names.Clone();
                rest[index + 1] = next.Substring(0, hash);
                for (int i = 0; i < t.childCount; ++i)
                {
                    Transform child = t.GetChild(i);
                    if (child.gameObject.activeSelf && child.gameObject.name == rest[index + 1] && nth-- == 0)
                    {
                        return Find(child, rest, index + 1);
                    }
                }
                return null;
            }
            for (int i = 0; i < t.childCount; ++i)
            {
                GameObject found = Find(t.GetChild(i), names, index + 1);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // Presses the button (or flips the toggle) at path; false if there is none that can be pressed.
        public static bool Click(string path)
        {
            GameObject go = Find(path);
            if (go == null || !go.activeInHierarchy)
            {
                return false;
            }

            Button button = go.GetComponent<Button>();
            if (button != null)
            {
                if (!button.interactable)
                {
                    return false;
                }
                // as the event system does, an exception of the press is logged, not thrown at the player
                try
                {
                    button.onClick.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                return true;
            }

            Toggle toggle = go.GetComponent<Toggle>();
            if (toggle != null)
            {
                if (!toggle.interactable)
                {
                    return false;
                }
                toggle.isOn = !toggle.isOn;
                return true;
            }

            return false;
        }

        // Holds a finger on the control at path: its pointer-down handlers, frames for the given seconds, then its
        // pointer-up handlers (a long press); false if there is no active control there that takes a press.
        public static bool Hold(string path, float seconds)
        {
            GameObject go = Find(path);
            if (go == null || !go.activeInHierarchy || go.GetComponent<UnityEngine.EventSystems.IPointerDownHandler>() == null)
            {
                return false;
            }
            var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
            foreach (var handler in go.GetComponents<UnityEngine.EventSystems.IPointerDownHandler>())
            {
                handler.OnPointerDown(data);
            }
            Frames((int)Math.Ceiling(seconds * 30f) + 1);
            foreach (var handler in go.GetComponents<UnityEngine.EventSystems.IPointerUpHandler>())
            {
                handler.OnPointerUp(data);
            }
            return true;
        }

        // Taps the object at path as a finger does: the mouse on the screen point of its collider's centre (as the iso world's
        // camera, the game's IsoCamera.currentIsoCam, shows it), over that object (Unity's mouse messages go to it), a frame with
        // the button down, a frame with it up; false if there is no active object with an enabled collider on the screen there.
        public static bool Tap(string path)
        {
            Vector3 point;
            if (!ScreenPointOf(path, out point))
            {
                return false;
            }
            GameObject over = Find(path);
            Engine.SetMouse(point, true, over);
            Frame();
            Engine.SetMouse(point, false, over);
            Frame();
            return true;
        }

        // Drags the world object at path by (dx, dy) screen pixels as a finger does: pressed on its collider's centre (as
        // Tap), moved there over frames, released; false as Tap, or if the end is off the screen.
        public static bool Drag(string path, float dx, float dy)
        {
            Vector3 start;
            Vector3 delta = new Vector3(dx, dy, 0f);
            if (!ScreenPointOf(path, out start) || !OnScreen(start + delta))
            {
                return false;
            }
            const int steps = 10;
            GameObject held = Find(path);
            for (int i = 0; i <= steps; ++i)
            {
                Engine.SetMouse(start + delta * ((float)i / steps), true, held);
                Frame();
            }
            Engine.SetMouse(start + delta, false, held);
            Frame();
            return true;
        }

        // The screen point of the centre of the collider of the active world object at path, if it is on the screen.
        static bool ScreenPointOf(string path, out Vector3 point)
        {
            point = Vector3.zero;
            GameObject go = Find(path);
            Collider2D collider = go != null && go.activeInHierarchy ? go.GetComponent<Collider2D>() : null;
            Camera camera = IsoCamera();
            if (collider == null || !collider.enabled || camera == null)
            {
                return false;
            }
            point = camera.WorldToScreenPoint(collider.bounds.center);
            point.z = 0f;
            return OnScreen(point);
        }

        static bool OnScreen(Vector3 point)
        {
            Camera camera = IsoCamera();
            return point.x >= 0 && point.y >= 0 && point.x <= camera.pixelWidth && point.y <= camera.pixelHeight;
        }

        // The iso world's camera (the game's IsoCamera.currentIsoCam), or null.
        static Camera IsoCamera()
        {
            Component isoCamera = (Component)GameType("Bellanor.IsoCamera").GetProperty("currentIsoCam").GetValue(null);
            return isoCamera != null ? isoCamera.GetComponent<Camera>() : null;
        }

        // Slides the UI slider at path as a finger does: pressed on its bar at the fraction `at` of its length from its minimum end
        // (0 to 1), where the slider puts its handle (its value at that fraction of its range, sent to its listeners), and released;
        // false if there is no active slider there that can be moved.
        public static bool Slide(string path, float at)
        {
            GameObject go = Find(path);
            Slider slider = go != null && go.activeInHierarchy ? go.GetComponent<Slider>() : null;
            if (slider == null || !slider.interactable || at < 0f || at > 1f)
            {
                return false;
            }
            // as the event system does, an exception of the move is logged, not thrown at the player
            try
            {
                slider.normalizedValue = at;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Frame();
            return true;
        }

        // Types text into the input field at path; false if there is none.
        public static bool Type(string path, string text)
        {
            GameObject go = Find(path);
            if (go == null || !go.activeInHierarchy)
            {
                return false;
            }

            InputField field = go.GetComponent<InputField>();
            if (field == null)
            {
                return false;
            }
            field.text = text;
            field.onValueChanged.Invoke(text);
            field.onEndEdit.Invoke(text);
            return true;
        }

        static Dictionary<string, string> ParseArgs(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; ++i)
            {
                string arg = args[i];
                if (!arg.StartsWith("--"))
                {
                    throw new ArgumentException("unknown argument: " + arg);
                }
                int eq = arg.IndexOf('=');
                if (eq > 0)
                {
                    options[arg.Substring(0, eq)] = arg.Substring(eq + 1);
                }
                else if (arg == "--log" || arg == "--development")
                {
                    options[arg] = "true";
                }
                else if (i + 1 < args.Length)
                {
                    options[arg] = args[++i];
                }
                else
                {
                    throw new ArgumentException("missing value for " + arg);
                }
            }
            return options;
        }

        // The game data root (Application.dataPath): the repository's src/Assets, found above the executable.
        static string FindDataRoot(string start)
        {
            DirectoryInfo dir = new DirectoryInfo(start);
            while (dir != null)
            {
                string candidate = Path.Combine(dir.FullName, "src", "Assets");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
                dir = dir.Parent;
            }
            throw new DirectoryNotFoundException("src/Assets not found above " + start + "; give --data-root");
        }

        // The data server as the game expects it: a URL ending with '/', under which <target>/<quality>/ lies.
        static string ToDataUrl(string data)
        {
            string url = data;
            if (!data.Contains("://"))
            {
                url = "file://" + Path.GetFullPath(data).Replace('\\', '/');
            }
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            return url;
        }
    }
}
