// Stand-in for UnityEngine legacy Animation, AnimationClip, AnimationState and the Mecanim Animator:
// they keep play state and timing (clip length); a clip a prefab file describes sends its events and leaves its end values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Motion : Object { }

    public sealed class AnimationClip : Motion
    {
        public AnimationClip() { }
        internal AnimationClip(string name, float length) { this.name = name; this.length = length; }
        [System.Text.Json.Serialization.JsonInclude] public float length { get; internal set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; } = true;

        /// <summary>Stand-in only: the clip as a prefab file describes it ({"name","length","events":[{"functionName","time"}],
        /// "values":[{"path","property","value"}]}): its animation events, and the values its curves end at (a property of the
        /// Transform or of a component at path from the animated object, "" the object itself), set when the clip has played.</summary>
        [System.Text.Json.Serialization.JsonInclude] internal AnimationEventData[] events;
        [System.Text.Json.Serialization.JsonInclude] internal AnimationEndValue[] values;
    }

    /// <summary>Stand-in only: the value a clip's curve ends at: a property (localScale, localPosition, color, enabled...) of the
    /// Transform or of a component of the object at path (from the animated object), and its end value as JSON.</summary>
    internal sealed class AnimationEndValue
    {
        [System.Text.Json.Serialization.JsonInclude] internal string path;
        [System.Text.Json.Serialization.JsonInclude] internal string property;
        [System.Text.Json.Serialization.JsonInclude] internal System.Text.Json.JsonElement value;

        internal void Apply(GameObject animated)
        {
            Transform at = animated.transform;
            if (!string.IsNullOrEmpty(path))
                foreach (var part in path.Split('/'))
                    at = at?.m_Children.FirstOrDefault(x => x.gameObject.name == part);
            if (at == null) return;
            foreach (var c in at.gameObject.m_Components.ToArray())
            {
                var p = c.GetType().GetProperty(property);
                if (p == null || !p.CanWrite) continue;
                p.SetValue(c, System.Text.Json.JsonSerializer.Deserialize(value.GetRawText(), p.PropertyType, new System.Text.Json.JsonSerializerOptions { IncludeFields = true }));
                return;
            }
        }
    }

    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public sealed class AnimationState
    {
        internal readonly Animation m_Owner;
        internal bool m_Enabled;
        internal float m_StartTime;
        internal float m_TimeAtStart;
        internal int m_EventsSent;

        internal AnimationState(Animation owner, AnimationClip clip)
        {
            m_Owner = owner;
            this.clip = clip;
            name = clip.name;
        }
        public AnimationClip clip { get; }
        public string name { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; } = 1f;
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip.length;
        public bool enabled { get { return m_Enabled && !Finished; } set { if (value && !m_Enabled) Begin(time); else m_Enabled = value; } }

        /// <summary>Play time in seconds, advancing with Time.time while the state plays.</summary>
        public float time
        {
            get { return m_Enabled ? m_TimeAtStart + (Time.time - m_StartTime) * speed : m_TimeAtStart; }
            set { m_TimeAtStart = value; m_StartTime = Time.time; }
        }
        public float normalizedTime
        {
            get { return length > 0f ? time / length : (m_Enabled || m_TimeAtStart > 0f ? 1f : 0f); }
            set { time = value * length; }
        }
        bool Looping => (wrapMode == WrapMode.Default ? clip.wrapMode : wrapMode) is WrapMode.Loop or WrapMode.PingPong or WrapMode.ClampForever;
        internal bool Finished
        {
            get
            {
                if (!m_Enabled || Looping) return false;
                float t = time;
                return speed >= 0f ? t >= length : t <= 0f;
            }
        }
        internal void Begin(float fromTime) { m_Enabled = true; m_TimeAtStart = fromTime; m_StartTime = Time.time; m_EventsSent = 0; }

        /// <summary>Plays the clip up to now: sends the events it has reached to the animated object; at its end leaves its end values and stops.</summary>
        internal void CatchUp()
        {
            if (!m_Enabled || (clip.events == null && clip.values == null)) return;
            bool finished = Finished;
            float t = finished && !Looping ? length : time;
            var events = (clip.events ?? new AnimationEventData[0]).OrderBy(e => e.time).ToArray();
            while (m_EventsSent < events.Length && events[m_EventsSent].time <= t)
                m_Owner.gameObject.SendMessage(events[m_EventsSent++].functionName, null, SendMessageOptions.DontRequireReceiver);
            if (!finished || !m_Enabled) return;
            m_Enabled = false;
            foreach (var v in clip.values ?? new AnimationEndValue[0]) v.Apply(m_Owner.gameObject);
        }
    }

    public enum AnimationBlendMode { Blend = 0, Additive = 1 }

    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> _states = new List<AnimationState>();
        readonly Queue<string> _queue = new Queue<string>();
        /// <summary>The clips a prefab file gives this Animation (Unity's serialized m_Animations).</summary>
        [SerializeField] AnimationClip[] m_Animations;

        /// <summary>Stand-in only: the Animations playing a clip of described events or values, played on each frame.</summary>
        static readonly List<Animation> s_Playing = new List<Animation>();

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }

        AnimationState Find(string n)
        {
            var s = _states.FirstOrDefault(x => x.name == n);
            var c = s == null && m_Animations != null ? m_Animations.FirstOrDefault(x => x != null && x.name == n) : null;
            if (c != null) { s = new AnimationState(this, c); _states.Add(s); }
            return s;
        }

        /// <summary>The state of a clip; a name with no clip gets a placeholder clip of length 0 (the stand-in ships no animation data).</summary>
        public AnimationState this[string name]
        {
            get
            {
                var s = Find(name);
                if (s == null && name != null) { s = new AnimationState(this, new AnimationClip(name, 0f)); _states.Add(s); }
                return s;
            }
        }

        public void AddClip(AnimationClip c, string newName)
        {
            var s = Find(newName);
            if (s != null) _states.Remove(s);
            var st = new AnimationState(this, c) { name = newName };
            _states.Add(st);
        }
        public void RemoveClip(string clipName) => _states.RemoveAll(s => s.name == clipName);
        public AnimationClip GetClip(string name) => Find(name)?.clip;
        public int GetClipCount() => _states.Count;

        public bool isPlaying { get { Advance(); return _states.Any(s => s.enabled); } }
        public bool IsPlaying(string name) { Advance(); var s = Find(name); return s != null && s.enabled; }

        public bool Play() => Play(PlayMode.StopSameLayer);
        public bool Play(PlayMode mode)
        {
            var c = clip;
            if (c == null) return false;
            if (Find(c.name) == null) _states.Add(new AnimationState(this, c));
            return Play(c.name, mode);
        }
        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);
        public bool Play(string animation, PlayMode mode)
        {
            if (animation == null) return false;
            var s = this[animation];
            CatchUp();
            if (!s_Playing.Contains(this)) s_Playing.Add(this);
            foreach (var o in _states)
                if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) o.m_Enabled = false;
            _queue.Clear();
            s.Begin(s.speed >= 0f ? 0f : s.length);
            return true;
        }
        public void CrossFade(string animation) => Play(animation, PlayMode.StopSameLayer);
        public void CrossFade(string animation, float fadeLength) => Play(animation, PlayMode.StopSameLayer);
        public void CrossFade(string animation, float fadeLength, PlayMode mode) => Play(animation, mode);
        public void Blend(string animation) => Blend(animation, 1f, 0.3f);
        public void Blend(string animation, float targetWeight) => Blend(animation, targetWeight, 0.3f);
        public void Blend(string animation, float targetWeight, float fadeLength)
        {
            var s = this[animation];
            s.weight = targetWeight;
            if (!s.enabled) s.Begin(0f);
        }

        public AnimationState PlayQueued(string animation) => PlayQueued(animation, QueueMode.CompleteOthers, PlayMode.StopSameLayer);
        public AnimationState PlayQueued(string animation, QueueMode queue) => PlayQueued(animation, queue, PlayMode.StopSameLayer);
        public AnimationState PlayQueued(string animation, QueueMode queue, PlayMode mode)
        {
            var s = this[animation];
            if (queue == QueueMode.PlayNow || !isPlaying) { Play(animation, mode); return s; }
            _queue.Enqueue(animation);
            return s;
        }

        void Advance()
        {
            CatchUp();
            // a queued clip starts when the others are finished
            while (_queue.Count > 0 && !_states.Any(s => s.enabled))
            {
                var next = _queue.Dequeue();
                var s = this[next];
                s.Begin(0f);
            }
        }

        void CatchUp() { foreach (var s in _states.ToArray()) s.CatchUp(); }

        /// <summary>Stand-in only: each frame (after Update, as Unity animates), the playing clips of active Animations go on.</summary>
        internal static void Frame()
        {
            s_Playing.RemoveAll(a => !a.IsAlive);
            foreach (var a in s_Playing.ToArray())
            {
                if (!a.enabled || !a.gameObject.activeInHierarchy) continue;
                a.Advance();
                if (!a._states.Any(s => s.enabled) && a._queue.Count == 0) s_Playing.Remove(a);
            }
        }

        internal static void Reset() => s_Playing.Clear();

        public void Stop() { CatchUp(); foreach (var s in _states) s.m_Enabled = false; _queue.Clear(); }
        public void Stop(string name) { var s = Find(name); if (s != null) s.m_Enabled = false; }
        public void Rewind() { foreach (var s in _states) s.time = 0f; }
        public void Rewind(string name) { var s = Find(name); if (s != null) s.time = 0f; }
        public void Sample() { }

        public IEnumerator GetEnumerator() => _states.ToList().GetEnumerator();
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips => new AnimationClip[0];

        /// <summary>Stand-in only: the controller's states as a prefab file describes them ({"states":[{"name","length","events":[{"functionName","time"}],"next"}]});
        /// the first is the entry state; a state with "next" goes there when its clip has played. Without states the animator rests in "None".</summary>
        [System.Text.Json.Serialization.JsonInclude] internal AnimatorStateData[] states;
    }

    /// <summary>Stand-in only: a state of an animator controller, its clip's length and animation events, and the state it goes to at the clip's end.</summary>
    internal sealed class AnimatorStateData
    {
        [System.Text.Json.Serialization.JsonInclude] internal string name;
        [System.Text.Json.Serialization.JsonInclude] internal float length;
        [System.Text.Json.Serialization.JsonInclude] internal AnimationEventData[] events;
        [System.Text.Json.Serialization.JsonInclude] internal string next;
    }

    /// <summary>Stand-in only: an animation event of a clip: the method called on the animator's GameObject at that time of the clip.</summary>
    internal sealed class AnimationEventData
    {
        [System.Text.Json.Serialization.JsonInclude] internal string functionName;
        [System.Text.Json.Serialization.JsonInclude] internal float time;
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal int m_ShortName;
        internal float m_NormalizedTime;
        internal float m_Length;
        public int fullPathHash => m_FullPath;
        public int shortNameHash => m_ShortName;
        public int nameHash => m_FullPath;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public bool IsName(string name)
        {
            int h = Animator.StringToHash(name);
            return h == m_FullPath || h == m_ShortName;
        }
    }

    /// <summary>Mecanim stand-in: no state machine data ships, so the animator rests in its entry state "None"; a state reached by a trigger
    /// plays a blank clip, which ends at once and leads back to "None"; Play() holds the state it names. Parameters and triggers are kept.
    /// A controller whose states a prefab file describes starts in its first state; as its time passes (seen when the animator is asked
    /// for its state) each state's animation events are sent to the GameObject, and a state goes to its next one at its clip's end.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> _params = new Dictionary<string, object>();
        readonly HashSet<string> _triggers = new HashSet<string>();
        string _state = "None";
        float _stateStart;
        int _eventsSent;

        [SerializeField] RuntimeAnimatorController m_Controller;

        public RuntimeAnimatorController runtimeAnimatorController { get { return m_Controller; } set { m_Controller = value; } }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }

        public static int StringToHash(string name)
        {
            // Unity hashes names with CRC32
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public void SetTrigger(string name) { _triggers.Add(name); Rest(); }
        public void SetTrigger(int id) { _triggers.Add("#" + id); Rest(); }
        void Rest() { _state = "None"; _stateStart = Time.time; _eventsSent = 0; }
        public void ResetTrigger(string name) => _triggers.Remove(name);
        public void ResetTrigger(int id) => _triggers.Remove("#" + id);
        public void SetBool(string name, bool value) => _params[name] = value;
        public bool GetBool(string name) => _params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetInteger(string name, int value) => _params[name] = value;
        public int GetInteger(string name) => _params.TryGetValue(name, out var v) && v is int i ? i : 0;
        public void SetFloat(string name, float value) => _params[name] = value;
        public float GetFloat(string name) => _params.TryGetValue(name, out var v) && v is float f ? f : 0f;

        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime)
        {
            _state = stateName ?? "";
            _stateStart = Time.time - (float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
            _eventsSent = 0;
        }
        public void Rebind() { _state = "None"; _params.Clear(); _triggers.Clear(); }

        /// <summary>Plays the described states up to now: sends the events their clips reach, goes on to the next states.</summary>
        void Advance()
        {
            var states = m_Controller != null ? m_Controller.states : null;
            if (states == null || states.Length == 0) return;
            if (_state == "None") { _state = states[0].name ?? ""; _stateStart = Time.time; _eventsSent = 0; }
            for (int guard = 0; guard < states.Length + 1; guard++)
            {
                var st = states.FirstOrDefault(x => x.name == _state);
                if (st == null) return;
                float t = (Time.time - _stateStart) * speed;
                var events = (st.events ?? new AnimationEventData[0]).OrderBy(e => e.time).ToArray();
                while (_eventsSent < events.Length && events[_eventsSent].time <= t)
                    gameObject.SendMessage(events[_eventsSent++].functionName, null, SendMessageOptions.DontRequireReceiver);
                if (string.IsNullOrEmpty(st.next) || t < st.length) return;
                _stateStart += speed > 0f ? st.length / speed : 0f;
                _state = st.next;
                _eventsSent = 0;
            }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Advance();
            string shortName = _state.Contains(".") ? _state.Substring(_state.LastIndexOf('.') + 1) : _state;
            string full = _state.Contains(".") ? _state : "Base Layer." + _state;
            return new AnimatorStateInfo
            {
                m_FullPath = StringToHash(full),
                m_ShortName = StringToHash(shortName),
                m_NormalizedTime = (Time.time - _stateStart) * speed,
                m_Length = 1f,
            };
        }
    }
}
