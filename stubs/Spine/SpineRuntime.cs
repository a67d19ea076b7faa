// Stand-in for the Spine runtime (spine-csharp, the 3.x API with (state, trackIndex, ...) delegates):
// skeleton, slots, animation state with tracks. There is no skeleton art: a skeleton without data is
// blank (no slots), and every animation name resolves to a placeholder animation of one second, so
// tracks advance with time and fire Complete the way Spine does.
using System;
using System.Collections.Generic;

namespace Spine
{
    public class BoneData
    {
        public string name;
        public BoneData(string name) { this.name = name; }
        public string Name { get { return name; } }
    }

    public class SlotData
    {
        public string name;
        public BoneData boneData;
        public SlotData(string name, BoneData boneData) { this.name = name; this.boneData = boneData; }
        public string Name { get { return name; } }
        public BoneData BoneData { get { return boneData; } }
    }

    public class Attachment
    {
        public string Name { get; private set; }
        public Attachment(string name) { Name = name; }
    }

    public class Slot
    {
        public SlotData data;
        public Attachment attachment;
        public float r = 1, g = 1, b = 1, a = 1;

        public Slot(SlotData data) { this.data = data; }
        public SlotData Data { get { return data; } }
        public Attachment Attachment { get { return attachment; } set { attachment = value; } }
    }

    public class Animation
    {
        public string name;
        public float duration;
        public Animation(string name, float duration) { this.name = name; this.duration = duration; }
        public string Name { get { return name; } }
        public float Duration { get { return duration; } set { duration = value; } }
    }

    public class EventData
    {
        public string Name { get; private set; }
        public EventData(string name) { Name = name; }
    }

    public class Event
    {
        public EventData Data { get; private set; }
        public float Time { get; private set; }
        public int Int { get; set; }
        public float Float { get; set; }
        public string String { get; set; }
        public Event(float time, EventData data) { Time = time; Data = data; }
        public override string ToString() { return Data != null ? Data.Name : "Event"; }
    }

    public class SkeletonData
    {
        /// <summary>Length given to animations that the (absent) skeleton data does not describe.</summary>
        public const float PlaceholderDuration = 1f;

        readonly Dictionary<string, Animation> _animations = new Dictionary<string, Animation>();
        public string name;
        public List<SlotData> slots = new List<SlotData>();

        public SkeletonData(string name) { this.name = name; }
        public string Name { get { return name; } }
        public List<SlotData> Slots { get { return slots; } }

        public Animation FindAnimation(string animationName)
        {
            if (animationName == null) throw new ArgumentNullException("animationName");
            // Spine's FindAnimation returns null for a name the skeleton data does not define;
            // this stub instead makes a placeholder of PlaceholderDuration seconds for any name
            // and caches it. The null-animation ArgumentException in SetAnimation(int, string,
            // bool) therefore never fires here.
            if (!_animations.TryGetValue(animationName, out Animation a))
            {
                a = new Animation(animationName, PlaceholderDuration);
                _animations[animationName] = a;
            }
            return a;
        }
    }

    public class AnimationStateData
    {
        public SkeletonData skeletonData;
        public float DefaultMix { get; set; }
        public AnimationStateData(SkeletonData skeletonData) { this.skeletonData = skeletonData; }
        public SkeletonData SkeletonData { get { return skeletonData; } }
        /// <summary>
        /// The body is empty, so mix durations are ignored and never looked up. Spine stores the
        /// duration for the pair and uses it when one animation replaces another.
        /// </summary>
        public void SetMix(string fromName, string toName, float duration) { }
    }

    public class Skeleton
    {
        public SkeletonData data;
        public List<Slot> slots = new List<Slot>();
        public float r = 1, g = 1, b = 1, a = 1;
        public float time;
        public bool flipX, flipY;

        public Skeleton(SkeletonData data)
        {
            if (data == null) throw new ArgumentNullException("data");
            this.data = data;
            foreach (SlotData sd in data.slots)
            {
                slots.Add(new Slot(sd));
            }
        }

        public SkeletonData Data { get { return data; } }
        public List<Slot> Slots { get { return slots; } }
        public float R { get { return r; } set { r = value; } }
        public float G { get { return g; } set { g = value; } }
        public float B { get { return b; } set { b = value; } }
        public float A { get { return a; } set { a = value; } }
        public bool FlipX { get { return flipX; } set { flipX = value; } }
        public bool FlipY { get { return flipY; } set { flipY = value; } }

        /// <summary>
        /// All three bodies are empty, and this stub has no bones. Spine resets bone transforms and
        /// slot colors and attachments to the setup pose, and computes world transforms.
        /// </summary>
        public void SetToSetupPose() { SetBonesToSetupPose(); SetSlotsToSetupPose(); }
        public void SetBonesToSetupPose() { }
        public void SetSlotsToSetupPose() { }
        public void UpdateWorldTransform() { }
        public void Update(float delta) { time += delta; }

        public Slot FindSlot(string slotName)
        {
            return slots.Find(s => s.data.name == slotName);
        }
    }

    public class TrackEntry
    {
        internal int trackIndex;
        internal float lastTime = -1;
        public Animation animation;
        public float time, endTime;
        public float timeScale = 1;
        public bool loop;
        public float mix = 1;

        public Animation Animation { get { return animation; } }
        public float Time { get { return time; } set { time = value; } }
        public float EndTime { get { return endTime; } set { endTime = value; } }
        public float TimeScale { get { return timeScale; } set { timeScale = value; } }
        public bool Loop { get { return loop; } set { loop = value; } }

        public event AnimationState.StartEndDelegate Start, End;
        public event AnimationState.EventDelegate Event;
        public event AnimationState.CompleteDelegate Complete;

        internal void OnStart(AnimationState state, int index) { Start?.Invoke(state, index); }
        internal void OnEnd(AnimationState state, int index) { End?.Invoke(state, index); }
        internal void OnEvent(AnimationState state, int index, Event e) { Event?.Invoke(state, index, e); }
        internal void OnComplete(AnimationState state, int index, int loopCount) { Complete?.Invoke(state, index, loopCount); }

        public override string ToString() { return animation == null ? "<none>" : animation.name; }
    }

    public class AnimationState
    {
        public delegate void StartEndDelegate(AnimationState state, int trackIndex);
        public delegate void EventDelegate(AnimationState state, int trackIndex, Event e);
        public delegate void CompleteDelegate(AnimationState state, int trackIndex, int loopCount);

        readonly AnimationStateData data;
        readonly List<TrackEntry> tracks = new List<TrackEntry>();
        float timeScale = 1;

        public event StartEndDelegate Start;
        public event StartEndDelegate End;
        public event EventDelegate Event;
        public event CompleteDelegate Complete;

        public AnimationState(AnimationStateData data)
        {
            if (data == null) throw new ArgumentNullException("data");
            this.data = data;
        }

        public AnimationStateData Data { get { return data; } }
        public float TimeScale { get { return timeScale; } set { timeScale = value; } }

        public void Update(float delta)
        {
            delta *= timeScale;
            // No track or state Event callback ever fires here, since placeholder animations carry
            // no event timelines. In Spine, events come from the animations' event timelines.
            for (int i = 0; i < tracks.Count; i++)
            {
                TrackEntry current = tracks[i];
                if (current == null) continue;
                float trackDelta = delta * current.timeScale;
                current.lastTime = current.time;
                current.time += trackDelta;
                float time = current.time, lastTime = current.lastTime, endTime = current.endTime;
                // Complete fires each time a loop passes its end, or once when a non-looping track reaches it.
                if (current.loop ? (endTime > 0 && lastTime % endTime > time % endTime) : (lastTime < endTime && time >= endTime))
                {
                    int count = endTime > 0 ? (int)(time / endTime) : 1;
                    current.OnComplete(this, i, count);
                    Complete?.Invoke(this, i, count);
                }
            }
        }

        /// <summary>
        /// Nothing is posed: the body is empty. Spine applies each track's animation timelines to
        /// the skeleton.
        /// </summary>
        public void Apply(Skeleton skeleton) { }

        public void ClearTracks()
        {
            for (int i = 0; i < tracks.Count; i++) ClearTrack(i);
            tracks.Clear();
        }

        public void ClearTrack(int trackIndex)
        {
            if (trackIndex >= tracks.Count) return;
            TrackEntry current = tracks[trackIndex];
            if (current == null) return;
            current.OnEnd(this, trackIndex);
            End?.Invoke(this, trackIndex);
            tracks[trackIndex] = null;
        }

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            Animation animation = data.skeletonData.FindAnimation(animationName);
            if (animation == null) throw new ArgumentException("Animation not found: " + animationName, "animationName");
            return SetAnimation(trackIndex, animation, loop);
        }

        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            if (animation == null) throw new ArgumentNullException("animation");
            while (tracks.Count <= trackIndex) tracks.Add(null);
            TrackEntry previous = tracks[trackIndex];
            if (previous != null)
            {
                previous.OnEnd(this, trackIndex);
                End?.Invoke(this, trackIndex);
            }
            var entry = new TrackEntry
            {
                trackIndex = trackIndex,
                animation = animation,
                loop = loop,
                time = 0,
                endTime = animation.duration,
            };
            tracks[trackIndex] = entry;
            entry.OnStart(this, trackIndex);
            Start?.Invoke(this, trackIndex);
            return entry;
        }

        public TrackEntry GetCurrent(int trackIndex)
        {
            return trackIndex < tracks.Count ? tracks[trackIndex] : null;
        }
    }
}
