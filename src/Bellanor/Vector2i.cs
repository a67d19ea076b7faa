/*
 * Integer 2D vector value type with component-wise minimum and maximum, scalar and vector
 * arithmetic, and equality by components.
 */
using System;

namespace Bellanor
{
    [Serializable]
    public struct Vector2i
    {
        public int x;
        public int y;

        public Vector2i(int X, int Y)
        {
            x = X;
            y = Y;
        }

        /// <summary>
        /// The casts drop the high bits of values outside the int range unless the code is compiled
        /// checked.
        /// </summary>
        public Vector2i(long X, long Y)
        {
            x = (int)X;
            y = (int)Y;
        }

        /// <summary>
        /// Reads only the characters at positions 1 and 3, so "(3,7)" gives (3,7). Null or empty
        /// gives (0,0). A multi-digit form such as "(12,4)" reads ',' as y and throws.
        /// </summary>
        public Vector2i(string coord)
        {
            x = y = 0;
            if (coord == null || coord == string.Empty) return;

            x = int.Parse(coord[1].ToString());
            y = int.Parse(coord[3].ToString());
        }

        /// <summary>
        /// Produces the same "(x,y)" shape that the string constructor reads.
        /// </summary>
        public string ToString()
        {
            return string.Format("({0},{1})", x, y);
        }

        /// <summary>
        /// The squared length skips the square root; (3,4) gives 25.
        /// </summary>
        public int SquareLenght()
        {
            return x * x + y * y;
        }

        /// <summary>
        /// Max and Min change this value in place, so calling them on a struct copy leaves the
        /// original unchanged.
        /// </summary>
        public void Max(Vector2i other)
        {
            x = Math.Max(x, other.x);
            y = Math.Max(y, other.y);
        }

        public void Min(Vector2i other)
        {
            x = Math.Min(x, other.x);
            y = Math.Min(y, other.y);
        }

        /// <summary>
        /// The operators change only their own copy of v, so the operands are untouched.
        /// </summary>
        public static Vector2i operator *(Vector2i v, int mul)
        {
            v.x *= mul;
            v.y *= mul;
            return v;
        }

        /// <summary>
        /// Integer division truncates toward zero: (7,-7)/2 gives (3,-3). A divisor of 0 throws.
        /// </summary>
        public static Vector2i operator /(Vector2i v, int div)
        {
            v.x /= div;
            v.y /= div;
            return v;
        }

        /// <summary>
        /// The float overload keeps fractions: (7,3)/2f gives (3.5,1.5).
        /// </summary>
        public static UnityEngine.Vector2 operator /(Vector2i v, float div)
        {
            return new UnityEngine.Vector2(v.x / div, v.y / div);
        }

        public static Vector2i operator +(Vector2i v, int add)
        {
            v.x += add;
            v.y += add;
            return v;
        }

        public static Vector2i operator +(Vector2i v, Vector2i add)
        {
            v.x += add.x;
            v.y += add.y;
            return v;
        }

        public static Vector2i operator -(Vector2i v, Vector2i sub)
        {
            v.x -= sub.x;
            v.y -= sub.y;
            return v;
        }

        public static bool operator ==(Vector2i v, Vector2i w)
        {
            return (v.x == w.x && v.y == w.y);
        }

        public static bool operator !=(Vector2i v, Vector2i w)
        {
            return !(v == w);
        }

        /// <summary>
        /// A non-null argument of another type throws InvalidCastException at the unboxing cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            Vector2i p = (Vector2i)obj;
            if ((object)p == null) return false;
            return (x == p.x) && (y == p.y);
        }

        public bool Equals(Vector2i p)
        {
            return (x == p.x) && (y == p.y);
        }

        /// <summary>
        /// Equal vectors always hash alike, while swapped components also collide: (1,2) and (2,1)
        /// both give 3.
        /// </summary>
        public override int GetHashCode()
        {
            return x ^ y;
        }
    }
}
