/*
 * Spins its transform each frame by RotationPerSecond Euler degrees, scaled by frame time.
 */
using UnityEngine;

public class Rotater : MonoBehaviour {

    public Vector3 RotationPerSecond;

    void Update () {
        transform.Rotate(RotationPerSecond * Time.deltaTime);
    }
}
