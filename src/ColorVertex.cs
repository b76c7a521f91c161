using Microsoft.Xna.Framework;

namespace At
{
	/// <summary>
	/// Sprite vertex as laid out by vd_xyuv_color: position, texture coordinate, packed colour.
	/// </summary>
	public struct ColorVertex
	{
		public Vector2 Position;
		public Vector2 TexCoord;
		public uint Color;

		public void Set(float x, float y, float u, float v, uint color)
		{
			Position = new Vector2(x, y);
			TexCoord = new Vector2(u, v);
			Color = color;
		}
	}
}
