/*
 * Replays a remote player's input from a queue of RecorderGamepad.State bit sets. AddReceivedState
 * appends states as they arrive; each Update moves at most one from the head into cur_state and
 * keeps the old one as prev_state, and every query reads bits from those two through One or
 * IsButton. When the queue is empty the last state is held and all edges clear, so a button stays
 * down until a new state says otherwise.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace At {
	// --------------------------------------------------------
	// Gamepad that plays back states on remote computers
	// --------------------------------------------------------

	public class PlaybackGamepad : AtBaseGamePad {

		private NetworkGamer gamer;
		private List < RecorderGamepad.State > next_states; // as we receive states, we add them to the list
		/// <summary>
		/// Both start as zero bit sets, so nothing reads as down before the first received state.
		/// </summary>
		private RecorderGamepad.State cur_state, prev_state;

		public PlaybackGamepad(NetworkGamer ng) {
			gamer = ng;
			cur_state = new RecorderGamepad.State();
			prev_state = new RecorderGamepad.State();
			next_states = new List<RecorderGamepad.State>();
		}
		public override void Clear() {
			// Drops only the queued states; cur_state and prev_state stay, so a button down in the
			// last applied state remains down after Clear.
			next_states.Clear();
		}

		public void AddReceivedState(RecorderGamepad.State s) {
			next_states.Add(s);
		}

		/// <summary>
		/// One state per Update: three states arriving in one frame are applied over three frames,
		/// so playback trails by the backlog but no edge is skipped. base.Update does nothing here.
		/// </summary>
		public override void Update() {
			base.Update();
			if (next_states.Count > 0) { // take the oldest queued state
				prev_state = cur_state;
				cur_state = next_states[0];
				next_states.RemoveAt(0);
			} else {
				// prev and cur become the same object, so every Pressed and Released query is
				// false and every level query repeats the last state.
				prev_state = cur_state;
			}
		}

		/// <summary>
		/// IsButton knows only A, B, X, Y and the shoulders; other Buttons values read false.
		/// Example: states A-down then A-up applied over two Updates give ButtonPressed(A) on the
		/// first and ButtonReleased(A) on the second.
		/// </summary>
		public override bool ButtonReleased(Buttons b) { return !cur_state.IsButton(b) && prev_state.IsButton(b); }
		public override bool ButtonPressed(Buttons b) { return cur_state.IsButton(b) && !prev_state.IsButton(b); }
		public override bool ButtonDown(Buttons b) { return cur_state.IsButton(b); }

		/// <summary>
		/// Stick and d-pad directions arrive as bits already thresholded on the sender, so an up
		/// press is simply LTU set now and clear before.
		/// </summary>
		public override bool LeftThumbStickUpPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.LTU) && !prev_state.One(RecorderGamepad.State.EButtons.LTU); } }
		public override bool LeftThumbStickDownPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.LTD) && !prev_state.One(RecorderGamepad.State.EButtons.LTD); } }
		public override bool LeftThumbStickLeftPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.LTL) && !prev_state.One(RecorderGamepad.State.EButtons.LTL); } }
		public override bool LeftThumbStickRightPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.LTR) && !prev_state.One(RecorderGamepad.State.EButtons.LTR); } }

		public override bool LeftThumbStickUpReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.LTU) && prev_state.One(RecorderGamepad.State.EButtons.LTU); } }
		public override bool LeftThumbStickDownReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.LTD) && prev_state.One(RecorderGamepad.State.EButtons.LTD); } }
		public override bool LeftThumbStickLeftReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.LTL) && prev_state.One(RecorderGamepad.State.EButtons.LTL); } }
		public override bool LeftThumbStickRightReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.LTR) && prev_state.One(RecorderGamepad.State.EButtons.LTR); } }

		public override bool LeftThumbStickUp { get { return cur_state.One(RecorderGamepad.State.EButtons.LTU); } }
		public override bool LeftThumbStickDown { get { return cur_state.One(RecorderGamepad.State.EButtons.LTD); } }
		public override bool LeftThumbStickLeft { get { return cur_state.One(RecorderGamepad.State.EButtons.LTL); } }
		public override bool LeftThumbStickRight { get { return cur_state.One(RecorderGamepad.State.EButtons.LTR); } }

		public override bool DPadDownPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.DPD) && !prev_state.One(RecorderGamepad.State.EButtons.DPD); } }
		public override bool DPadUpPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.DPU) && !prev_state.One(RecorderGamepad.State.EButtons.DPU); } }
		public override bool DPadLeftPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.DPL) && !prev_state.One(RecorderGamepad.State.EButtons.DPL); } }
		public override bool DPadRightPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.DPR) && !prev_state.One(RecorderGamepad.State.EButtons.DPR); } }

		public override bool DPadDownReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.DPD) && prev_state.One(RecorderGamepad.State.EButtons.DPD); } }
		public override bool DPadUpReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.DPU) && prev_state.One(RecorderGamepad.State.EButtons.DPU); } }
		public override bool DPadLeftReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.DPL) && prev_state.One(RecorderGamepad.State.EButtons.DPL); } }
		public override bool DPadRightReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.DPR) && prev_state.One(RecorderGamepad.State.EButtons.DPR); } }

		public override bool DPadDown { get { return cur_state.One(RecorderGamepad.State.EButtons.DPD); } }
		public override bool DPadUp { get { return cur_state.One(RecorderGamepad.State.EButtons.DPU); } }
		public override bool DPadLeft { get { return cur_state.One(RecorderGamepad.State.EButtons.DPL); } }
		public override bool DPadRight { get { return cur_state.One(RecorderGamepad.State.EButtons.DPR); } }

		public override bool LeftShoulderReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.LS) && prev_state.One(RecorderGamepad.State.EButtons.LS); } }
		public override bool LeftShoulderPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.LS) && !prev_state.One(RecorderGamepad.State.EButtons.LS); } }

		public override bool RightShoulderReleased { get { return !cur_state.One(RecorderGamepad.State.EButtons.RS) && prev_state.One(RecorderGamepad.State.EButtons.RS); } }
		public override bool RightShoulderPressed { get { return cur_state.One(RecorderGamepad.State.EButtons.RS) && !prev_state.One(RecorderGamepad.State.EButtons.RS); } }

		/// <summary>
		/// Same index mapping as AtGamePad, read from the replayed bits.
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
