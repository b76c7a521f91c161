/*
 * Holds a tile's grid position and the time value at which its fade-out began.
 */
using Microsoft.Xna.Framework;

namespace At
{
    public class FadingOutTile
    {
        public int x;
        public int y;
        public double start_t;

        public FadingOutTile(int x, int y, double t)
        {
            this.x = x;
            this.y = y;
            this.start_t = t;
        }
    }
}
