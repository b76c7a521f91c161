/*
 * Scatters decorative sprites over the map's pixel area. For each Stain kind, Generate picks a
 * scale and opacity, tries 100 random positions and keeps the one farthest from existing stains
 * that beats both spacing limits, repeating until a round keeps nothing; the kind's rectangles
 * then move from CurStains into AllStains, against which later kinds are spaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace At
{
	public class StainGenerator
	{
		public struct Rect {
			public int X1;
			public int Y1;
			public int X2;
			public int Y2;
			/// <summary>
			/// Arguments go x1, x2, y1, y2, not as x and y pairs.
			/// </summary>
			public Rect(int x1, int x2, int y1, int y2) {
				X1 = x1;
				X2 = x2;
				Y1 = y1;
				Y2 = y2;
			}
		}

		private AtGame Game;
		private List<Rect> AllStains;
		private List<Rect> CurStains;
		private Rect RootRect;

		public StainGenerator(AtGame g, Map map)
		{
			Game = g;
            int border = 0;
			// With border 0 the area spans 0 to TILE_SIZE times the map width, and likewise for
			// height.
			RootRect = new Rect(Match.TILE_SIZE * -border, Match.TILE_SIZE * (map.Width + border), Match.TILE_SIZE * -border, Match.TILE_SIZE * (map.Height + border));
		}

		/// <summary>
		/// Gap between two inclusive ranges, 0 when they overlap or touch: [0,10] and [15,20] give
		/// 15 - 10 - 1 = 4.
		/// </summary>
		private int GetDist(int a1, int a2, int b1, int b2)
		{
			if (a2 < b1) {
				return b1 - a2 - 1;
			}
			if (b2 < a1) {
				return a1 - b2 - 1;
			}
			return 0;
		}

		/// <summary>
		/// Per-axis gaps are combined as a truncated Euclidean distance, so gaps 3 and 4 give 5; an
		/// empty list gives int.MaxValue, so the very first stain passes any spacing limit.
		/// </summary>
		public int GetMinDist(Rect rect, List<Rect>list) {
			int mind = int.MaxValue;
			foreach (Rect r in list) {
				int xdist = GetDist(r.X1, r.X2, rect.X1, rect.X2);
				int ydist = GetDist(r.Y1, r.Y2, rect.Y1, rect.Y2);
				int dist = (int)Math.Sqrt(xdist * xdist + ydist * ydist);
				mind = Math.Min(mind, dist);
			}
			return mind;
		}

		public List<GraphicObject> Generate(List<Stain> stain_def) {
			Random rnd = new Random();
			List<GraphicObject> list = new List<GraphicObject>();
			AllStains = new List<Rect>();
			CurStains = new List<Rect>();
			foreach (Stain stain in stain_def) {
				Icon i = Game.GetIcon(stain.Icon);
				Rectangle origRect = i.ComputeRectangle(i.TextureHandle.Width, i.TextureHandle.Height);
				while (true) {
					float alpha = (float)(stain.MinOpacity + (stain.MaxOpacity - stain.MinOpacity) * rnd.NextDouble());
					float scale = (float)(stain.MinScale + (stain.MaxScale - stain.MinScale) * rnd.NextDouble());
					int distOther = stain.MinDistOther;
					int distSame = stain.MinDistSame;
					int wd = (int)((origRect.Right - origRect.Left) * scale);
					int ht = (int)((origRect.Bottom - origRect.Top) * scale);
					Rect r = new Rect(0, 0, 0, 0);
					Rect r2 = new Rect(0, 0, 0, 0);
					int maxD = 0;
					for (int k = 0; k < 100; k++) {
						// Random.Next throws on a negative argument, which happens when the scaled
						// sprite is wider or taller than the area.
						int x = RootRect.X1 + rnd.Next(RootRect.X2 - RootRect.X1 - wd);
						int y = RootRect.Y1 + rnd.Next(RootRect.Y2 - RootRect.Y1 - ht);
						r.X1 = x;
						r.X2 = (x + wd);
						r.Y1 = y;
						r.Y2 = (y + ht);
						int dist_to_other = GetMinDist(r, AllStains);
						if (dist_to_other <= distOther) {
							continue;
						}
						int dist_to_same = GetMinDist(r, CurStains);
						if (dist_to_same <= distSame) {
							continue;
						}
						// Keeping the largest of the smaller distances spreads stains out instead
						// of taking the first position that fits.
						int mind = Math.Min(dist_to_other, dist_to_same);
						if (mind > maxD) {
							maxD = mind;
							r2.X1 = r.X1;
							r2.Y1 = r.Y1;
							r2.X2 = r.X2;
							r2.Y2 = r.Y2;
						}
					}
					// Zero means no try cleared both limits, which ends this kind.
					if (maxD == 0) {
						break;
					}
					CurStains.Add(new Rect(r2.X1, r2.X2, r2.Y1, r2.Y2));
                    GraphicObject obj = new GraphicObject();
                    obj.X = r2.X1;
                    obj.W = r2.X2 - r2.X1;
                    obj.Y = r2.Y1;
                    obj.H = r2.Y2 - r2.Y1;
                    obj.Icon = stain.Icon;
                    // Opacity 0.5 becomes alpha 127 after truncation.
                    obj.Color = new Color(255, 255, 255, (byte)(alpha * 255));
                    obj.Effect = stain.Effect;
                    obj.Rotation = (stain.EnableRandomRotation)?((float)(rnd.NextDouble() * Math.PI * 2)):0;
                    list.Add(obj);
				}
				foreach (Rect r in CurStains) {
					AllStains.Add(r);
				}
				CurStains.Clear();
			}
			return list;
		}
	}
}
