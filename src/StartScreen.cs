/*
 * Shows the title screen. Draw pans a window shaped like the viewport over part of the background
 * texture and turns to a random one of eight directions whenever the next step would leave the
 * texture. It then draws the Start layout on top and fades the logo out over 1.5 seconds from
 * Enter. Releasing A plays a confirmation cue and switches to the main menu.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace At
{
    public class StartScreen : ControlMode
    {
        /// <summary>
        /// Pan speed in texture pixels per second along each axis; diagonal entries move about 85
        /// per second.
        /// </summary>
        public const float S = 60;

        public static Vector2[] DirTab = new Microsoft.Xna.Framework.Vector2[]
        {
            new Vector2(S,0),
            new Vector2(-S,0),
            new Vector2(0,S),
            new Vector2(0,-S),
            new Vector2(S,S),
            new Vector2(-S,-S),
            new Vector2(-S,S),
            new Vector2(S,-S),
        };
        /// <summary>
        /// Window offset from the top-left of the background icon's texture rectangle.
        /// </summary>
        public Vector2 Pos;
        public int Dir;
        public Random Rnd = new Random();
        private double enter_time;

        public StartScreen(AtGame g)
            : base(g, "StartScreen")
        {
            Pos = new Vector2(0, 0);
            Dir = 0;
        }

        public override void Update(GameTime gameTime)
        {
            if ((game.gamepads.ButtonReleased(Buttons.A)))
            {
                game.PlaySoundCue("MenuConfirmation");
                game.SwitchControlMode("MainMenu");
            }
        }

        public override void Draw(GameTime gameTime)
        {
            double t = gameTime.ElapsedRealTime.TotalSeconds;
            // Capped at 0.1 s, so one long frame moves the window at most 6 pixels per axis.
            t = Math.Min(t, 0.1);

            /* draw background */

            Screen start_screen = game.GetScreen("Start");
            if (start_screen != null)
            {
                game.SpriteBegin();

                BaseRegion bg_region = start_screen.GetRegion("background");
                if (bg_region != null)
                {
                    FRectangle bg_frect = bg_region.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), start_screen);

                    Icon bgi = game.GetIcon("main_menu_background");

                    Rectangle texrect = bgi.ComputeRectangle(bgi.TextureHandle.Width, bgi.TextureHandle.Height);

                    // The window is three quarters of the texture rectangle's width: 1000 pixels
                    // give 500 + 250 = 750. Its height follows the viewport's aspect, 750 * 720 /
                    // 1280 = 421 for a 1280x720 viewport.
                    int x_cu = texrect.Width / 2 + texrect.Width / 4;
                    int y_cu = (int)(((float)x_cu * (float)game.GraphicsDevice.Viewport.Height)
                        / (float)game.GraphicsDevice.Viewport.Width);
                    // Largest offsets that keep the window inside the texture rectangle.
                    int right = texrect.Width - x_cu;
                    int bottom = texrect.Height - y_cu;

                    Vector2 new_pos = Pos + DirTab[Dir] * (float)t;

                    // A step that would leave the range is discarded, and a new random direction
                    // is tried from the same position.
                    while (new_pos.X < 0 || new_pos.X >= right
                        || new_pos.Y < 0 || new_pos.Y >= bottom)
                    {
                        Dir = Rnd.Next(8);
                        new_pos = Pos + DirTab[Dir] * (float)t;
                    }

                    Pos = new_pos;

                    // Texture coordinates are normalized to 0..1 by the full texture size, with
                    // the offset floored to whole pixels.
                    FRectangle tex_frect = new FRectangle(
                        (float)Math.Floor(Pos.X + texrect.X) / bgi.TextureHandle.Width,
                        (float)Math.Floor(Pos.Y + texrect.Y) / bgi.TextureHandle.Height,
                        (float)x_cu / bgi.TextureHandle.Width,
                        (float)y_cu / bgi.TextureHandle.Height);

                    game.sprite_batch.Add(new AtGame.Sprite(bgi.TextureHandle, bg_frect, tex_frect, Color.White));
                }

                game.DrawScreen(game.GetVirtualScreenRectangle(), start_screen);

                // The batch ends before the logo, which is drawn by its own call.
                game.SpriteEnd();

                /* draw logo */
                double logo_alpha_d = 1.0 - Math.Min(1.0, (gameTime.TotalRealTime.TotalSeconds - enter_time) / 1.5);
                // Alpha falls linearly from 255 to 0 over 1.5 s: 0.75 s after Enter gives 0.5,
                // which becomes 127; from 1.5 s on nothing is drawn.
                byte logo_alpha = (byte)(logo_alpha_d * 255);
                if (logo_alpha > 0)
                {
                    game.DrawLogo(logo_alpha, null);
                }
            }
        }

        public override void Enter(GameTime gameTime)
        {
            enter_time = gameTime.TotalRealTime.TotalSeconds;
        }

        public override void Leave(GameTime gameTime)
        {
        }
    }
}
