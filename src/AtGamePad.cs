using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace At {
	// --------------------------------------------
	// live gamepad device
	// --------------------------------------------

	public class AtGamePad : AtBaseGamePad {
		/// <summary>
		/// A stick axis counts as a digital direction only past 0.9 of full travel. This sets a
		/// high deadzone, so light or diagonal pushes do not register.
		/// </summary>
		public const double THUMB_BIAS=0.9;

		public GamePadState gamepad_state, last_gamepad_state;
		public PlayerIndex PlayerIndex;
		public bool Disconnected;

		public AtGamePad(PlayerIndex pi) {
			PlayerIndex= pi;
		}

		public override int GetPlayerIndex() { return (int)PlayerIndex; }
		public override bool IsDisconnected() {return gamepad_state.IsConnected; }
		/// <summary>
		/// Zeroes both snapshots, so no press or release edge is reported until the next Update
		/// reads the device.
		/// </summary>
		public override void Clear() { gamepad_state= last_gamepad_state= new GamePadState();}

		public override void Update() {
			// While the guide is visible, both snapshots are set to an empty state. Anything held
			// then reports as neither down nor pressed, and no release edge fires when the guide
			// closes.
			if (IsGuideVisible() ) { // if the guide is visible don't look at the gamepad since it could disconnect the guide
				gamepad_state = last_gamepad_state = new GamePadState();
				return;
			}
			// The order matters here. The previous frame must be saved before the new read, or
			// every Pressed and Released check would compare a state with itself.
			last_gamepad_state = gamepad_state;
			gamepad_state = GamePad.GetState(PlayerIndex);
		}

		public override bool ButtonReleased(Buttons b) { return (gamepad_state.IsButtonUp(b) && last_gamepad_state.IsButtonDown(b)); }
		public override bool ButtonPressed(Buttons b) { return (gamepad_state.IsButtonDown(b) && last_gamepad_state.IsButtonUp(b)); }
		public override bool ButtonDown(Buttons b) { return (gamepad_state.IsButtonDown(b)); }

		/// <summary>
		/// The stick counts as pressed only on the frame it crosses the threshold. The previous
		/// value must be at or inside 0.9, so holding the stick past it yields one edge and no
		/// repeats.
		/// </summary>
		public override bool LeftThumbStickUpPressed { get { return (gamepad_state.ThumbSticks.Left.Y > THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.Y <= THUMB_BIAS); } }
		public override bool LeftThumbStickDownPressed { get { return (gamepad_state.ThumbSticks.Left.Y < -THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.Y >= -THUMB_BIAS); } }
		public override bool LeftThumbStickLeftPressed { get { return (gamepad_state.ThumbSticks.Left.X < -THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.X >= -THUMB_BIAS); } }
		public override bool LeftThumbStickRightPressed { get { return (gamepad_state.ThumbSticks.Left.X > THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.X <= THUMB_BIAS); } }

		/// <summary>
		/// The mirror of the pressed test. It fires once when the axis falls back to 0.9 or below;
		/// exactly 0.9 counts as released.
		/// </summary>
		public override bool LeftThumbStickUpReleased { get { return (gamepad_state.ThumbSticks.Left.Y <= THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.Y > THUMB_BIAS); } }
		public override bool LeftThumbStickDownReleased { get { return (gamepad_state.ThumbSticks.Left.Y >= -THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.Y < -THUMB_BIAS); } }
		public override bool LeftThumbStickLeftReleased { get { return (gamepad_state.ThumbSticks.Left.X >= -THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.X < -THUMB_BIAS); } }
		public override bool LeftThumbStickRightReleased { get { return (gamepad_state.ThumbSticks.Left.X <= THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.X > THUMB_BIAS); } }

		public override bool LeftThumbStickUp { get { return gamepad_state.ThumbSticks.Left.Y > THUMB_BIAS; } }
		public override bool LeftThumbStickDown { get { return gamepad_state.ThumbSticks.Left.Y < -THUMB_BIAS; } }
		public override bool LeftThumbStickLeft { get { return gamepad_state.ThumbSticks.Left.X < -THUMB_BIAS; } }
		public override bool LeftThumbStickRight { get { return gamepad_state.ThumbSticks.Left.X > THUMB_BIAS; } }

		public override bool DPadDownPressed { get { return gamepad_state.DPad.Down == ButtonState.Pressed && last_gamepad_state.DPad.Down == ButtonState.Released; } }
		public override bool DPadUpPressed { get { return gamepad_state.DPad.Up == ButtonState.Pressed && last_gamepad_state.DPad.Up == ButtonState.Released; } }
		public override bool DPadLeftPressed { get { return gamepad_state.DPad.Left == ButtonState.Pressed && last_gamepad_state.DPad.Left == ButtonState.Released; } }
		public override bool DPadRightPressed { get { return gamepad_state.DPad.Right == ButtonState.Pressed && last_gamepad_state.DPad.Right == ButtonState.Released; } }

		public override bool DPadDownReleased { get { return gamepad_state.DPad.Down == ButtonState.Released && last_gamepad_state.DPad.Down == ButtonState.Pressed; } }
		public override bool DPadUpReleased { get { return gamepad_state.DPad.Up == ButtonState.Released && last_gamepad_state.DPad.Up == ButtonState.Pressed; } }
		public override bool DPadLeftReleased { get { return gamepad_state.DPad.Left == ButtonState.Released && last_gamepad_state.DPad.Left == ButtonState.Pressed; } }
		public override bool DPadRightReleased { get { return gamepad_state.DPad.Right == ButtonState.Released && last_gamepad_state.DPad.Right == ButtonState.Pressed; } }

		public override bool DPadDown { get { return gamepad_state.DPad.Down == ButtonState.Pressed; } }
		public override bool DPadUp { get { return gamepad_state.DPad.Up == ButtonState.Pressed; } }
		public override bool DPadLeft { get { return gamepad_state.DPad.Left == ButtonState.Pressed; } }
		public override bool DPadRight { get { return gamepad_state.DPad.Right == ButtonState.Pressed; } }

		public override bool LeftShoulderReleased { get { return gamepad_state.Buttons.LeftShoulder == ButtonState.Released && last_gamepad_state.Buttons.LeftShoulder == ButtonState.Pressed; } }
		public override bool LeftShoulderPressed { get { return gamepad_state.Buttons.LeftShoulder == ButtonState.Pressed && last_gamepad_state.Buttons.LeftShoulder == ButtonState.Released; } }
		/// <summary>
		/// These are not overrides, so they exist only on AtGamePad. RecorderGamepad.State.ReadFrom
		/// uses them to sample the shoulders.
		/// </summary>
		public bool LeftShoulder { get { return gamepad_state.Buttons.LeftShoulder == ButtonState.Pressed; } }
		public bool RightShoulder { get { return gamepad_state.Buttons.RightShoulder == ButtonState.Pressed; } }

		public override bool RightShoulderReleased { get { return gamepad_state.Buttons.RightShoulder == ButtonState.Released && last_gamepad_state.Buttons.RightShoulder == ButtonState.Pressed; } }
		public override bool RightShoulderPressed { get { return gamepad_state.Buttons.RightShoulder == ButtonState.Pressed && last_gamepad_state.Buttons.RightShoulder == ButtonState.Released; } }

		/// <summary>
		/// Slot 0 maps to X, 1 to B, and 2 to A. PlaybackGamepad uses the same mapping, so local
		/// and remote players trigger the same slot.
		/// </summary>
		public override bool AttackButtonReleased(int attack) {
			switch (attack) {
				case 0: return ButtonReleased(Buttons.X);
				case 1: return ButtonReleased(Buttons.B);
				case 2: return ButtonReleased(Buttons.A);
			}
			return false;
		}
	}
}
