/*
 * A control mode that shows one named screen and moves on when a button is released: A switches to
 * NextControlMode and B to PrevControlMode. If both are released in the same frame, both switches
 * run and the B switch is issued last. Draw looks the screen up by name on every frame and draws
 * it over the whole virtual screen rectangle, and draws nothing if that lookup returns null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

using Cue = Microsoft.Xna.Framework.Audio.Cue;

namespace At
{
  public class ShowScreen : ControlMode
  {
    public string NextControlMode;
    public string PrevControlMode;
    public string Screen;
    public ShowScreen(AtGame g) : base(g, "ShowScreen")
    {
    }

    public override void Update(GameTime gameTime)
    {
      bool btn_next = game.gamepads.ButtonReleased(Buttons.A);
      bool btn_prev = game.gamepads.ButtonReleased(Buttons.B);

      if (btn_next)
      {
        game.SwitchControlMode(NextControlMode);
      }

      if (btn_prev)
      {
        game.SwitchControlMode(PrevControlMode);
      }
    }

    public override void Draw(GameTime gameTime)
    {
      GraphicsDevice device = game.GraphicsDevice;
      SpriteBatch sb = game.spriteBatch;
      AtgFont font = game.menu_font;

      Screen s = game.GetScreen(Screen);

      if (s == null)
      {
        return;
      }

      game.SpriteBegin();
      game.DrawScreen(game.GetVirtualScreenRectangle(), s, "tutorial", 1f);
      game.SpriteEnd();
    }

    public override void Enter(GameTime gameTime)
    {
    }

    public override void Leave(GameTime gameTime)
    {
    }
  }
}
