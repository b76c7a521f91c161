/*
 * Base for the game's control modes: it stores the game and a mode name, and gives empty virtual
 * Update, Draw, Enter, Leave and Upsold methods, so a subclass overrides only those it needs and
 * the rest do nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace At
{
	public class ControlMode
	{
		protected AtGame game;
		public string Name;

		public ControlMode(AtGame g, string name)
		{
			game = g;
			Name = name;
		}

		public virtual void Update(GameTime gameTime)
		{
		}

		public virtual void Draw(GameTime gameTime)
		{
		}

		public virtual void Enter(GameTime gameTime)
		{
		}

		public virtual void Leave(GameTime gameTime)
		{
		}

		public virtual void Upsold()
		{
		}
	}
}
