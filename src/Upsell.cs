/*
 * Shows the purchase screen and handles one gamepad. X plays a confirmation sound, opens sign-in
 * or the marketplace, then runs BuyRestore. B plays the sound, then runs LeaveRestore, or returns
 * to the main menu when none is set. Enter fetches the pad for player_index and Leave drops it, so
 * Update depends on Enter having run first.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
#endregion
namespace At
{
	public class Upsell : ControlMode
	{
		public PlayerIndex player_index;
		public delegate void Action();
		public Action BuyRestore = null;
		public Action LeaveRestore = null;
		public AtBaseGamePad gamepad = null;

		public Upsell(AtGame g)
		: base(g, "Upsell")
		{
			// Defaults to the fourth player; set player_index before Enter to read another pad.
			player_index = PlayerIndex.Four;
		}

		public void Buy(PlayerIndex pi)
		{
			// With nobody signed in, a one-pane sign-in guide opens and the purchase stops there,
			// so the user must press X again.
			if (Gamer.SignedInGamers.Count == 0)
			{
				Guide.ShowSignIn(1, false);
				return;
			}
			// The marketplace opens only when gamer services are available; a privilege error is
			// logged and otherwise ignored.
			if (AtGame.GamerServiceAvailable)
				try
				{
					Guide.ShowMarketplace(pi);
				}
				catch(GamerPrivilegeException ex)
				{
					Log.Out("Upsell.Buy: GamerPrivilegeException "+ex.Message);
				}
		}

		public override void Update(GameTime gameTime)
		{
			gamepad.Update();
			if (gamepad.ButtonReleased(Buttons.X))
			{
				game.PlaySoundCue("MenuConfirmation");
				Buy(player_index);
				// BuyRestore runs whether or not the marketplace actually opened.
				if(BuyRestore!=null)
					BuyRestore();
			}
			if (gamepad.ButtonReleased(Buttons.B))
			{
				game.PlaySoundCue("MenuConfirmation");
				if(LeaveRestore!=null)
					LeaveRestore();
				else
					game.SwitchControlMode("MainMenu");
				return;
			}
		}

		public override void Draw(GameTime gameTime)
		{
			GraphicsDevice device = game.GraphicsDevice;
			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.menu_font;

			game.SpriteBegin();
			Screen screen = game.GetScreen("Upsell");
			game.DrawScreen(game.GetVirtualScreenRectangle(), screen);
			game.SpriteEnd();
		}

		public override void Enter(GameTime gameTime)
		{
			gamepad = At.AtBaseGamePad.Pad(player_index);
		}

		public override void Leave(GameTime gameTime)
		{
			gamepad = null;
		}
	}
}
