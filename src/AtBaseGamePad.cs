/*
 * Defines the input surface that game code polls each frame: edge queries (Pressed, Released) and
 * level queries for buttons, left stick directions, d-pad and shoulders, plus attack selection by
 * index. The virtual input members default to false, -1 or a no-op, so a subclass answers only
 * what its source can report and the rest read as idle. Pad picks the concrete source by player
 * index. Subclasses compute edges from a previous and a current snapshot, so Update is meant to
 * run once per frame before any edge is read.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace At {
	// --------------------------------------------
	// Abstract GamePad (for External use )
	// --------------------------------------------
	public class AtBaseGamePad {
		// The pad of pi; player one also plays from the PC keys.
		public static AtBaseGamePad Pad(PlayerIndex pi) {
			// Only PlayerIndex.One gets the composite of pad and keyboard; Two to Four get a plain
			// AtGamePad, so keyboard keys never drive them.
			return pi == PlayerIndex.One ? new ATCompositeGamepadKeyboard(pi) : new AtGamePad(pi);
		}

		public virtual bool IsDisconnected()		{ return false; }
		/// <summary>
		/// -1 is the answer for sources without a local pad; AtGamePad returns the enum's int
		/// value, 0 for One up to 3 for Four.
		/// </summary>
		public virtual  int GetPlayerIndex()		{ return -1; }
		public virtual bool UsesPcControls()		{ return false; }

		public virtual void Clear() {}
		public virtual bool IsGuideVisible() {
			// The && short-circuits, so without gamer services the guide counts as hidden and
			// Guide.IsVisible is never read.
			return AtGame.GamerServiceAvailable && Microsoft.Xna.Framework.GamerServices.Guide.IsVisible;
		}

		public virtual void Update(){}
		public virtual bool ButtonReleased(Buttons b) { return false; }
		public virtual bool ButtonPressed(Buttons b) { return false; }
		public virtual bool ButtonDown(Buttons b) { return false; }

		public virtual bool LeftThumbStickUpPressed { get { return false; } }
		public virtual bool LeftThumbStickDownPressed { get { return false; } }
		public virtual bool LeftThumbStickLeftPressed { get { return false; } }
		public virtual bool LeftThumbStickRightPressed { get { return false; } }
		public virtual bool LeftThumbStickUpReleased { get { return false; } }
		public virtual bool LeftThumbStickDownReleased { get { return false; } }
		public virtual bool LeftThumbStickLeftReleased { get { return false; } }
		public virtual bool LeftThumbStickRightReleased { get { return false; } }
		public virtual bool LeftThumbStickUp { get { return false; } }
		public virtual bool LeftThumbStickDown { get { return false; } }
		public virtual bool LeftThumbStickLeft { get { return false; } }
		public virtual bool LeftThumbStickRight { get { return false; } }

		public virtual bool DPadDownPressed { get { return false; } }
		public virtual bool DPadUpPressed { get { return false; } }
		public virtual bool DPadLeftPressed { get { return false; } }
		public virtual bool DPadRightPressed { get { return false; } }
		public virtual bool DPadDownReleased { get { return false; } }
		public virtual bool DPadUpReleased { get { return false; } }
		public virtual bool DPadLeftReleased { get { return false; } }
		public virtual bool DPadRightReleased { get { return false; } }
		public virtual bool DPadDown { get { return false; } }
		public virtual bool DPadUp { get { return false; } }
		public virtual bool DPadLeft { get { return false; } }
		public virtual bool DPadRight { get { return false; } }

		public virtual bool LeftShoulderReleased { get { return false; } }
		public virtual bool LeftShoulderPressed { get { return false; } }
		public virtual bool RightShoulderReleased { get { return false; } }
		public virtual bool RightShoulderPressed { get { return false; } }

		public virtual bool AttackButtonReleased(int attack) { return false; }
	}
}
