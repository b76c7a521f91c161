/*
 * A float rectangle with componentwise addition and subtraction; Lerp moves every field the
 * fraction t of the way towards another rectangle.
 */
namespace At
{
	/// <summary>
	/// Rectangle with float coordinates, in virtual screen or texture space.
	/// </summary>
	public struct FRectangle
	{
		public float X, Y, Width, Height;

		public FRectangle(float x, float y, float w, float h)
		{
			X = x;
			Y = y;
			Width = w;
			Height = h;
		}

		public FRectangle Lerp(FRectangle to, float t)
		{
			// For example, X going from 0 to 10 with t = 0.25 gives 2.5; t is not clamped, so
			// values above 1 go past the target.
			return this + new FRectangle((to.X - X) * t, (to.Y - Y) * t, (to.Width - Width) * t, (to.Height - Height) * t);
		}

		public static FRectangle operator +(FRectangle a, FRectangle b)
		{
			return new FRectangle(a.X + b.X, a.Y + b.Y, a.Width + b.Width, a.Height + b.Height);
		}

		public static FRectangle operator -(FRectangle a, FRectangle b)
		{
			return new FRectangle(a.X - b.X, a.Y - b.Y, a.Width - b.Width, a.Height - b.Height);
		}
	}
}
