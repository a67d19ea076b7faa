// Stand-in for UnityEngine asset access: TextAsset, ScriptableObject, Resources (folder dataPath/Resources), AssetBundle (a bundle is a local folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Loads text, image and prefab assets from folders on disk by file name: Resources reads from
    /// dataPath/Resources, and an AssetBundle is a plain folder. Both look files up through
    /// AssetFiles, fall back to Prefabs by name, and cache each non-null result under its name plus
    /// the requested type.
    /// </summary>
    public class TextAsset : Object
    {
        readonly byte[] _bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { _bytes = bytes ?? new byte[0]; this.name = name; }
        public string text
        {
            get
            {
                int skip = _bytes.Length >= 3 && _bytes[0] == 0xEF && _bytes[1] == 0xBB && _bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(_bytes, skip, _bytes.Length - skip);
            }
        }
        public byte[] bytes => (byte[])_bytes.Clone();
        public override string ToString() => text;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            var awake = type.GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var onEnable = type.GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            awake?.Invoke(so, null);
            onEnable?.Invoke(so, null);
            return so;
        }
    }

    /// <summary>Reads asset files from a folder: text-like files are TextAssets, images are Sprites/Texture2Ds (blank placeholders sized from the file).</summary>
    internal static class AssetFiles
    {
        static readonly string[] TextExt = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml", ".fnt" };
        static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg" };

        internal static bool IsText(string file) => TextExt.Contains(Path.GetExtension(file).ToLowerInvariant());
        internal static bool IsImage(string file) => ImageExt.Contains(Path.GetExtension(file).ToLowerInvariant());

        /// <summary>Files named <paramref name="assetName"/> (any extension) in dir, case-insensitive.</summary>
        internal static IEnumerable<string> Candidates(string dir, string assetName, bool recursive)
        {
            if (!Directory.Exists(dir)) yield break;
            var opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var f in Directory.EnumerateFiles(dir, "*", opt).OrderBy(x => x, StringComparer.Ordinal))
            {
                if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(Path.GetFileNameWithoutExtension(f), assetName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(f), assetName, StringComparison.OrdinalIgnoreCase))
                    yield return f;
            }
        }

        /// <summary>The asset a file holds for the requested type, or null when the file holds no such asset.</summary>
        internal static Object Read(string file, Type type)
        {
            if (type == null) type = typeof(Object);
            string name = Path.GetFileNameWithoutExtension(file);
            if (IsText(file) && type.IsAssignableFrom(typeof(TextAsset)))
                return new TextAsset(File.ReadAllBytes(file), name);
            if (file.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) && (type == typeof(GameObject) || type == typeof(Object)))
                return Prefabs.FromFile(file);
            if (IsImage(file))
            {
                var tex = new Texture2D(4, 4) { name = name };
                tex.LoadImage(File.ReadAllBytes(file));
                if (type == typeof(Texture2D) || type == typeof(Texture)) return tex;
                if (type.IsAssignableFrom(typeof(Sprite)))
                {
                    var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(tex.width / 2f, tex.height / 2f));
                    s.name = name;
                    return s;
                }
            }
            return null;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> _cache = new Dictionary<string, Object>();

        /// <summary>
        /// This stub searches one folder, dataPath/Resources, unlike Unity, which merges every
        /// Resources folder in the project.
        /// </summary>
        static string Root => Path.Combine(Application.dataPath, "Resources");

        internal static void Reset() { lock (_cache) _cache.Clear(); }

        internal static string FindFile(string fileName) => File.Exists(Path.Combine(Root, fileName)) ? Path.Combine(Root, fileName) : null;

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Replace('\\', '/').Trim('/');
            var key = path + "|" + systemTypeInstance.FullName;
            lock (_cache)
                if (_cache.TryGetValue(key, out var hit) && hit) return hit;
            var dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            var file = Path.GetFileName(path);
            Object result = null;
            foreach (var f in AssetFiles.Candidates(dir, file, false))
            {
                result = AssetFiles.Read(f, systemTypeInstance);
                if (result != null) break;
            }
            if (result == null && (systemTypeInstance == typeof(GameObject) || systemTypeInstance == typeof(Object)))
                result = Prefabs.Get(path, systemTypeInstance == typeof(GameObject));
            if (result != null) lock (_cache) _cache[key] = result;
            return result;
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var dir = Path.Combine(Root, (path ?? "").Replace('\\', '/').Trim('/'));
            var list = new List<Object>();
            if (File.Exists(dir))
            {
                var a = AssetFiles.Read(dir, systemTypeInstance);
                if (a != null) list.Add(a);
            }
            if (Directory.Exists(dir))
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    var rel = Path.GetRelativePath(Root, f).Replace('\\', '/');
                    var noExt = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                    var a = Load(noExt, systemTypeInstance);
                    if (a != null && !list.Contains(a)) list.Add(a);
                }
            return list.ToArray();
        }

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        /// <summary>
        /// This stub loads at once, so the request already holds its asset when it is returned,
        /// unlike Unity, which loads in the background over later frames.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type) => new ResourceRequest { m_Asset = Load(path, type) };

        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is GameObject || assetToUnload is Component)
                throw new ArgumentException("UnloadAsset may only be used on individual assets and can not be used on GameObject's / Components or AssetBundles");
            lock (_cache)
                foreach (var k in _cache.Where(kv => ReferenceEquals(kv.Value, assetToUnload)).Select(kv => kv.Key).ToList()) _cache.Remove(k);
        }
        /// <summary>
        /// In this stub nothing is unloaded and the cache is kept, unlike Unity, which frees assets
        /// no longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    /// <summary>An asset bundle: here a local folder of asset files (see CONTRACTS).</summary>
    public sealed class AssetBundle : Object
    {
        static readonly HashSet<string> _loaded = new HashSet<string>(StringComparer.Ordinal);
        readonly string _folder;
        readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        bool _unloaded;

        AssetBundle(string folder) { _folder = folder; name = Path.GetFileName(folder.TrimEnd('/', '\\')); }

        /// <summary>Opens a bundle folder; null (with Unity's error) when it does not exist or is already loaded.</summary>
        internal static AssetBundle Open(string folder)
        {
            folder = Path.GetFullPath(folder);
            if (!Directory.Exists(folder)) return null;
            lock (_loaded)
            {
                if (!_loaded.Add(folder))
                {
                    Debug.LogError("The AssetBundle '" + folder + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            }
            return new AssetBundle(folder);
        }
        internal static void ResetAll() { lock (_loaded) _loaded.Clear(); }

        /// <summary>The path of a file of that name in a loaded bundle folder, or null.</summary>
        internal static string FindFile(string fileName)
        {
            lock (_loaded)
                foreach (var folder in _loaded)
                    if (File.Exists(Path.Combine(folder, fileName))) return Path.Combine(folder, fileName);
            return null;
        }

        /// <summary>
        /// This stub takes a folder of loose asset files as the bundle, unlike Unity, which reads a
        /// built AssetBundle archive file.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => Open(path);

        static string AssetKey(string name)
        {
            var n = (name ?? "").Replace('\\', '/');
            n = n.Substring(n.LastIndexOf('/') + 1);
            return n;
        }

        public bool Contains(string name)
        {
            var n = AssetKey(name);
            return AssetFiles.Candidates(_folder, n, true).Any() || AssetFiles.Candidates(_folder, Path.GetFileNameWithoutExtension(n), true).Any();
        }

        public string[] GetAllAssetNames() =>
            _unloaded ? new string[0] :
            Directory.EnumerateFiles(_folder, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .Select(f => Path.GetRelativePath(_folder, f).Replace('\\', '/').ToLowerInvariant())
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            if (_unloaded) { Debug.LogError("AssetBundle '" + this.name + "' was unloaded"); return null; }
            if (type == null) type = typeof(Object);
            var n = AssetKey(name);
            var key = n + "|" + type.FullName;
            if (_assets.TryGetValue(key, out var hit) && hit) return hit;
            Object result = null;
            var stem = Path.GetFileNameWithoutExtension(n);
            foreach (var f in AssetFiles.Candidates(_folder, n, true).Concat(AssetFiles.Candidates(_folder, stem, true)))
            {
                result = AssetFiles.Read(f, type);
                if (result != null) break;
            }
            if (result == null && (type == typeof(GameObject) || type == typeof(Object))) result = Prefabs.Get(stem, type == typeof(GameObject));
            // A Sprite that no file provides gives a placeholder here, unlike Unity, which returns
            // null for a missing asset.
            if (result == null && type == typeof(Sprite)) result = Sprite.Placeholder(stem);
            if (result != null) _assets[key] = result;
            return result;
        }

        public AssetBundleRequest LoadAssetAsync(string name) => LoadAssetAsync(name, typeof(Object));
        public AssetBundleRequest LoadAssetAsync<T>(string name) => LoadAssetAsync(name, typeof(T));
        /// <summary>
        /// This stub loads at once, like Resources.LoadAsync above, unlike Unity's background load.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync(string name, Type type) => new AssetBundleRequest { m_Asset = LoadAsset(name, type) };

        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets(Type type)
        {
            var list = new List<Object>();
            foreach (var n in GetAllAssetNames())
            {
                var a = LoadAsset(n, type);
                if (a != null && !list.Contains(a)) list.Add(a);
            }
            return list.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (_unloaded) return;
            _unloaded = true;
            lock (_loaded) _loaded.Remove(_folder);
            if (unloadAllLoadedObjects)
                foreach (var a in _assets.Values) if (!(a is GameObject)) a.OnEngineDestroy();
            _assets.Clear();
        }
    }
}
