// Stand-in for Particle Playground (namespace ParticlePlayground): particle systems keep their settings
// (particle count, manipulators, events) and simulate nothing, so no particle event is ever sent.
using System.Collections.Generic;
using UnityEngine;

namespace ParticlePlayground
{
    [System.Serializable]
    public class PlaygroundTransformC
    {
        public Transform transform;
    }

    [System.Serializable]
    public class ManipulatorObjectC
    {
        public PlaygroundTransformC transform = new PlaygroundTransformC();
        public bool enabled = true;
        public float strength = 1f;
    }

    public class PlaygroundEventParticle
    {
        public Vector3 position;
        public Vector3 velocity;
        public Color32 color;
        public int particleId;
    }

    public delegate void OnPlaygroundParticle(PlaygroundEventParticle particle);

    [System.Serializable]
    public class PlaygroundEventC
    {
        public bool enabled = true;
        public event OnPlaygroundParticle particleEvent;

        internal void Send(PlaygroundEventParticle particle)
        {
            particleEvent?.Invoke(particle);
        }
    }

    public class PlaygroundParticlesC : MonoBehaviour
    {
        public int particleCount;
        public bool emit = true;
        /// <summary>The manipulators of the particle system; like the game's effect prefabs it holds one local manipulator.</summary>
        public List<ManipulatorObjectC> manipulators = new List<ManipulatorObjectC> { new ManipulatorObjectC() };
        public List<PlaygroundEventC> events = new List<PlaygroundEventC>();

        void OnEnable()
        {
            if (manipulators.Count == 0)
            {
                manipulators.Add(new ManipulatorObjectC());
            }
            // auto-grouping under the Playground manager, when there is one
            if (PlaygroundC.s_ReferenceTransform != null && transform.parent == null)
            {
                transform.SetParent(PlaygroundC.s_ReferenceTransform, true);
            }
        }
    }

    public class PlaygroundC : MonoBehaviour
    {
        internal static Transform s_ReferenceTransform;

        /// <summary>The Playground manager's transform, parent of the particle systems (made on first use).</summary>
        public static Transform referenceTransform
        {
            get
            {
                if (s_ReferenceTransform == null)
                {
                    var go = new GameObject("Playground Manager");
                    go.AddComponent<PlaygroundC>();
                    s_ReferenceTransform = go.transform;
                }
                return s_ReferenceTransform;
            }
        }

        /// <summary>The event of that number on the particle system (events are numbered from 0; missing ones are added).</summary>
        public static PlaygroundEventC GetEvent(int eventNumber, PlaygroundParticlesC playgroundParticles)
        {
            if (playgroundParticles == null || eventNumber < 0)
            {
                return null;
            }
            while (playgroundParticles.events.Count <= eventNumber)
            {
                playgroundParticles.events.Add(new PlaygroundEventC());
            }
            return playgroundParticles.events[eventNumber];
        }
    }
}
