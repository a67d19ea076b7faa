// Stand-in for UnityEngine.WWW: reads file:// URLs and plain paths (a folder is an asset bundle) and loopback http URLs;
// any other host fails after a frame as when offline.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        readonly int _readyFrame;
        readonly string _url;
        string _error;
        byte[] _bytes;
        string _folder;
        Task<(byte[] data, string error)> _request;
        AssetBundle _bundle;
        bool _bundleRead;
        bool _disposed;

        public WWW(string url)
        {
            _url = url ?? "";
            _readyFrame = Time.frameCount + 1;
            Start();
        }

        public static WWW LoadFromCacheOrDownload(string url, int version) => LoadFromCacheOrDownload(url, version, 0u);
        /// <summary>
        /// The crc is ignored and nothing is checked. Unity rejects a bundle whose CRC32 does not
        /// match a nonzero crc.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version, uint crc)
        {
            var w = new WWW(url);
            Caching.MarkCached(url, version);
            return w;
        }

        public string url => _url;

        void Start()
        {
            var u = _url;
            if (u.StartsWith("file://", StringComparison.OrdinalIgnoreCase) || !u.Contains("://"))
            {
                var path = u.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(u.Substring(7)) : u;
                if (path.StartsWith("/") && path.Length > 2 && path[2] == ':') path = path.Substring(1); // file:///C:/...
                if (Directory.Exists(path)) { _folder = path; _bytes = new byte[0]; }
                else if (File.Exists(path)) _bytes = File.ReadAllBytes(path);
                else _error = "Couldn't open file " + path;
                return;
            }
            Uri parsed;
            if (!Uri.TryCreate(u, UriKind.Absolute, out parsed) || (parsed.Scheme != "http" && parsed.Scheme != "https"))
            {
                _error = "<url> malformed";
                return;
            }
            if (!parsed.IsLoopback)
            {
                _error = "Cannot resolve destination host";
                return;
            }
            _request = Fetch(parsed);
        }

        static async Task<(byte[], string)> Fetch(Uri uri)
        {
            try
            {
                using (var resp = await _http.GetAsync(uri).ConfigureAwait(false))
                {
                    var data = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) return (data, (int)resp.StatusCode + " " + resp.ReasonPhrase);
                    return (data, null);
                }
            }
            catch (HttpRequestException)
            {
                return (null, "Failed to connect to " + uri.Host + " port " + uri.Port + ": Connection refused");
            }
            catch (TaskCanceledException)
            {
                return (null, "Request timeout");
            }
        }

        public bool isDone
        {
            get
            {
                if (Time.frameCount < _readyFrame) return false;
                if (_request != null && !_request.IsCompleted) return false;
                if (_request != null && _bytes == null && _error == null)
                {
                    var (data, err) = _request.Result;
                    _bytes = data ?? new byte[0];
                    _error = err;
                }
                return true;
            }
        }

        public override bool keepWaiting => !isDone;
        /// <summary>
        /// Jumps straight from 0 to 1. Unity reports fractional progress during a download.
        /// </summary>
        public float progress => isDone ? 1f : 0f;

        /// <summary>Null while loading or on success, as in Unity.</summary>
        public string error => isDone ? _error : null;

        public byte[] bytes
        {
            get
            {
                if (!isDone) throw new UnityException("WWW is not ready downloading yet");
                return _bytes ?? new byte[0];
            }
        }

        public string text
        {
            get
            {
                if (!isDone) throw new UnityException("WWW is not ready downloading yet");
                var b = _bytes ?? new byte[0];
                int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                return System.Text.Encoding.UTF8.GetString(b, skip, b.Length - skip);
            }
        }

        public Texture2D texture
        {
            get
            {
                var t = new Texture2D(2, 2);
                if (isDone && _bytes != null) t.LoadImage(_bytes);
                return t;
            }
        }

        public AssetBundle assetBundle
        {
            get
            {
                if (!isDone || _error != null) return null;
                if (!_bundleRead)
                {
                    _bundleRead = true;
                    if (_folder != null) _bundle = AssetBundle.Open(_folder);
                    else Debug.LogError("The AssetBundle '" + _url + "' could not be loaded because it is not a bundle folder.");
                }
                return _bundle;
            }
        }

        /// <summary>
        /// Only sets a flag: the request is not cancelled and the data stay readable. Unity's
        /// Dispose aborts the download and frees its data.
        /// </summary>
        public void Dispose() { _disposed = true; }
    }
}
