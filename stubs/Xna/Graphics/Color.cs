// Stand-in for the XNA Framework 3.1 (the README lists its parts): Color, computed for real with
// the XNA 3.1 layout (PackedValue = R | G<<8 | B<<16 | A<<24); XmlSerializer writes <R><G><B><A>.
using System;
using System.Xml.Serialization;

namespace Microsoft.Xna.Framework.Graphics
{
#pragma warning disable CS0660, CS0661 // == compares PackedValue; nothing calls Equals
    public struct Color
    {
        /// <summary>
        /// These are public fields here, where XNA has R, G, B and A as properties.
        /// </summary>
        public byte R, G, B, A;

        public Color(byte r, byte g, byte b) : this(r, g, b, 255) { }
        public Color(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }
        public Color(float r, float g, float b, float a) : this(Pack(r), Pack(g), Pack(b), Pack(a)) { }
        public Color(Vector3 v) : this(Pack(v.X), Pack(v.Y), Pack(v.Z), 255) { }

        static byte Pack(float v) { return float.IsNaN(v) ? (byte)0 : (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f); }

        [XmlIgnore]
        public uint PackedValue
        {
            get { return (uint)(R | G << 8 | B << 16 | A << 24); }
            set { R = (byte)value; G = (byte)(value >> 8); B = (byte)(value >> 16); A = (byte)(value >> 24); }
        }

        public Vector3 ToVector3() { return new Vector3(R / 255f, G / 255f, B / 255f); }

        // Fixed point as in XNA: amount in 1/65536 steps.
        public static Color Lerp(Color a, Color b, float amount)
        {
            int t = (int)Math.Round(Math.Clamp(amount, 0f, 1f) * 65536f);
            return new Color((byte)(a.R + ((b.R - a.R) * t >> 16)), (byte)(a.G + ((b.G - a.G) * t >> 16)),
                (byte)(a.B + ((b.B - a.B) * t >> 16)), (byte)(a.A + ((b.A - a.A) * t >> 16)));
        }

        public static bool operator ==(Color a, Color b) { return a.PackedValue == b.PackedValue; }
        public static bool operator !=(Color a, Color b) { return a.PackedValue != b.PackedValue; }

        /// <summary>
        /// Only these named colors exist here, where XNA has many more.
        /// </summary>
        public static Color Black { get { return new Color(0, 0, 0); } }
        public static Color Blue { get { return new Color(0, 0, 255); } }
        public static Color DarkGreen { get { return new Color(0, 100, 0); } }
        public static Color DarkRed { get { return new Color(139, 0, 0); } }
        public static Color DarkViolet { get { return new Color(148, 0, 211); } }
        public static Color Firebrick { get { return new Color(178, 34, 34); } }
        public static Color Fuchsia { get { return new Color(255, 0, 255); } }
        public static Color Gray { get { return new Color(128, 128, 128); } }
        public static Color Green { get { return new Color(0, 128, 0); } }
        public static Color LightBlue { get { return new Color(173, 216, 230); } }
        public static Color LightSkyBlue { get { return new Color(135, 206, 250); } }
        public static Color Magenta { get { return new Color(255, 0, 255); } }
        public static Color Pink { get { return new Color(255, 192, 203); } }
        public static Color Red { get { return new Color(255, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255); } }
        public static Color Yellow { get { return new Color(255, 255, 0); } }
    }
}
