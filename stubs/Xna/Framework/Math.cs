// Stand-in for the XNA Framework 3.1 (the README lists its parts): math, computed for real.
namespace Microsoft.Xna.Framework
{
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static Vector2 operator *(Vector2 a, float b) { return new Vector2(a.X * b, a.Y * b); }
        public static Vector2 operator *(float b, Vector2 a) { return new Vector2(a.X * b, a.Y * b); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
    }

    public struct Vector3
    {
        /// <summary>
        /// X, Y and Z are internal here, where XNA has public fields; Vector4 is the same.
        /// </summary>
        internal float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    }

    public struct Vector4
    {
        internal float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public struct Rectangle
    {
        public int X, Y, Width, Height;

        public Rectangle(int x, int y, int w, int h) { X = x; Y = y; Width = w; Height = h; }

        public int Left { get { return X; } }
        public int Right { get { return X + Width; } }
        public int Top { get { return Y; } }
        public int Bottom { get { return Y + Height; } }
    }
}
