/*
 * Plays particle effects that fly from a point on screen to a HUD or world target, and manages the
 * upgrade, fusion and boost effects attached to modules and buildings. Flying effects need a
 * target registered under a string id through RegisterFxTarget; each such method looks the target
 * up and quietly does nothing if it is absent. They take an instance from a pool keyed by effect
 * name plus an id. They move the start point from the caller's camera into the target canvas
 * camera's world by going through screen space. They then point the first manipulator at the
 * target transform. Building and module effects are cloned fresh, parented under the object, and
 * found again later by child name.
 */
namespace Bellanor {

    using UnityEngine;
    using System;
    using System.Collections.Generic;
    using ParticlePlayground;

    public class FxManager : MonoBehaviour {

        private const string BUILDING_SPAWN = "BuildingFxSpawn";
        private const string BUILDING_LEVEL_UP = "BuildingFxLevelUp";
        private const string BUILDING_ALMOST_COMPLETE = "BuildingFxAlmostComplete";
        /// <summary>
        /// Name of the optional direct child of a building that holds its effects;
        /// GetBuildingFxRoot falls back to the building itself when no such child exists.
        /// </summary>
        private const string BUILDING_ROOT = "FxRoot";
        private const string BUILDING_DETAIL_INVEST = "Building_Invest_Fx";
        private const string BUILDING_DETAIL_LEVEL_UP = "Building_Level_Up_Fx";

        /// <summary>
        /// Upper bound on particles, applied only in StoreResource. The energy methods clamp to a
        /// separate literal 25.
        /// </summary>
        public int MaxResourcesParticles = 25;
        /// <summary>
        /// Pool lists keyed by effect name concatenated with an id, e.g. "CollectGemsFx" + "Gems"
        /// gives "CollectGemsFxGems". An entry is free for reuse whenever its GameObject is
        /// inactive in the hierarchy.
        /// </summary>
        private Dictionary<string, List<PlaygroundParticlesC>> _fxPool = new Dictionary<string, List<PlaygroundParticlesC>>();

        //key = fxTargetName. value = fxTarget. should not contain duplicate fxTargetName
        private Dictionary<string, FxTarget> _fxTarget = new Dictionary<string, FxTarget>();

        /// <summary>
        /// The assert flags a duplicate id. The indexer then replaces the old entry instead of
        /// throwing as Dictionary.Add would.
        /// </summary>
        public void RegisterFxTarget(string targetId, FxTarget fxTarget) {
            Debug.Assert(!_fxTarget.ContainsKey(targetId));
            _fxTarget[targetId] = fxTarget;
        }

        /// <summary>
        /// Removal goes by id alone, and an id that is not registered is ignored.
        /// </summary>
        public void UnRegisterFxTarget(string targetId, FxTarget fxTarget) {
            if (_fxTarget.ContainsKey(targetId)) {
                _fxTarget.Remove(targetId);
            }
        }

        /// <summary>
        /// Returns null for an unknown name. Every caller in this class treats null as "no target
        /// on screen" and returns without playing anything.
        /// </summary>
        private FxTarget GetFxTarget(string targetName) {
            if (_fxTarget.ContainsKey(targetName)) {
                return _fxTarget[targetName];
            }
            return null;
        }
        /// <summary>
        /// Deactivates every child of the Playground reference transform. Any pooled instance among
        /// them becomes free again, because AllocFxFromPool reuses inactive objects.
        /// </summary>
        public void ShutDownFx() {
            foreach (Transform particles in PlaygroundC.referenceTransform) {
                particles.gameObject.SetActive(false);
            }
        }

        // If we are out of items in existing pool, clone a new instance
        private PlaygroundParticlesC AllocFxFromPool(string fxName, string fxId = "") {
            // Different ids give separate lists even for the same prefab, such as "CollectItemFx"
            // with "" and with "module". The clone below is always made from fxName alone.
            string key = fxName + fxId;
            if (!_fxPool.ContainsKey(key)) {
                _fxPool[key] = new List<PlaygroundParticlesC>();
            }
            List<PlaygroundParticlesC> pool = _fxPool[key];
            PlaygroundParticlesC particle = null;
            foreach (PlaygroundParticlesC current in pool) {
                // activeInHierarchy is also false when a parent is inactive, so such an instance
                // is treated as free too.
                if (current.gameObject.activeInHierarchy == false) {
                    particle = current;
                    break;
                }
            }
            if (particle == null) {
                particle = Game.instance.assets.CloneGameObject<PlaygroundParticlesC>(fxName);
                pool.Add(particle);
            }
            // Activating before returning marks the instance as taken, so a second call in the
            // same frame will not get it again.
            particle.gameObject.SetActive(true);
            return particle;
        }

        /// <summary>
        /// The start point comes from the chest target's collision object, while the emitter and
        /// the manipulator use the target passed in. Items therefore fly out of the chest toward
        /// the caller's target. The chest must be registered even though it is not the destination.
        /// </summary>
        public void FullfillRequestItem(FxTarget target, Sprite sprite) {
            try {
                FxTarget fxTarget = GetFxTarget(FxTarget.CHEST_TARGET_NAME);
                if (fxTarget == null) {
                    return;
                }

                PlaygroundParticlesC particles = AllocFxFromPool("CollectItemFx", string.Empty);
                target.RegisterEmitter(particles, null);
                // The first manipulator is the one whose transform is set to the destination.
                // Every flying effect here relies on index 0 existing.
                ManipulatorObjectC mainManipulator = particles.manipulators[0];

                mainManipulator.transform.transform = target.transform;
                particles.transform.position = fxTarget.onFxCollision.transform.position;
                // Only one particle is shown, standing for the single requested item.
                particles.particleCount = 1;
                // Shifts the emitter one unit along negative z from the collision point.
                particles.transform.position += new Vector3(0, 0, -1.0f);
                // The pooled material is retextured on every call, so a reused instance takes on
                // the sprite of its latest item.
                Game.instance.assets.SetTextureFromSprite(sprite, particles.GetComponent<ParticleSystem>().GetComponent<Renderer>().material);
            } catch {
            }
        }

        public void StoreItem(RectTransform sourceTransform, Sprite sprite) {
            try {
                FxTarget fxTarget = GetFxTarget(FxTarget.CHEST_TARGET_NAME);
                if (fxTarget == null) {
                    return;
                }

                PlaygroundParticlesC particles = AllocFxFromPool("CollectItemFx", string.Empty);
                fxTarget.RegisterEmitter(particles, null);
                ManipulatorObjectC mainManipulator = particles.manipulators[0];
				mainManipulator.transform.transform = fxTarget.transform;
				Vector3[] corners = new Vector3[4];
				sourceTransform.GetWorldCorners(corners);
                // The four world corners are averaged to give the rect's centre. For example,
                // corners (0,0), (0,2), (4,2) and (4,0) sum to (8,4), and dividing by 4 gives
                // (2,1).
                Vector3 fxPos = corners[0] + corners[1] + corners[2] + corners[3];
				fxPos /= 4.0f;
                Camera sourceCamera = WindowManager.FindCamera(sourceTransform);
                // A rect drawn by another camera has its centre re-expressed in the popup camera's
                // world through screen space. Without this step the emitter would appear at the
                // wrong place on screen.
                if (sourceCamera != WindowManager.instance.stacksManager.popupStack.baseCamera) {
                    Vector3 screenPos = sourceCamera.WorldToScreenPoint(fxPos);
                    fxPos = WindowManager.instance.stacksManager.popupStack.baseCamera.ScreenToWorldPoint(screenPos);
                }

				particles.transform.position = fxPos;
                particles.particleCount = 1;
                particles.transform.position += new Vector3(0, 0, -1.0f);
                Game.instance.assets.SetTextureFromSprite(sprite, particles.GetComponent<ParticleSystem>().GetComponent<Renderer>().material);
            } catch {
            }
        }

        /// <summary>
        /// Uses the source's world position as is, with no camera conversion and no registry
        /// lookup. Source and target must share a camera space. The name argument does not take
        /// part.
        /// </summary>
        public void GiveXp(string name, RectTransform sourceTransform, RectTransform targetTransform) {
            var particles = AllocFxFromPool("CollectXpWorkerFx", string.Empty);
            particles.manipulators[0].transform.transform = targetTransform.transform;
            particles.transform.position = sourceTransform.transform.position;
        }

        public void GemsFxToGemsTarget(int numGems, Vector3 pos, Camera camera) {
            try {
                FxTarget fxTarget = GetFxTarget(FxTarget.GEMS_TARGET_NAME);
                if (fxTarget == null) {
                    return;
                }

                // The position goes to screen space through the caller's camera, then back into
                // the world of the popup base canvas camera, where the HUD target lives.
                Vector3 screenPos = camera.WorldToScreenPoint(pos);
                Canvas baseCanvas = WindowManager.instance.stacksManager.popupStack.baseCanvas;
                Camera baseCamera = baseCanvas.worldCamera;
                Vector3 localPos = baseCamera.ScreenToWorldPoint(screenPos);

                PlaygroundParticlesC particles = AllocFxFromPool("CollectGemsFx", "Gems");
                // The count is not clamped here, so numGems particles are emitted.
                particles.particleCount = numGems;
                fxTarget.RegisterEmitter(particles, null);
                ManipulatorObjectC manipulator = particles.manipulators[0];
                manipulator.transform.transform = fxTarget.transform;
                // One unit below the target's z, so the emitter sits in front of or behind the HUD
                // target depending on camera direction.
                particles.transform.position = new Vector3(localPos.x, localPos.y, fxTarget.transform.position.z - 1);
                // Already activated by AllocFxFromPool; this repeats it.
                particles.gameObject.SetActive(true);
            } catch {
            }
        }

        public void EnergyFxToTarget(int numEnergy, Vector3 pos, Camera camera) {
            try {
                FxTarget fxTarget = GetFxTarget(FxTarget.ENERGY_TARGET_NAME);
                if (fxTarget == null) {
                    return;
                }

                Vector3 screenPos = camera.WorldToScreenPoint(pos);
                Canvas baseCanvas = WindowManager.instance.stacksManager.popupStack.baseCanvas;
                Camera baseCamera = baseCanvas.worldCamera;
                Vector3 localPos = baseCamera.ScreenToWorldPoint(screenPos);

				PlaygroundParticlesC particles = AllocFxFromPool("SellEnergyFx", "Energy");
                // Caps the burst at 25, so 40 energy shows 25 particles and 0 shows none.
                numEnergy = Math.Min(numEnergy, 25);
                particles.particleCount = numEnergy;
                fxTarget.RegisterEmitter(particles, null);
                ManipulatorObjectC manipulator = particles.manipulators[0];
                manipulator.transform.transform = fxTarget.transform;
                particles.transform.position = new Vector3(localPos.x, localPos.y, fxTarget.transform.position.z - 1);
                particles.gameObject.SetActive(true);
            } catch {
            }
        }

        public void EnergyFxFromVisitor(VisitorAI ai, int energy) {
            if (IsoCamera.currentIsoCam == null || ai == null) {
                return;
            }
            // Starts five units above the visitor's position in the iso camera's world.
            EnergyFxToTarget(energy, ai.transform.position + new Vector3(0, 5, 0), IsoCamera.currentIsoCam.GetComponent<Camera>());
        }

        /// <summary>
        /// Runs EnergyFxToTarget in reverse. The start is the energy HUD target, converted from the
        /// popup canvas camera into the iso camera's world, and the destination is the visitor's
        /// coin target.
        /// </summary>
        public void EnergyFxToVisitor(VisitorAI ai, int energy) {
            if (IsoCamera.currentIsoCam == null || ai == null) {
                return;
            }

            FxTarget fxTarget = GetFxTarget(FxTarget.ENERGY_TARGET_NAME);
            if (fxTarget == null) {
                return;
            }
            Camera canvasCamera = WindowManager.instance.stacksManager.popupStack.baseCanvas.worldCamera;
            Vector3 screenPos = canvasCamera.WorldToScreenPoint(fxTarget.transform.position);
            Vector3 localPos = IsoCamera.currentIsoCam.GetComponent<Camera>().ScreenToWorldPoint(screenPos);

            // A fresh clone on every call rather than a pooled instance, because a ParentSorting
            // component is added to it below.
            PlaygroundParticlesC particles = Game.instance.assets.CloneGameObject<PlaygroundParticlesC>("ReturnEnergyFx");
            particles.manipulators[0].transform.transform = ai.AiCoinsTarget.transform;
            // Two units below the coin target's z.
            particles.transform.position = new Vector3(localPos.x, localPos.y, ai.AiCoinsTarget.transform.position.z - 2);
            energy = Math.Min(energy, 25);
            particles.particleCount = energy;
            // The new ParentSorting is pointed at the visitor's GameObject with an offset of 1.
            ParentSorting parentSorting = particles.gameObject.AddComponent<ParentSorting>();
            parentSorting.sortingParent = ai.gameObject;
            parentSorting.SortingOffset = 1;
        }

        public void ItemsFxToStorageTarget(int numItems, Sprite sprite, Vector3 pos, Camera camera) {
            try {
                FxTarget fxTarget = GetFxTarget(FxTarget.CHEST_TARGET_NAME);
                if (fxTarget == null) {
                    return;
                }

                Vector3 screenPos = camera.WorldToScreenPoint(pos);
                // Uses the popup stack's baseCamera, where the gem and energy methods use the
                // popup canvas's worldCamera.
                Camera baseCamera = WindowManager.instance.stacksManager.popupStack.baseCamera;
                Vector3 localPos = baseCamera.ScreenToWorldPoint(screenPos);

				PlaygroundParticlesC particles = AllocFxFromPool("CollectItemFx", string.Empty);
                particles.particleCount = numItems;
                fxTarget.RegisterEmitter(particles, null);
                ManipulatorObjectC manipulator = particles.manipulators[0];
                manipulator.transform.transform = fxTarget.transform;
                // Keeps the target's z exactly, with no offset.
                particles.transform.position = new Vector3(localPos.x, localPos.y, fxTarget.transform.position.z);
                Game.instance.assets.SetTextureFromSprite(sprite, particles.GetComponent<ParticleSystem>().GetComponent<Renderer>().material);
                particles.gameObject.SetActive(true);
            } catch {
            }
        }

        /// <summary>
        /// The caller passes the canvas whose camera defines the destination space, unlike the
        /// other methods, which read it from the window manager.
        /// </summary>
        public void RouletteFxToRouletteUI(int numFx, Sprite sprite, Vector3 pos, Camera worldCamera, Canvas baseCanvas) {
            try {
                FxTarget fxTarget = GetFxTarget(FxTarget.ROULETTE_SPIN_TARGET_NAME);
                if (fxTarget == null) {
                    return;
                }

                Vector3 screenPos = worldCamera.WorldToScreenPoint(pos);
                Camera baseCamera = baseCanvas.worldCamera;
                Vector3 localPos = baseCamera.ScreenToWorldPoint(screenPos);

                PlaygroundParticlesC particles = AllocFxFromPool("CollectRouletteFx", string.Empty);
                particles.particleCount = numFx;
                fxTarget.RegisterEmitter(particles, null);
                ManipulatorObjectC manipulator = particles.manipulators[0];
                manipulator.transform.transform = fxTarget.transform;
                particles.transform.position = new Vector3(localPos.x, localPos.y, fxTarget.transform.position.z);
                Game.instance.assets.SetTextureFromSprite(sprite, particles.GetComponent<ParticleSystem>().GetComponent<Renderer>().material);
                particles.gameObject.SetActive(true);
            } catch {
            }
        }

        public void SellItem(VisitorAI ai) {
            if (IsoCamera.currentIsoCam == null || ai == null)
            {
                return;
            }
            // Starts five units above the visitor, as EnergyFxFromVisitor does.
            CoinsFxToCoinsTarget(ai.transform.position + new Vector3(0, 5, 0), IsoCamera.currentIsoCam.GetComponent<Camera>());
        }

        /// <summary>
        /// Has no try block, so exceptions reach the caller. particleCount is never set on this
        /// pool, so the prefab's count is used.
        /// </summary>
        public void CoinsFxToCoinsTarget(Vector3 pos, Camera camera) {
            FxTarget fxTarget = GetFxTarget(FxTarget.COINS_TARGET_NAME);
            if (fxTarget == null) {
                return;
            }

            Vector3 screenPos = camera.WorldToScreenPoint(pos);
            Canvas baseCanvas = WindowManager.instance.stacksManager.popupStack.baseCanvas;
            Camera baseCamera = baseCanvas.worldCamera;
            Vector3 localPos = baseCamera.ScreenToWorldPoint(screenPos);

			PlaygroundParticlesC particles = AllocFxFromPool("SellItemCoinsFx", string.Empty);
            fxTarget.RegisterEmitter(particles, null);
            ManipulatorObjectC manipulator = particles.manipulators[0];
            manipulator.transform.transform = fxTarget.transform;
            particles.transform.position = new Vector3(localPos.x, localPos.y, fxTarget.transform.position.z);
        }

        /// <summary>
        /// Coins fly from the coins HUD target into the world toward the visitor. Like
        /// EnergyFxToVisitor, it clones a fresh instance so it can attach its own ParentSorting.
        /// </summary>
        public void BuyItem(VisitorAI ai) {
            if (IsoCamera.currentIsoCam == null || ai == null) {
                return;
            }

            FxTarget fxTarget = GetFxTarget(FxTarget.COINS_TARGET_NAME);
            if (fxTarget == null) {
                return;
            }

            Canvas popupCanvas = WindowManager.instance.stacksManager.popupStack.baseCanvas;
            Camera popupCamera = popupCanvas.worldCamera;
            Vector3 screenPos = popupCamera.WorldToScreenPoint(fxTarget.transform.position);
            Vector3 localPos = IsoCamera.currentIsoCam.GetComponent<Camera>().ScreenToWorldPoint(screenPos);
            PlaygroundParticlesC particles = Game.instance.assets.CloneGameObject<PlaygroundParticlesC>("BuyItemCoinsFx");
            particles.manipulators[0].transform.transform = ai.AiCoinsTarget.transform;
            particles.transform.position = new Vector3(localPos.x, localPos.y, ai.AiCoinsTarget.transform.position.z - 2);
            ParentSorting parentSorting = particles.gameObject.AddComponent<ParentSorting>();
            parentSorting.sortingParent = ai.gameObject;
            parentSorting.SortingOffset = 1;
        }

        public void StoreResource(Resource resource, Transform root, long numStore) {
            try {
                if (IsoCamera.currentIsoCam == null || resource == null) {
                    return;
                }
                // The resource Uid serves three purposes: registry id of the target, pool suffix,
                // and texture key for SetTextureFromSprite.
                FxTarget target = GetFxTarget(resource.Uid);
                if (target == null) {
                    return;
                }

                // Converts from the iso camera to screen space, then into the world of the main
                // base canvas camera.
                Vector3 pos = IsoCamera.currentIsoCam.GetComponent<Camera>().WorldToScreenPoint(root.position);
                Canvas isoCanvas = WindowManager.instance.baseCanvas;
                Camera isoCamera = isoCanvas.worldCamera;
                Vector3 isoPos = isoCamera.ScreenToWorldPoint(pos);

                PlaygroundParticlesC particles = AllocFxFromPool("CollectResourceFx", resource.Uid);
                ManipulatorObjectC mainManipulator = particles.manipulators[0];

                // The long is narrowed to int and capped. Storing 100 with the default cap of 25
                // shows 25 particles.
                particles.particleCount = Mathf.Min((int)numStore, MaxResourcesParticles);
                mainManipulator.transform.transform = target.transform;

                target.RegisterEmitter(particles, null);
                Game.instance.assets.SetTextureFromSprite(resource.Uid, particles.GetComponent<ParticleSystem>().GetComponent<Renderer>().material);
                // One unit above the destination's z.
                particles.transform.position = new Vector3(isoPos.x, isoPos.y, mainManipulator.transform.transform.position.z + 1);
            } catch {
            }
        }

        public void StoreSI(InventoryItem SI, Sprite sprite, Transform root, long numStore) {
            // Looks up a scene object named after the item's Uid, and uses DEFAULT_TARGET_SI if
            // none exists.
            GameObject targetGameObject = GameObject.Find(SI.Uid);
            if (targetGameObject == null) {
                //No item store holder, use default target
                targetGameObject = GameObject.Find("DEFAULT_TARGET_SI");
            }
            if (targetGameObject != null && sprite != null) {
                // The target is looked up by the found object's name, so that object must be
                // registered under its own name.
                FxTarget target = GetFxTarget(targetGameObject.name);
                if (target == null) {
                    return;
                }
                // The start point is read through the fullscreen stack camera, not the iso camera.
                Vector3 pos = WindowManager.instance.stacksManager.fullscreenStack.baseCamera.WorldToScreenPoint(root.position);
                Canvas isoCanvas = WindowManager.instance.baseCanvas;
                Camera isoCamera = isoCanvas.worldCamera;
                Vector3 isoPos = isoCamera.ScreenToWorldPoint(pos);

                var particles = AllocFxFromPool("CollectResourceFx", SI.Uid);
                ManipulatorObjectC mainManipulator = particles.manipulators[0];

                // Unlike StoreResource, the count is not capped by MaxResourcesParticles.
                particles.particleCount = (int)numStore;
                mainManipulator.transform.transform = target.transform;

                target.RegisterEmitter(particles, null);
                Game.instance.assets.SetTextureFromSprite(sprite, particles.GetComponent<ParticleSystem>().GetComponent<Renderer>().material);
                particles.transform.position = new Vector3(isoPos.x, isoPos.y, mainManipulator.transform.transform.position.z);
            }
        }

        public void ModuleLevelUp(GameModule gameModule, int size) {
            // Forcibly kill module upgrade fx:
            ModuleStopUpgrade(gameModule, true);
            // The prefab name appends the size to "ModuleLevelUp0", so a size of 2 asks for
            // "ModuleLevelUp02".
            ParticleSystemRenderer particleSystem = Game.instance.assets.CloneGameObject<ParticleSystemRenderer>("ModuleLevelUp0" + size);
            // worldPositionStays false makes the next local position relative to the module,
            // placing the effect at its centre.
            particleSystem.transform.SetParent(gameModule.gameObject.transform, false);
            particleSystem.transform.localPosition = GetModuleCenter(gameModule);
            // Pans the iso camera onto the effect while keeping the current zoom.
            IsoCamera.currentIsoCam.SetWantedZoomAndPosition(IsoCamera.currentIsoCam.zoom, particleSystem.transform.position.x, particleSystem.transform.position.y, 5);
        }

        public void StoreModule(SpriteRenderer moduleSprite) {
            if (IsoCamera.currentIsoCam == null) {
                return;
            }
            FxTarget target = GetFxTarget(FxTarget.STORE_MODULE_TARGET_NAME);
            if (target == null) {
                return;
            }

            Vector3 pos = IsoCamera.currentIsoCam.GetComponent<Camera>().WorldToScreenPoint(moduleSprite.transform.position);
            Canvas isoCanvas = WindowManager.instance.baseCanvas;
            Camera isoCamera = isoCanvas.worldCamera;
            Vector3 isoPos = isoCamera.ScreenToWorldPoint(pos);

            // Both StoreModule overloads share the "CollectItemFx" + "module" pool, separate from
            // item pickups.
            var particles = AllocFxFromPool("CollectItemFx", "module");
            ManipulatorObjectC mainManipulator = particles.manipulators[0];

            mainManipulator.transform.transform = target.transform;
            target.RegisterEmitter(particles, null);
            Game.instance.assets.SetTextureFromSprite(moduleSprite.sprite, particles.GetComponent<ParticleSystem>().GetComponent<Renderer>().material);
            particles.transform.position = new Vector3(isoPos.x, isoPos.y, mainManipulator.transform.transform.position.z);
        }

        public void StoreModule(Transform rootTransform, Texture moduleTexture) {
            if (IsoCamera.currentIsoCam == null) {
                return;
            }

            FxTarget fxTarget = GetFxTarget(FxTarget.STORE_MODULE_TARGET_NAME);
            if (fxTarget == null) {
                return;
            }

            Vector3 pos = IsoCamera.currentIsoCam.GetComponent<Camera>().WorldToScreenPoint(rootTransform.position);
            Canvas isoCanvas = WindowManager.instance.baseCanvas;
            Camera isoCamera = isoCanvas.worldCamera;
            Vector3 isoPos = isoCamera.ScreenToWorldPoint(pos);

            PlaygroundParticlesC particles = AllocFxFromPool("CollectItemFx", "module");
            ManipulatorObjectC mainManipulator = particles.manipulators[0];

            mainManipulator.transform.transform = fxTarget.transform;
            fxTarget.RegisterEmitter(particles, null);
            // Sets the material's main texture directly rather than converting a sprite, because
            // the caller already supplies a Texture.
            particles.GetComponent<ParticleSystem>().GetComponent<Renderer>().material.mainTexture = moduleTexture;
            particles.transform.position = new Vector3(isoPos.x, isoPos.y, mainManipulator.transform.transform.position.z);
        }

        /// <summary>
        /// Checks in priority order. An energy bonus or storage picks the rack variant, even when a
        /// resource is set. Otherwise a non-empty resource picks the bin variant, and anything else
        /// the plain module variant.
        /// </summary>
        private string GetUpgradingFxName(Module module) {
            if (module.Data.energyBonus > 0 || module.Data.storage > 0) {
                return "UpgradingModuleFx_Rack0";
            }
            else if (!string.IsNullOrEmpty(module.Data.resource)) {
                return "UpgradingModuleFx_Bin0";
            }
            return "UpgradingModuleFx_Module0";
        }

        private Vector3 GetModuleCenter(GameModule gameModule) {
            // Half of sizeX steps along the floor's x axis plus sizeY steps along its y axis. For
            // example, sizeX 2 and sizeY 4 give one x unit vector plus two y unit vectors.
            Vector3 center = ((((float)gameModule.sizeX) * Floor.xUnitVector) + (((float)gameModule.sizeY) * Floor.yUnitVector)) * 0.5f;
            if (gameModule.flipped) {
                // A flipped module is mirrored horizontally, so its centre mirrors too.
                center.x *= -1.0f;
            }
            return center;
        }

        public void ModuleStartUpgrade(GameModule gameModule) {
            // The panel is created only once per module and never while visiting. Repeated calls
            // therefore just rebuild the particle effect.
            if (gameModule.upgradeControl == null && !Game.instance.visiting) {
                gameModule.upgradeControl = Control.Clone<ModuleUpgradeControl>(gameModule.GetComponentInParent<GameModuleRoot>().upgradePrefab, false);
                gameModule.upgradeControl.gameModule = gameModule;
                gameModule.upgradeControl.GetComponent<Canvas>().worldCamera = gameModule.isoCamera;
                RectTransform rectTransform = gameModule.upgradeControl.GetComponent<RectTransform>();
                if (gameModule.upgradePanelRoot != null) {
                    rectTransform.SetParent(gameModule.upgradePanelRoot, false);
                }
                else {
                    gameModule.upgradeControl.transform.SetParent(gameModule.transform);
                    rectTransform.localPosition = GetModuleCenter(gameModule);
                    // Without an explicit panel root, the panel floats two units above the module
                    // centre.
                    rectTransform.localPosition += new Vector3(0, 2, 0);
                }
            } 

            // Removes any previous upgrade effect first, so repeated calls do not stack effects.
            Utils.DestroyChildren(gameModule.upgradeFxRoot, true);
            
            string fxFormat = "UpgradingModuleFx_{0}x{1}";
            // Tries the name with height first, e.g. sizeX 3 and sizeY 2 gives
            // "UpgradingModuleFx_2x3".
            string fxName = string.Format(fxFormat, gameModule.sizeY, gameModule.sizeX);
            ParticleSystemRenderer particleSystem = Game.instance.assets.CloneGameObject<ParticleSystemRenderer>(fxName);
            if (particleSystem == null) {
                // Falls back to "UpgradingModuleFx_3x2" and rotates it 180 degrees about y to fit
                // the swapped footprint. If neither prefab exists it returns before
                // StartUpgradeAnim, though the panel may already exist.
                fxName = string.Format(fxFormat, gameModule.sizeX, gameModule.sizeY);
                particleSystem = Game.instance.assets.CloneGameObject<ParticleSystemRenderer>(fxName);
                if (particleSystem == null) { return; }
                particleSystem.transform.localEulerAngles = new Vector3(0, 180, 0); }

            if (gameModule.flipped) {
                // A negative x scale mirrors the effect to match a flipped module.
                particleSystem.transform.localScale = new Vector3(-1, 1, 1);
                if (gameModule.wallOnly) {
                    // Wall-only flipped modules drop any 180 degree rotation from the fallback,
                    // relying on the mirror alone.
                    particleSystem.transform.localEulerAngles = Vector3.zero;
                }
            }
       
            // worldPositionStays false keeps the rotation and scale set above as local values
            // under the fx root.
            particleSystem.transform.SetParent(gameModule.upgradeFxRoot, false);
            particleSystem.transform.localPosition = Vector3.zero;
            gameModule.StartUpgradeAnim();
            ParentSorting sorting = particleSystem.GetComponent<ParentSorting>();
            if (sorting != null) {
                sorting.sortingParent = gameModule.gameObject;
            }
		}

		public void ModuleStopUpgrade(GameModule gameModule, bool destroyPanel) { 
            // The effect is always cleared. The panel and animation are stopped only when
            // destroyPanel is true and a panel exists.
            Utils.DestroyChildren(gameModule.upgradeFxRoot, true);
            if (destroyPanel && gameModule.upgradeControl != null) {
                gameModule.StopUpgradeAnim();
                Control.Destroy(gameModule.upgradeControl);
                gameModule.upgradeControl = null;
            } 
        }

        /// <summary>
        /// Mirrors ModuleStartUpgrade for the fusion panel, with a different prefab and a five-unit
        /// lift, but creates no particle effect.
        /// </summary>
        public void ModuleStartFusion(GameModule gameModule) {
            if (gameModule.fusionControl == null && !Game.instance.visiting) {
                gameModule.fusionControl = Control.Clone<ModuleUpgradeControl>(gameModule.GetComponentInParent<GameModuleRoot>().fusionPrefab, false);
                gameModule.fusionControl.gameModule = gameModule;
                gameModule.fusionControl.GetComponent<Canvas>().worldCamera = gameModule.isoCamera;
                RectTransform rectTransform = gameModule.fusionControl.GetComponent<RectTransform>();
                if (gameModule.upgradePanelRoot != null) {
                    rectTransform.SetParent(gameModule.upgradePanelRoot, false);
                }
                else {
                    gameModule.fusionControl.transform.SetParent(gameModule.transform);
                    rectTransform.localPosition = GetModuleCenter(gameModule);
                    rectTransform.localPosition += new Vector3(0, 5, 0);
                }
            } 
        }
        public void ModuleStopFusion(GameModule gameModule, bool destroyPanel) { 
            // Does nothing unless destroyPanel is true and a fusion panel exists.
            if (destroyPanel && gameModule.fusionControl != null) {
                Control.Destroy(gameModule.fusionControl);
                gameModule.fusionControl = null;
            } 
        }

        public void LevelUpAi(BaseAI ai) {
            // A fresh clone is placed at the AI's position and sorted relative to it with an
            // offset of 1.
            var particles = Game.instance.assets.CloneGameObject<ParticleSystem>("Level_Up_fx");
            particles.transform.position = ai.transform.position;
            var parentSorting = particles.gameObject.AddComponent<ParentSorting>();
            parentSorting.sortingParent = ai.gameObject;
            parentSorting.SortingOffset = 1;
        }

        public void AiGainXpFromBaseUiCam(Transform source, BaseAI baseAI, long previousXp, long gainXp) {
            // The two entry points differ only in which canvas camera reads the source position.
            AiGainXpInternal(WindowManager.instance.baseCanvas, source, baseAI, previousXp, gainXp);
        }

        public void AiGainXpFromFullScreen(Transform source, BaseAI baseAI, long previousXp, long gainXp) {
            AiGainXpInternal(WindowManager.instance.stacksManager.fullscreenStack.baseCanvas, source, baseAI, previousXp, gainXp);
        }

        private void AiGainXpInternal(Canvas canvas, Transform source, BaseAI baseAI, long previousXp, long gainXp) {
            if (IsoCamera.currentIsoCam == null) {
                return;
            }

            Camera cameraIngame = canvas.worldCamera;
            Vector3 screenPos = cameraIngame.WorldToScreenPoint(source.position);
            // The source is converted through screen space into the iso camera's world, where the
            // AI's xp target lives.
            Vector3 isoLocalPos = IsoCamera.currentIsoCam.GetComponent<Camera>().ScreenToWorldPoint(screenPos);

            var particles = AllocFxFromPool("CollectXpWorkerFx", string.Empty);
            particles.manipulators[0].transform.transform = baseAI.xpTarget.transform;
            particles.transform.position = new Vector3(isoLocalPos.x, isoLocalPos.y, baseAI.xpTarget.transform.position.z - 2);
            IsoSorting isoSorting = particles.gameObject.AddComponent<IsoSorting>();
            // Each call adds an IsoSorting to the instance it gets and forces sorting order 1000
            // on it.
            isoSorting.ForceSortingOrder = 1000;
        }

        private Transform GetBuildingFxRoot(GameObject gameBuilding) {
            // Transform.Find without a path searches only direct children.
            Transform root = gameBuilding.transform.Find(BUILDING_ROOT);
            if (root != null) {
                return root;
            }
            return gameBuilding.transform;
        }

        public void BuildingSpawn(GameObject gameBuilding) {
            SetParentAndPos(gameBuilding, BUILDING_SPAWN);
        }

        public void BuildingPlayLevelUp(GameObject gameBuilding) {
            SetParentAndPos(gameBuilding, BUILDING_LEVEL_UP);
        }

        public void BuildingStartBuildingBoost(GameObject gameBuilding) {
            var root = GetBuildingFxRoot(gameBuilding);
            // The name lookup works because SetParentAndPos renames the clone to its prefab name.
            // A second call while the effect exists does not restart the animation.
            var preFx = root.Find(BUILDING_ALMOST_COMPLETE);
            if (preFx != null) {
                //already fx, ignore
                return;
            }

            SetParentAndPos(gameBuilding, BUILDING_ALMOST_COMPLETE);
            GameCityObject gco = gameBuilding.GetComponent<GameCityObject>();
            if (gco != null) {
                gco.StartBoostAnim();
            }
            else {
                // A building without GameCityObject is expected to carry GameCityObjectUpgrade
                // instead; this is the upgrade boost case.
                gameBuilding.GetComponent<GameCityObjectUpgrade>().StartBoostAnim();
            }
        }

        public void BuildingStopBuildingBoost(GameObject gameBuilding) {
            var root = GetBuildingFxRoot(gameBuilding);
            var preFx = root.Find(BUILDING_ALMOST_COMPLETE);
            if (preFx != null) {
                // Only the first child with that name is destroyed.
                Game.instance.DestroyObject(preFx.gameObject);
            }
            GameCityObject gco = gameBuilding.GetComponent<GameCityObject>();
            //GameCityObject null means it is upgrade boost
            if (gco != null) {
                gco.StopBoostAnim();
            } else {
                gameBuilding.GetComponent<GameCityObjectUpgrade>().StopBoostAnim();
            }
        }

        public void ResetBoostTriggers(GameObject gameBuilding) {
            GameCityObject gco = gameBuilding.GetComponent<GameCityObject>();
            if (gco != null) {
                // The same GameCityObject or GameCityObjectUpgrade split as the boost methods.
                gco.ResetTrigger();
            }
            else
            {
                gameBuilding.GetComponent<GameCityObjectUpgrade>().ResetTrigger();
            }
        }

        public void BuildingDetailInvest(GameObject detailBuildingImage) {
            SetParentAndPos(detailBuildingImage, BUILDING_DETAIL_INVEST);
        }

        public void BuildingDetailLevelUp(GameObject detailBuildingImage) {
            SetParentAndPos(detailBuildingImage, BUILDING_DETAIL_LEVEL_UP);
        }

        /// <summary>
        /// Clones fxName under the object's fx root. worldPositionStays is false, so the clone
        /// keeps its prefab local transform relative to that root, and no position is set here.
        /// </summary>
        public void SetParentAndPos(GameObject root, string fxName) {
            var fxRoot = GetBuildingFxRoot(root);

            ParticleSystemRenderer particleSystem = Game.instance.assets.CloneGameObject<ParticleSystemRenderer>(fxName);
            particleSystem.transform.SetParent(fxRoot, false);

            // Renaming to the plain effect name lets later Find calls, such as the boost check,
            // locate it.
            particleSystem.gameObject.name = fxName;
        }
    }
}
