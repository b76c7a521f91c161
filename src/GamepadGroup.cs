/*
 * Merges up to four player input devices into one query point, so menus and game code can ask
 * whether any player pressed, released or held a control. A fixed four-slot array holds one pad
 * object per player index. Refresh fills a slot when its pad is connected and empties it when it
 * is not, except slot 0, which it always fills. Update should run once per frame: it re-polls
 * connections whenever more than 2.0 has passed in its time argument, then advances every present
 * pad. Every query skips empty slots and ORs the answers of the rest.
 */
using System.Collections.Generic
;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace At
{
    public class GamepadGroup
    {
        /// <summary>
        /// Indexed by PlayerIndex value 0 to 3; a null slot means no device for that player.
        /// Refresh never sets slot 0 to null, so queries can include player one even without a
        /// connected pad.
        /// </summary>
        private AtBaseGamePad[] gp;
        /// <summary>
        /// Value of t at the last connection poll. It starts at 0.0, so the first poll from Update
        /// happens once t exceeds 2.0.
        /// </summary>
        private double last_refresh;
        /// <summary>
        /// Reconciles the slots with the current connection state. A slot that is already filled
        /// keeps its existing object, so that device's state survives the poll. A newly connected
        /// pad gets a fresh object from AtBaseGamePad.Pad, and a disconnected one is dropped.
        /// </summary>
        public void Refresh()
        {
            // check if some gamepads have been connected
            for( int i = 0; i < 4; ++i ) {
                // Player one also plays from the PC keys, with or without a pad.
                if( GamePad.GetState((PlayerIndex)i).IsConnected || i == 0 ) {
                    if( gp[i] == null ) {
                        gp[i] = AtBaseGamePad.Pad((PlayerIndex)i);
                    }
                }                    
                else {
                    // Dropping the object means a pad reconnected later gets a new object rather
                    // than its old state.
                    gp[i] = null;
                }
            }
        }
        /// <summary>
        /// Polls once during construction, so slot 0 and any pads already connected exist before
        /// the first Update.
        /// </summary>
        public GamepadGroup()
        {
            last_refresh = 0.0;
            gp = new AtBaseGamePad[4];
            Refresh();
        }
        /// <summary>
        /// True when Start is released on any pad or the slot-0 device reports its own menu key.
        /// The cast requires slot 0 to hold an ATCompositeGamepadKeyboard; any other type throws
        /// InvalidCastException. When Start is released, the || short-circuits and the keyboard
        /// check is skipped.
        /// </summary>
        public bool GameMenuKeyReleased() {
            return ButtonReleased( Buttons.Start ) || ((ATCompositeGamepadKeyboard)gp[0]).GameMenuKeyReleased();
        } // GameMenuKeyReleased()
        /// <summary>
        /// Call once per frame with a running time value. Example: with last_refresh at 0, t = 1.5
        /// skips the poll, t = 2.1 polls and stores 2.1, and the next poll needs t above 4.1. A
        /// negative t never polls but still advances the pads.
        /// </summary>
        public void Update( double t )
        {
            if( t >= 0.0 && (t - last_refresh) > 2.0 ) {
                last_refresh = t;
                Refresh();
            }
            // Advances every present pad, including any the poll above has just created.
            for( int i = 0; i < gp.Length; ++i ) {
                if( gp[i] != null ) {
                    gp[i].Update();
                }
            }
        }
        /* GetButtonReleased(): returns the first PlayerIndex for which b is released. Returns -1 if b isn't
         * released. */
        public int GetButtonReleased( Buttons b )
        {
            // Scanning upward from slot 0 means the lowest player index wins when several players
            // release b in the same frame. BaseMenu casts the result to PlayerIndex, so -1 must be
            // checked before that cast.
            for( int i = 0; i < gp.Length; ++i ) {
                if( gp[i] != null ) {
                    if( gp[i].ButtonReleased( b ) ) {
                        return i;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Once ret is true the || short-circuits, so later pads are not queried. With no pads
        /// present the result is false.
        /// </summary>
        public bool ButtonReleased( Buttons b )
        {
            bool ret = false;
            for( int i = 0; i < gp.Length; ++i ) {
                if( gp[i] != null ) {
                    ret = ret || gp[i].ButtonReleased( b );
                }
            }
            return ret;
        }
        /// <summary>
        /// Same any-pad OR as ButtonReleased, but built from each pad's ButtonPressed.
        /// </summary>
        public bool ButtonPressed( Buttons b )
        {
            bool ret = false;
            for( int i = 0; i < gp.Length; ++i ) {
                if( gp[i] != null ) {
                    ret = ret || gp[i].ButtonPressed( b );
                }
            }
            return ret;
        }
        /// <summary>
        /// Same any-pad OR again, built from each pad's ButtonDown.
        /// </summary>
        public bool ButtonDown( Buttons b )
        {
            bool ret = false;
            for( int i = 0; i < gp.Length; ++i ) {
                if( gp[i] != null ) {
                    ret = ret || gp[i].ButtonDown( b );
                }
            }
            return ret;
        }
        /// <summary>
        /// The stick and D-pad properties below all follow one pattern. Each is false when no pad
        /// is present, true when any present pad's property of the same name is true, and stops
        /// querying at the first true.
        /// </summary>
        public bool LeftThumbStickUpPressed
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickUpPressed;
                    }
                }
                return ret;
            }
        }
        public bool LeftThumbStickUpReleased
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickUpReleased;
                    }
                }
                return ret;
            }
        }
        public bool LeftThumbStickDownPressed
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickDownPressed;
                    }
                }
                return ret;
            }
        }
        public bool LeftThumbStickDownReleased
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickDownReleased;
                    }
                }
                return ret;
            }
        }
        public bool LeftThumbStickLeftPressed
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickLeftPressed;
                    }
                }
                return ret;
            }
        }
        /// <summary>
        /// Menu sliders, enumerations and page screens pair this with LeftThumbStickLeftPressed to
        /// move one step at a time.
        /// </summary>
        public bool LeftThumbStickRightPressed
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickRightPressed;
                    }
                }
                return ret;
            }
        }
        public bool LeftThumbStickRightReleased
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickRightReleased;
                    }
                }
                return ret;
            }
        }
        public bool LeftThumbStickLeftReleased
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickLeftReleased;
                    }
                }
                return ret;
            }
        }
        /// <summary>
        /// These four direction properties forward each pad's plain direction state rather than its
        /// Pressed or Released form.
        /// </summary>
        public bool LeftThumbStickUp
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickUp;
                    }
                }
                return ret;
            }
        }
        public bool LeftThumbStickDown
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickDown;
                    }
                }
                return ret;
            }
        }
        public bool LeftThumbStickLeft
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickLeft;
                    }
                }
                return ret;
            }
        }
        public bool LeftThumbStickRight
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].LeftThumbStickRight;
                    }
                }
                return ret;
            }
        }
        /// <summary>
        /// D-pad counterparts of the stick properties. The menus OR each one with the matching
        /// stick property, so either control navigates.
        /// </summary>
        public bool DPadDownPressed
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].DPadDownPressed;
                    }
                }
                return ret;
            }
        }
        public bool DPadDownReleased
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].DPadDownReleased;
                    }
                }
                return ret;
            }
        }
        public bool DPadUpPressed
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].DPadUpPressed;
                    }
                }
                return ret;
            }
        }
        public bool DPadUpReleased
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].DPadUpReleased;
                    }
                }
                return ret;
            }
        }
        public bool DPadLeftPressed
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].DPadLeftPressed;
                    }
                }
                return ret;
            }
        }
        public bool DPadLeftReleased
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].DPadLeftReleased;
                    }
                }
                return ret;
            }
        }
        public bool DPadRightPressed
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].DPadRightPressed;
                    }
                }
                return ret;
            }
        }
        /// <summary>
        /// Last of the aggregated queries. Like the others, it reads slots that only Update and
        /// Refresh change.
        /// </summary>
        public bool DPadRightReleased
        {
            get {
                bool ret = false;
                for( int i = 0; i < gp.Length; ++i ) {
                    if( gp[i] != null ) {
                        ret = ret || gp[i].DPadRightReleased;
                    }
                }
                return ret;
            }
        }
    }
}
