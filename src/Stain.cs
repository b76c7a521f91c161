/*
 * Settings for one kind of decorative sprite that StainGenerator scatters over the map: icon,
 * sprite effect, opacity and scale ranges, spacing to other kinds and to its own kind, and random
 * rotation.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace At
{
	public class Stain
	{
		public float MinOpacity;
		public float MaxOpacity;
		public float MinScale;
		public float MaxScale;
		public int MinDistOther;
		public int MinDistSame;
		public string Icon;
		public SpriteEffect Effect;
		public bool EnableRandomRotation;

		/// <summary>
		/// Defaults: opacity and scale fixed at 1, zero spacing, random rotation on, Icon left
		/// null.
		/// </summary>
		public Stain()
		{
			EnableRandomRotation = true;
            MinOpacity = MaxOpacity = 1;
            MinScale = MaxScale = 1;
            MinDistOther = MinDistSame = 0;
            Effect = SpriteEffect.Normal;
		}

		/// <summary>
		/// Leaves EnableRandomRotation at the bool default false, so stains built this way are not
		/// rotated unless the field is set afterwards.
		/// </summary>
		public Stain(SpriteEffect eff, string icon, float min_op, float max_op, float min_scl, float max_scl, int dist_other, int dist_same)
		{
			Effect = eff;
			Icon = icon;
			MinOpacity = min_op;
			MaxOpacity = max_op;
			MinScale = min_scl;
			MaxScale = max_scl;
			MinDistOther = dist_other;
			MinDistSame = dist_same;
		}
	}
}
