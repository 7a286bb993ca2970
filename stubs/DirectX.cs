// Stand-in for the Microsoft.DirectX maths types: only the members that SceneParser and
// MD5Exporter call. The maths is handed on to System.Numerics, which uses the same row-vector
// convention.
using Numerics = System.Numerics;

namespace Microsoft.DirectX
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Normalizes in place; a zero-length vector stays zero.
        /// </summary>
        public void Normalize()
        {
            Numerics.Vector3 v = new Numerics.Vector3(X, Y, Z);
            if (v.Length() > 0)
            {
                this = From(Numerics.Vector3.Normalize(v));
            }
        }

        public static Vector3 Cross(Vector3 left, Vector3 right)
        {
            return From(Numerics.Vector3.Cross(left.ToNumerics(), right.ToNumerics()));
        }

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return From(left.ToNumerics() + right.ToNumerics());
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return From(left.ToNumerics() - right.ToNumerics());
        }

        public static Vector3 operator *(Vector3 left, float right)
        {
            return From(left.ToNumerics() * right);
        }

        internal Numerics.Vector3 ToNumerics()
        {
            return new Numerics.Vector3(X, Y, Z);
        }

        private static Vector3 From(Numerics.Vector3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }
    }

    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static Vector4 Transform(Vector4 vector, Matrix matrix)
        {
            Numerics.Vector4 v = Numerics.Vector4.Transform(new Numerics.Vector4(vector.X, vector.Y, vector.Z, vector.W), matrix.value);
            return new Vector4(v.X, v.Y, v.Z, v.W);
        }
    }

    /// <summary>
    /// The DirectX Matrix exposes its sixteen elements as public fields M11 to M44. This stub keeps
    /// them only in an internal System.Numerics matrix, so they can be set only through its factory
    /// methods and operators.
    /// </summary>
    public struct Matrix
    {
        internal Numerics.Matrix4x4 value;

        public static Matrix RotationY(float angle)
        {
            return new Matrix { value = Numerics.Matrix4x4.CreateRotationY(angle) };
        }

        public static Matrix RotationZ(float angle)
        {
            return new Matrix { value = Numerics.Matrix4x4.CreateRotationZ(angle) };
        }

        public static Matrix Translation(Vector3 offset)
        {
            return new Matrix { value = Numerics.Matrix4x4.CreateTranslation(offset.ToNumerics()) };
        }

        public static Matrix operator *(Matrix left, Matrix right)
        {
            return new Matrix { value = left.value * right.value };
        }

        /// <summary>
        /// Inverts in place.
        /// </summary>
        public void Invert()
        {
            Numerics.Matrix4x4.Invert(value, out value);
        }
    }

    public struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static Quaternion RotationMatrix(Matrix matrix)
        {
            Numerics.Quaternion q = Numerics.Quaternion.CreateFromRotationMatrix(matrix.value);
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }
    }
}
