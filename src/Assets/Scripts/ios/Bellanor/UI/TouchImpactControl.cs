/*
 * Plays a touch particle effect at the mouse position under the current UI camera. The effect is
 * instantiated on first use and then reused, and OnDestroy destroys that instance. Only
 * Type.Default maps to an effect, so None plays nothing.
 */
using Bellanor;
using UnityEngine;

namespace Bellanor {
    public class TouchImpactControl : MonoBehaviour {
        public enum Type {
            Default,
            None,
        }

        public GameObject defaultFx;

        ParticleSystem _defaultPs;

        void Start() {
        }

        void OnDestroy() {
            if (_defaultPs != null)
                Game.Destroy(_defaultPs.gameObject);
        }

        public void Impact(Type type) {
            ParticleSystem FX = GetFx(type);
            if (FX != null) {
	            Camera cam = WindowManager.instance.currentCamera;
	            // Placed under the camera's parent with local values kept, then moved in x and y
	            // to the mouse point.
	            FX.transform.SetParent(cam.transform.parent, false);
	            Vector3 t = cam.ScreenToWorldPoint(Input.mousePosition);
	            // The effect keeps its own z, so only x and y follow the touch.
	            FX.transform.position = new Vector3(t.x, t.y, FX.transform.position.z);
	            // Passing true also plays any child particle systems.
	            FX.Play(true);
            }
        }

        ParticleSystem GetFx(Type type) {
            switch (type) {
            case Type.Default:
                return InitFx(defaultFx, ref _defaultPs);
            default:
                return null;
            }
        }

        ParticleSystem InitFx(GameObject fx, ref ParticleSystem ps) {
            // Created only while the cached reference is null, then stored through ref so later
            // calls reuse it.
            if (ps == null) {
                // Call Instantiate direcly on instead of Game.Instantiate fixes layer
                // problems for some UI particle systems
                var go = GameObject.Instantiate(fx);
                ps = go.GetComponent<ParticleSystem>();
            }
            return ps;
        }
    }
}
