/*
 * Stand-in for OpenTK 4's OpenTK.Mathematics, which the package registry here does not serve:
 * only the vector, matrix and colour members that the program calls, with their math done for
 * real.
 */
using System;

namespace OpenTK.Mathematics
{
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public readonly float LengthSquared => X * X + Y * Y;

        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public Vector3(Vector3 v) : this(v.X, v.Y, v.Z) { }

        public readonly float LengthSquared => X * X + Y * Y + Z * Z;

        public readonly float Length => MathF.Sqrt(LengthSquared);

        public readonly Vector3 Normalized() => this * (1f / Length);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3 operator *(float s, Vector3 v) => v * s;
    }

    /// <summary>Row-major 4x4 matrix; M23 is row 2, column 3.</summary>
    public struct Matrix4
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        /// <summary>
        /// The perspective projection of a symmetric frustum: fovy is the vertical field of view in
        /// radians, aspect is width / height.
        /// </summary>
        public static void CreatePerspectiveFieldOfView(float fovy, float aspect, float depthNear, float depthFar, out Matrix4 result)
        {
            float y = 1f / MathF.Tan(fovy / 2f);
            result = new Matrix4
            {
                M11 = y / aspect,
                M22 = y,
                M33 = -(depthFar + depthNear) / (depthFar - depthNear),
                M34 = -1,
                M43 = -2f * depthFar * depthNear / (depthFar - depthNear)
            };
        }
    }

    public struct Color4
    {
        public float R, G, B, A;

        public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }
}
