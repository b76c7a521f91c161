/*
 * Polls a live pad like AtGamePad and also packs each poll into a 15-bit State, passing old and
 * new to the GamepadStateChanged delegate whenever the bits differ from the previous poll. State
 * is also the unit PlaybackGamepad replays, and it serializes as one 32-bit value.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace At {
	// --------------------------------------------------------
	// Gamepad that records its state for later playback
	// --------------------------------------------------------

	public class RecorderGamepad : AtGamePad {
		public class State { 
			public enum EButtons { A, B, X, Y, Back, DPD, DPU, DPR, DPL, LTD, LTU, LTR, LTL, LS, RS };
			/// <summary>
			/// Bit n is EButtons value n; ReadFrom sets the same positions One reads, for example
			/// d-pad right is bit 7, DPR.
			/// </summary>
			public uint bits; // 15 buttons
			public bool IsButton(Buttons b) {
				switch (b) {
				case Buttons.A: return One(EButtons.A);
				case Buttons.B: return One(EButtons.B);
				case Buttons.X: return One(EButtons.X);
				case Buttons.Y: return One(EButtons.Y);
				case Buttons.LeftShoulder: return One(EButtons.LS);
				case Buttons.RightShoulder: return One(EButtons.RS);
				}
				return false;
			}
			public bool One(EButtons b) { return (bits & (1<<(int)b)) != 0; }
			public State() { bits= 0; }
			public void Clear() { bits= 0; }
			public void ReadFrom(AtGamePad gp) {
				bits= 0;
				if (gp.ButtonDown(Buttons.A)) bits |= 1<<0;
				if (gp.ButtonDown(Buttons.B)) bits |= 1<<1;
				if (gp.ButtonDown(Buttons.X)) bits |= 1<<2;
				if (gp.ButtonDown(Buttons.Y)) bits |= 1<<3;
				if (gp.ButtonDown(Buttons.Back)) bits |= 1<<4;
				if (gp.LeftThumbStickDown) bits |= 1<<9;
				if (gp.LeftThumbStickUp) bits |= 1<<10;
				if (gp.LeftThumbStickLeft) bits |= 1<<12;
				if (gp.LeftThumbStickRight) bits |= 1<<11;
				if (gp.DPadDown) bits |= 1<<5;
				if (gp.DPadUp) bits |= 1<<6;
				if (gp.DPadLeft) bits |= 1<<8;
				if (gp.DPadRight) bits |= 1<<7;
				if (gp.LeftShoulder) bits |= 1<<13;
				if (gp.RightShoulder) bits |= 1<<14;
			}
			public void WriteTo(BinaryWriter w) { w.Write(bits); }
			public void ReadFrom(BinaryReader r) { bits= r.ReadUInt32(); }
		}
		public State os,ns;
		public delegate void GamepadStateChange(State old_state, State new_state);
		public GamepadStateChange GamepadStateChanged;

		public RecorderGamepad (PlayerIndex pi) : base(pi) {
			os = new State();
			ns = new State();
		}

		public override void Update() {
			base.Update();
			// Bits are copied rather than the reference, so os and ns stay separate objects; ns
			// must be refilled after base.Update has polled, or it would hold last frame's pad.
			os.bits= ns.bits;
			ns.ReadFrom(this);
			// Fires only on change, so a frame without input change sends nothing; opening the
			// guide empties the poll, which reads as all zero and fires if anything was held.
			if (ns.bits != os.bits)
				GamepadStateChanged(os,ns);
		}
		public override void Clear() {
			base.Clear();
			os= new State();
			ns= new State();
		}
	}
}
