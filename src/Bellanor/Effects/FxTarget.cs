/*
 * Makes a scene object a named destination for particle effects. While enabled, it registers
 * itself under targetName with the game's fx manager. RegisterEmitter hooks an emitter's particle
 * event, so each event plays the collision animation and fires the stored callback. OnDisable
 * unregisters, unhooks every emitter and clears that state. A collision animation cut off by the
 * disable is replayed on the next enable.
 */
using System;
using System.Collections.Generic;
using ParticlePlayground;
using UnityEngine;

namespace Bellanor
{
    public class FxTarget : MonoBehaviour
    {
        public static string COINS_TARGET_NAME = "Coins";
        public static string GEMS_TARGET_NAME = "Gems";
        public static string ENERGY_TARGET_NAME = "Energy";
        public static string CHEST_TARGET_NAME = "Chest";
        public static string STORE_MODULE_TARGET_NAME = "UpgradeShop";
        public static string ROULETTE_SPIN_TARGET_NAME = "RouletteSpins";
        public Animation onFxCollision;
        public string targetName;
        Action _customOnFxTarget;
        Dictionary<PlaygroundParticlesC, PlaygroundEventC> _playgroundEvents = new Dictionary<PlaygroundParticlesC, PlaygroundEventC>();
        bool _wasPlayingOnFxCollision;

        public void OnEnable()
        {
            if (_wasPlayingOnFxCollision)
            {
                _wasPlayingOnFxCollision = false;
                onFxCollision.Play();
            }

            // An empty name skips registration here; SetTargetName registers later.
            if (!String.IsNullOrEmpty(targetName))
            {
                Game.instance.fxManager.RegisterFxTarget(targetName, this);
            }
        }

        public void OnDisable()
        {
            if (onFxCollision != null && onFxCollision.isPlaying)
            {
                _wasPlayingOnFxCollision = true;
            }

            Game.instance.fxManager.UnRegisterFxTarget(targetName, this);
            foreach (var playgroundEventC in _playgroundEvents.Values)
            {
                playgroundEventC.particleEvent -= OnFxTarget;
            }
            _customOnFxTarget = null;
            // After re-enable, emitters must call RegisterEmitter again.
            _playgroundEvents.Clear();
        }

        public void SetTargetName(string name)
        {
            targetName = name;
            Game.instance.fxManager.RegisterFxTarget(targetName, this);
        }

        public void RegisterEmitter(PlaygroundParticlesC p, Action customOnFxTarget = null)
        {
            // An emitter already present returns early, so the handler is never attached twice and
            // its callback is not replaced.
            if (_playgroundEvents.ContainsKey(p))
            {
                return;
            }

            _playgroundEvents[p] = PlaygroundC.GetEvent(1, p);
            _playgroundEvents[p].particleEvent += OnFxTarget;
            // A single field serves all emitters, so each new registration's callback, null
            // included, replaces the previous one.
            _customOnFxTarget = customOnFxTarget;
        }

        void OnFxTarget(PlaygroundEventParticle particle)
        {
            if (onFxCollision != null)
            {
                onFxCollision.Play();
            }
            Utils.Fire(_customOnFxTarget);
        }
    }
}
