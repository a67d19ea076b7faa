/*
 * Small static math helpers: barycentric weights of a point against a triangle, and in-place
 * clamping of a comparable value.
 */
using UnityEngine;

namespace Bellanor
{
    public class CMath
    {
        // Inspiration for this Barycentric calculation goes to http://answers.unity3d.com/questions/383804/calculate-uv-coordinates-of-3d-point-on-plane-of-m.html Though I removed the Abs
        public static void Barycentric(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out float u, out float v, out float w)
        {
            Vector3 v0 = b - a;
            Vector3 v1 = c - a;
            Vector3 v2 = p - a;

            float d00 = Vector3.Dot(v0, v0);
            float d01 = Vector3.Dot(v0, v1);
            float d11 = Vector3.Dot(v1, v1);
            float d20 = Vector3.Dot(v2, v0);
            float d21 = Vector3.Dot(v2, v1);

            // denom is zero for a degenerate triangle, which gives infinite or NaN weights.
            // Example: a=(0,0,0), b=(1,0,0), c=(0,1,0) and p=(0.25,0.25,0) give v=0.25, w=0.25 and
            // u=0.5.
            float denom = d00 * d11 - d01 * d01;
            v = (d11 * d20 - d01 * d21) / denom;
            w = (d00 * d21 - d01 * d20) / denom;
            u = 1f - v - w;
        }

        public static void LimitRange<T> (T low, ref T value, T high) where T : System.IComparable
        {
            if (value.CompareTo(low) < 0) value = low;
            else if (value.CompareTo(high) > 0) value = high;
        }
    }
}
