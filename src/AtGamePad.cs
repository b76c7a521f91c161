/*
 * Turns three input sources into the AtBaseGamePad surface: a live XNA gamepad, the PC keyboard
 * under fixed key bindings, and a composite of both for the local first player. Each source keeps
 * a current and a previous snapshot; Update shifts current into previous and polls anew, and every
 * Pressed or Released answer comes from comparing the two, so an edge lasts one Update. AtKeyboard
 * holds the raw keyboard snapshots that ATGamepadPcKeyboard maps to buttons, stick and attacks,
 * and ATCompositeGamepadKeyboard owns one of each device, updates both and ORs their answers.
 * While the guide is visible both device kinds drop to empty states.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace At {
	// --------------------------------------------
	// live gamepad device
	// --------------------------------------------

	public class AtGamePad : AtBaseGamePad {
		/// <summary>
		/// The stick must go strictly past this bound for a direction to count as held; axes run
		/// from -1 to 1, so 0.9 asks for a nearly full push and a value of exactly 0.9 counts as
		/// not held.
		/// </summary>
		public const double THUMB_BIAS=0.9;

		/// <summary>
		/// Current and previous poll. A default GamePadState reports every button up, a centred
		/// stick and IsConnected false.
		/// </summary>
		public GamePadState gamepad_state, last_gamepad_state;
		public PlayerIndex PlayerIndex;
		public bool Disconnected;

		public AtGamePad(PlayerIndex pi) {
			PlayerIndex= pi;
		}

		public override int GetPlayerIndex() { return (int)PlayerIndex; }
		/// <summary>
		/// Reads the current poll only, so it is true before the first Update, after Clear and
		/// while the guide shows, since each of those leaves a default state.
		/// </summary>
		public override bool IsDisconnected() {return !gamepad_state.IsConnected; }
		/// <summary>
		/// Emptying both snapshots removes any pending edge; on the next Update last stays empty,
		/// so a button still held then reports Pressed again.
		/// </summary>
		public override void Clear() { gamepad_state= last_gamepad_state= new GamePadState();}

		public override void Update() {
			if (IsGuideVisible() ) { // if the guide is visible don't look at the gamepad since it could disconnect the guide
				// Both snapshots are emptied, not just the current one, so buttons held when the
				// guide opens give no Released edge, and when it closes any still held report
				// Pressed anew.
				gamepad_state = last_gamepad_state = new GamePadState();
				return;
			}
			// The shift must come before the poll; the other order makes both snapshots equal and
			// every edge false. Calling Update twice in one frame likewise loses the first call's
			// edges.
			last_gamepad_state = gamepad_state;
			gamepad_state = GamePad.GetState(PlayerIndex);
		}

		/// <summary>
		/// Example: A down in the last poll and up now gives true for that frame only; if A stays
		/// up, the next Update makes both snapshots agree and this turns false.
		/// </summary>
		public override bool ButtonReleased(Buttons b) { return (gamepad_state.IsButtonUp(b) && last_gamepad_state.IsButtonDown(b)); }
		public override bool ButtonPressed(Buttons b) { return (gamepad_state.IsButtonDown(b) && last_gamepad_state.IsButtonUp(b)); }
		public override bool ButtonDown(Buttons b) { return (gamepad_state.IsButtonDown(b)); }

		/// <summary>
		/// Up must cross the bias between polls: last Y 0.85 and now 0.95 is a press; last 0.95 and
		/// now 0.98 is not, since the stick was already up. Down and left use the mirrored -0.9
		/// bound.
		/// </summary>
		public override bool LeftThumbStickUpPressed { get { return (gamepad_state.ThumbSticks.Left.Y > THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.Y <= THUMB_BIAS); } }
		public override bool LeftThumbStickDownPressed { get { return (gamepad_state.ThumbSticks.Left.Y < -THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.Y >= -THUMB_BIAS); } }
		public override bool LeftThumbStickLeftPressed { get { return (gamepad_state.ThumbSticks.Left.X < -THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.X >= -THUMB_BIAS); } }
		public override bool LeftThumbStickRightPressed { get { return (gamepad_state.ThumbSticks.Left.X > THUMB_BIAS && last_gamepad_state.ThumbSticks.Left.X <= THUMB_BIAS); } }

		/// <summary>
		/// Release is the exact complement of the press test: last Y 0.95 and now exactly 0.9
		/// counts as released.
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
		/// These two level reads are not overrides; they exist only on AtGamePad,
		/// RecorderGamepad.State.ReadFrom reads them, and the composite does not forward them.
		/// </summary>
		public bool LeftShoulder { get { return gamepad_state.Buttons.LeftShoulder == ButtonState.Pressed; } }
		public bool RightShoulder { get { return gamepad_state.Buttons.RightShoulder == ButtonState.Pressed; } }

		public override bool RightShoulderReleased { get { return gamepad_state.Buttons.RightShoulder == ButtonState.Released && last_gamepad_state.Buttons.RightShoulder == ButtonState.Pressed; } }
		public override bool RightShoulderPressed { get { return gamepad_state.Buttons.RightShoulder == ButtonState.Pressed && last_gamepad_state.Buttons.RightShoulder == ButtonState.Released; } }

		/// <summary>
		/// Attack index maps to a face button, 0 to X, 1 to B, 2 to A; any other index gives false.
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

	/// <summary>
	/// Keyboard state of this frame and the last; a key value of 0 stands for no key and is never down.
	/// </summary>
	public class AtKeyboard
	{
		KeyboardState state, last_state;

		bool Down(KeyboardState ks, Keys k)
		{
			// The k != 0 test makes unbound slots, such as the secondary keys set to 0 in
			// ATGamepadPcKeyboard, read as up in both snapshots, so they never yield a press,
			// release or hold.
			return k != 0 && ks.IsKeyDown(k);
		}

		public bool KeyReleased(Keys k)
		{
			return !Down(state, k) && Down(last_state, k);
		}

		public bool KeyPressed(Keys k)
		{
			return Down(state, k) && !Down(last_state, k);
		}

		public bool KeyUp(Keys k)
		{
			return !Down(state, k);
		}

		public bool KeyDown(Keys k)
		{
			return Down(state, k);
		}

		public void Clear()
		{
			// With both snapshots empty no edge remains; after the next Update any key still held
			// reports KeyPressed once.
			state = last_state = new KeyboardState();
		}

		public void Update()
		{
			// Shift before poll, as in AtGamePad.Update. There is no guide check here;
			// ATGamepadPcKeyboard.Update makes it before calling this.
			last_state = state;
			state = Keyboard.GetState();
		}
	}

	/// <summary>
	/// Each query ORs the keyboard answer with the pad answer, so either device alone can act.
	/// Edges are per device: holding A on the keyboard and then pressing A on the pad gives
	/// ButtonPressed(A) that frame although ButtonDown(A) was already true. IsDisconnected and
	/// UsesPcControls are not overridden and so return false.
	/// </summary>
	public class ATCompositeGamepadKeyboard : AtBaseGamePad
	{
		AtGamePad gp;
		ATGamepadPcKeyboard kb;

		/// <summary>
		/// Both parts are built and owned here; their snapshots start as defaults, so nothing is
		/// down until the first Update.
		/// </summary>
		public ATCompositeGamepadKeyboard(PlayerIndex pi)
			: base()
		{
			gp = new AtGamePad(pi);
			kb = new ATGamepadPcKeyboard();
		}

		public override int GetPlayerIndex()
		{
			return gp.GetPlayerIndex();
		}

		/// <summary>
		/// Only the keyboard can raise this, and it is not part of AtBaseGamePad, so callers need
		/// this concrete type.
		/// </summary>
		public bool GameMenuKeyReleased()
		{
			return kb.GameMenuKeyReleased();
		}

		public override void Clear()
		{
			// Both parts must be cleared; afterwards a key or button still held on either reports
			// Pressed again on the next Update.
			gp.Clear();
			kb.Clear();
		}

		public override void Update()
		{
			// first keyboard so that gamepad can overwrite it
			kb.Update();
			gp.Update();
		}

		public override bool LeftThumbStickUpPressed
		{
			get
			{
				// kb is tested first and || short-circuits, which changes no result since neither
				// getter has side effects; every stick, d-pad, button, shoulder and attack query
				// below follows this OR.
				return kb.LeftThumbStickUpPressed || gp.LeftThumbStickUpPressed;
			}
		}

		public override bool LeftThumbStickDownPressed
		{
			get
			{
				return kb.LeftThumbStickDownPressed || gp.LeftThumbStickDownPressed;
			}
		}

		public override bool LeftThumbStickLeftPressed
		{
			get
			{
				return kb.LeftThumbStickLeftPressed || gp.LeftThumbStickLeftPressed;
			}
		}

		public override bool LeftThumbStickRightPressed
		{
			get
			{
				return kb.LeftThumbStickRightPressed || gp.LeftThumbStickRightPressed;
			}
		}

		public override bool LeftThumbStickUpReleased
		{
			get
			{
				return kb.LeftThumbStickUpReleased || gp.LeftThumbStickUpReleased;
			}
		}

		public override bool LeftThumbStickDownReleased
		{
			get
			{
				return kb.LeftThumbStickDownReleased || gp.LeftThumbStickDownReleased;
			}
		}

		public override bool LeftThumbStickLeftReleased
		{
			get
			{
				return kb.LeftThumbStickLeftReleased || gp.LeftThumbStickLeftReleased;
			}
		}

		public override bool LeftThumbStickRightReleased
		{
			get
			{
				return kb.LeftThumbStickRightReleased || gp.LeftThumbStickRightReleased;
			}
		}

		public override bool LeftThumbStickUp
		{
			get
			{
				return kb.LeftThumbStickUp || gp.LeftThumbStickUp;
			}
		}

		public override bool LeftThumbStickDown
		{
			get
			{
				return kb.LeftThumbStickDown || gp.LeftThumbStickDown;
			}
		}

		public override bool LeftThumbStickLeft
		{
			get
			{
				return kb.LeftThumbStickLeft || gp.LeftThumbStickLeft;
			}
		}

		public override bool LeftThumbStickRight
		{
			get
			{
				return kb.LeftThumbStickRight || gp.LeftThumbStickRight;
			}
		}


		public override bool DPadDownPressed
		{
			get
			{
				return kb.DPadDownPressed || gp.DPadDownPressed;
			}
		}

		public override bool DPadUpPressed
		{
			get
			{
				return kb.DPadUpPressed || gp.DPadUpPressed;
			}
		}

		public override bool DPadLeftPressed
		{
			get
			{
				return kb.DPadLeftPressed || gp.DPadLeftPressed;
			}
		}

		public override bool DPadRightPressed
		{
			get
			{
				return kb.DPadRightPressed || gp.DPadRightPressed;
			}
		}

		public override bool DPadDownReleased
		{
			get
			{
				return kb.DPadDownReleased || gp.DPadDownReleased;
			}
		}

		public override bool DPadUpReleased
		{
			get
			{
				return kb.DPadUpReleased || gp.DPadUpReleased;
			}
		}

		public override bool DPadLeftReleased
		{
			get
			{
				return kb.DPadLeftReleased || gp.DPadLeftReleased;
			}
		}

		public override bool DPadRightReleased
		{
			get
			{
				return kb.DPadRightReleased || gp.DPadRightReleased;
			}
		}

		public override bool DPadDown
		{
			get
			{
				return kb.DPadDown || gp.DPadDown;
			}
		}

		public override bool DPadUp
		{
			get
			{
				return kb.DPadUp || gp.DPadUp;
			}
		}

		public override bool DPadLeft
		{
			get
			{
				return kb.DPadLeft || gp.DPadLeft;
			}
		}

		public override bool DPadRight
		{
			get
			{
				return kb.DPadRight || gp.DPadRight;
			}
		}


		public override bool ButtonReleased(Buttons b)
		{
			// The Buttons value goes to both parts; the keyboard part answers only A, B, X, Y and
			// the shoulders, so for any other button the result is the pad's alone.
			return kb.ButtonReleased(b) || gp.ButtonReleased(b);
		}

		public override bool ButtonPressed(Buttons b)
		{
			return kb.ButtonPressed(b) || gp.ButtonPressed(b);
		}

		public override bool ButtonDown(Buttons b)
		{
			return kb.ButtonDown(b) || gp.ButtonDown(b);
		}

		public override bool AttackButtonReleased(int attack)
		{
 			// The index passes unchanged; on both parts only 0, 1 and 2 can be true.
 			return kb.AttackButtonReleased(attack) || gp.AttackButtonReleased(attack);
		}

		public override bool LeftShoulderReleased
		{
			get
			{
				return kb.LeftShoulderReleased || gp.LeftShoulderReleased;
			}
		}
		
		public override bool LeftShoulderPressed
		{
			get
			{
				return kb.LeftShoulderPressed || gp.LeftShoulderPressed;
			}
		}

		public override bool RightShoulderReleased
		{
			get
			{
				return kb.RightShoulderReleased || gp.RightShoulderReleased;
			}
		}

		public override bool RightShoulderPressed
		{
			get
			{
				return kb.RightShoulderPressed || gp.RightShoulderPressed;
			}
		}
	}

	/// <summary>
	/// Presents the PC keyboard as a gamepad through fixed bindings in the Key fields, one primary
	/// and one secondary key per action, where 0 means unbound. Edges come from AtKeyboard, so this
	/// class only chooses which keys to test.
	/// </summary>
	public class ATGamepadPcKeyboard : AtBaseGamePad
	{
		AtKeyboard kb;
		public bool GameMenuKeyReleased()
		{
			return kb.KeyReleased(KeyGameMenu);
		}

		public ATGamepadPcKeyboard()
		{
			kb = new AtKeyboard();

			// game menu
			KeyGameMenu = Keys.Escape;

			// controls A (buttons) (only primary)
			KeyA = Keys.A;
			KeyB = Keys.S;
			KeyX = Keys.D;
			KeyY = Keys.F;

			// controls shoulder buttons (only primary)
			KeyLs = Keys.End;
			KeyRs = Keys.PageDown;

			// attack buttons (select attack)  (only primary)
			KeyAttack0 = Keys.D;
			// The attack keys reuse the X, B and A keys, D, S and A, matching AtGamePad's 0 to X,
			// 1 to B, 2 to A; releasing D therefore makes ButtonReleased(X) and
			// AttackButtonReleased(0) true in the same frame.
			KeyAttack1 = Keys.S;
			KeyAttack2 = Keys.A;

			KeyLeft = Keys.Left;
			KeyRight = Keys.Right;
			KeyUp = Keys.Up;
			KeyDown = Keys.Down;

			// controls A (buttons) (only secondary)
			SecKeyA = Keys.Enter;
			SecKeyB = Keys.Back;
			// 0 leaves a slot unbound, since AtKeyboard treats key 0 as never down; only Enter,
			// Back and Tab add secondary keys.
			SecKeyX = 0;
			SecKeyY = 0;

			// controls shoulder buttons (only secondary)
			SecKeyLs = 0;
			SecKeyRs = Keys.Tab;

			// attack buttons (select attack)  (only secondary)
			SecKeyAttack0 = 0;
			SecKeyAttack1 = 0;
			SecKeyAttack2 = 0;

			SecKeyLeft = 0;
			SecKeyRight = 0;
			SecKeyUp = 0;
			SecKeyDown = 0;
		}

		/// <summary>
		/// Only this class returns true; the composite that wraps it does not forward the call.
		/// </summary>
		public override bool UsesPcControls()
		{
			return true;
		}

		public override void Clear()
		{
			base.Clear();
			kb.Clear();
		}

		public override void Update()
		{
			// works only if pad active window is this window
			base.Update();		// updates isguidevis

			// base.Update is the empty AtBaseGamePad method, so this check alone empties the
			// keyboard while the guide shows, making every key query false; a key held when the
			// guide closes then reports KeyPressed on the next Update.
			if (IsGuideVisible())
			{
				kb.Clear();
				return;
			}

			kb.Update();
		}


		/// <summary>
		/// The keyboard drives only the left stick; the d-pad members are not overridden and stay
		/// false, so in the composite the d-pad comes from the pad alone.
		/// </summary>
		public override bool LeftThumbStickUpPressed
		{
			get
			{
				// Arrow keys act as full stick deflection, so these edges follow the key edges
				// with no threshold.
				return kb.KeyPressed(KeyUp) || kb.KeyPressed(SecKeyUp);
			}
		}

		public override bool LeftThumbStickDownPressed
		{
			get
			{
				return kb.KeyPressed(KeyDown) || kb.KeyPressed(SecKeyDown);
			}
		}

		public override bool LeftThumbStickLeftPressed
		{
			get
			{
				return kb.KeyPressed(KeyLeft) || kb.KeyPressed(SecKeyLeft);
			}
		}

		public override bool LeftThumbStickRightPressed
		{
			get
			{
				return kb.KeyPressed(KeyRight) || kb.KeyPressed(SecKeyRight);
			}
		}

		public override bool LeftThumbStickUpReleased
		{
			get
			{
				return kb.KeyReleased(KeyUp) || kb.KeyReleased(SecKeyUp);
			}
		}

		public override bool LeftThumbStickDownReleased
		{
			get
			{
				return kb.KeyReleased(KeyDown) || kb.KeyReleased(SecKeyDown);
			}
		}

		public override bool LeftThumbStickLeftReleased
		{
			get
			{
				return kb.KeyReleased(KeyLeft) || kb.KeyReleased(SecKeyLeft);
			}
		}

		public override bool LeftThumbStickRightReleased
		{
			get
			{
				return kb.KeyReleased(KeyRight) || kb.KeyReleased(SecKeyRight);
			}
		}

		public override bool LeftThumbStickUp
		{
			get
			{
				return kb.KeyDown(KeyUp) || kb.KeyDown(SecKeyUp);
			}
		}

		public override bool LeftThumbStickDown
		{
			get
			{
				return kb.KeyDown(KeyDown) || kb.KeyDown(SecKeyDown);
			}
		}

		public override bool LeftThumbStickLeft
		{
			get
			{
				return kb.KeyDown(KeyLeft) || kb.KeyDown(SecKeyLeft);
			}
		}

		public override bool LeftThumbStickRight
		{
			get
			{
				return kb.KeyDown(KeyRight) || kb.KeyDown(SecKeyRight);
			}
		}

		/// <summary>
		/// Only six buttons have keys; Back, Start, the d-pad buttons and any other Buttons value
		/// fall to default and read false.
		/// </summary>
		public override bool ButtonDown(Buttons b)
		{
			switch (b)
			{
				case Buttons.A: return kb.KeyDown(KeyA) || kb.KeyDown(SecKeyA);
				case Buttons.B: return kb.KeyDown(KeyB) || kb.KeyDown(SecKeyB);
				case Buttons.X: return kb.KeyDown(KeyX) || kb.KeyDown(SecKeyX);
				case Buttons.Y: return kb.KeyDown(KeyY) || kb.KeyDown(SecKeyY);
				case Buttons.LeftShoulder: return kb.KeyDown(KeyLs) || kb.KeyDown(SecKeyLs);
				case Buttons.RightShoulder: return kb.KeyDown(KeyRs) || kb.KeyDown(SecKeyRs);
				default:
					return false;
			}
		}

		/// <summary>
		/// A release on either key of a pair counts even while the other is still held: releasing
		/// Enter while holding A makes ButtonReleased(A) true.
		/// </summary>
		public override bool ButtonReleased(Buttons b)
		{
			switch (b)
			{
				case Buttons.A: return kb.KeyReleased(KeyA) || kb.KeyReleased(SecKeyA);
				case Buttons.B: return kb.KeyReleased(KeyB) || kb.KeyReleased(SecKeyB);
				case Buttons.X: return kb.KeyReleased(KeyX) || kb.KeyReleased(SecKeyX);
				case Buttons.Y: return kb.KeyReleased(KeyY) || kb.KeyReleased(SecKeyY);
				case Buttons.LeftShoulder: return kb.KeyReleased(KeyLs) || kb.KeyReleased(SecKeyLs);
				case Buttons.RightShoulder: return kb.KeyReleased(KeyRs) || kb.KeyReleased(SecKeyRs);
				default:
					return false;
			}
		}

		public override bool ButtonPressed(Buttons b)
		{
			switch (b)
			{
				case Buttons.A: return kb.KeyPressed(KeyA) || kb.KeyPressed(SecKeyA);
				case Buttons.B: return kb.KeyPressed(KeyB) || kb.KeyPressed(SecKeyB);
				case Buttons.X: return kb.KeyPressed(KeyX) || kb.KeyPressed(SecKeyX);
				case Buttons.Y: return kb.KeyPressed(KeyY) || kb.KeyPressed(SecKeyY);
				case Buttons.LeftShoulder: return kb.KeyPressed(KeyLs) || kb.KeyPressed(SecKeyLs);
				case Buttons.RightShoulder: return kb.KeyPressed(KeyRs) || kb.KeyPressed(SecKeyRs);
				default:
					return false;
			}
		}

		public override bool LeftShoulderReleased
		{
			get
			{
				return kb.KeyReleased(KeyLs) || kb.KeyReleased(SecKeyLs);
			}
		}

		public override bool LeftShoulderPressed
		{
			get
			{
				return kb.KeyPressed(KeyLs) || kb.KeyPressed(SecKeyLs);
			}
		}

		public override bool RightShoulderReleased
		{
			get
			{
				return kb.KeyReleased(KeyRs) || kb.KeyReleased(SecKeyRs);
			}
		}

		public override bool RightShoulderPressed
		{
			get
			{
				return kb.KeyPressed(KeyRs) || kb.KeyPressed(SecKeyRs);
			}
		}

		public override bool AttackButtonReleased(int attack)
		{
			switch (attack)
			{
				case 0: return kb.KeyReleased(KeyAttack0) || kb.KeyReleased(SecKeyAttack0);
				case 1: return kb.KeyReleased(KeyAttack1) || kb.KeyReleased(SecKeyAttack1);
				case 2: return kb.KeyReleased(KeyAttack2) || kb.KeyReleased(SecKeyAttack2);
				default:
					return false;
			}
		}

		Keys KeyA;
		Keys KeyB;
		Keys KeyX;
		Keys KeyY;
		Keys KeyLs;
		Keys KeyRs;
		Keys KeyAttack0;
		Keys KeyAttack1;
		Keys KeyAttack2;
		Keys KeyLeft;
		Keys KeyRight;
		Keys KeyUp;
		Keys KeyDown;

		Keys SecKeyA;
		Keys SecKeyB;
		Keys SecKeyX;
		Keys SecKeyY;
		Keys SecKeyLs;
		Keys SecKeyRs;
		Keys SecKeyAttack0;
		Keys SecKeyAttack1;
		Keys SecKeyAttack2;
		Keys SecKeyLeft;
		Keys SecKeyRight;
		Keys SecKeyUp;
		Keys SecKeyDown;

		Keys KeyGameMenu;
	}
}
