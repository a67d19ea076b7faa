/*
 * On each enable, in edit mode too, builds a mesh with IsoMesh.GetIsoMesh sized by sizeX and sizeY
 * and sets it as the mesh the attached particle system renders.
 */
using UnityEngine;

namespace Bellanor
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(ParticleSystem))]
    public class IsoMeshParticle : MonoBehaviour
    {
        public int sizeX;
        public int sizeY;

        private ParticleSystem _part;
        private Mesh _mesh;

        void OnEnable()
        {
            _part = GetComponent<ParticleSystem>();
            _mesh = IsoMesh.GetIsoMesh(sizeX, sizeY, Vector2.one, Vector2.one, Vector2.zero, 0f, true);
            _mesh.name = "IsoMesh";

            (_part.GetComponent<ParticleSystem>().GetComponent<Renderer>() as ParticleSystemRenderer).mesh = _mesh;
        }

    }
}
