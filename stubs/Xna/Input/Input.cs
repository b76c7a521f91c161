// Stand-in for the XNA Framework 3.1 (the README lists its parts): gamepads and keyboard fed from
// standard input, one line a frame (format in the README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Microsoft.Xna.Framework.Input
{
    public enum ButtonState { Released, Pressed }
    public enum KeyState { Up, Down }

    [Flags]
    public enum Buttons
    {
        DPadUp = 1, DPadDown = 2, DPadLeft = 4, DPadRight = 8, Start = 16, Back = 32, LeftStick = 64, RightStick = 128,
        LeftShoulder = 256, RightShoulder = 512, BigButton = 2048, A = 4096, B = 8192, X = 16384, Y = 32768,
        LeftThumbstickLeft = 2097152, RightTrigger = 4194304, LeftTrigger = 8388608, RightThumbstickUp = 16777216,
        RightThumbstickDown = 33554432, RightThumbstickRight = 67108864, RightThumbstickLeft = 134217728,
        LeftThumbstickUp = 268435456, LeftThumbstickDown = 536870912, LeftThumbstickRight = 1073741824,
    }

    public enum Keys
    {
        Back = 8, Tab = 9, Enter = 13, Escape = 27, PageDown = 34, End = 35, Left = 37, Up = 38, Right = 39, Down = 40,
        A = 65, D = 68, F = 70, S = 83,
    }

    public struct GamePadButtons
    {
        Buttons held;

        internal GamePadButtons(Buttons held) { this.held = held; }

        /// <summary>
        /// Only the shoulder buttons can be read here; XNA's GamePadButtons has a property for each
        /// button.
        /// </summary>
        public ButtonState LeftShoulder { get { return StandardInput.State(held, Buttons.LeftShoulder); } }
        public ButtonState RightShoulder { get { return StandardInput.State(held, Buttons.RightShoulder); } }
    }

    public struct GamePadDPad
    {
        Buttons held;

        internal GamePadDPad(Buttons held) { this.held = held; }

        public ButtonState Down { get { return StandardInput.State(held, Buttons.DPadDown); } }
        public ButtonState Left { get { return StandardInput.State(held, Buttons.DPadLeft); } }
        public ButtonState Right { get { return StandardInput.State(held, Buttons.DPadRight); } }
        public ButtonState Up { get { return StandardInput.State(held, Buttons.DPadUp); } }
    }

    public struct GamePadThumbSticks
    {
        Buttons held;

        internal GamePadThumbSticks(Buttons held) { this.held = held; }

        // A thumbstick token is full travel; up is +Y.
        public Vector2 Left
        {
            get
            {
                return new Vector2(Axis(Buttons.LeftThumbstickRight) - Axis(Buttons.LeftThumbstickLeft),
                    Axis(Buttons.LeftThumbstickUp) - Axis(Buttons.LeftThumbstickDown));
            }
        }

        float Axis(Buttons b) { return (held & b) != 0 ? 1 : 0; }
    }

    public struct GamePadState
    {
        Buttons held;
        bool connected;

        internal GamePadState(Buttons held) { this.held = held; connected = true; }

        public bool IsConnected { get { return connected; } }
        public GamePadButtons Buttons { get { return new GamePadButtons(held); } }
        public GamePadDPad DPad { get { return new GamePadDPad(held); } }
        public GamePadThumbSticks ThumbSticks { get { return new GamePadThumbSticks(held); } }

        public bool IsButtonDown(Buttons b) { return (held & b) == b; }
        public bool IsButtonUp(Buttons b) { return (held & b) != b; }
    }

    public struct KeyboardState
    {
        Keys[] keys;

        internal KeyboardState(Keys[] keys) { this.keys = keys; }

        public KeyState this[Keys key] { get { return IsKeyDown(key) ? KeyState.Down : KeyState.Up; } }

        public Keys[] GetPressedKeys() { return keys ?? new Keys[0]; }
        public bool IsKeyDown(Keys key) { return keys != null && Array.IndexOf(keys, key) >= 0; }
    }

    public static class GamePad
    {
        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            // A pad is connected only when its index is below the script's pads count, which is 1
            // until a pads line sets it. Its buttons are those named on the current frame's line,
            // because NextFrame clears them first. Holding a button therefore takes one line per
            // frame, unlike a real pad held down.
            return (int)playerIndex < StandardInput.pads ? new GamePadState(StandardInput.held[(int)playerIndex]) : new GamePadState();
        }
    }

    public static class Keyboard
    {
        public static KeyboardState GetState() { return new KeyboardState(StandardInput.keys.ToArray()); }
    }

    // The script on standard input. Game resets it when made and calls NextFrame before each Update.
    internal static class StandardInput
    {
        internal static int pads = 1;
        internal static Buttons[] held = new Buttons[4];
        internal static List<Keys> keys = new List<Keys>();
        static TextReader reader;
        static BlockingCollection<string> terminal_lines;
        static int wait;

        internal static void Reset()
        {
            reader = null;
            terminal_lines = null;
            wait = 0;
            pads = 1;
            Array.Clear(held);
            keys.Clear();
        }

        internal static ButtonState State(Buttons held, Buttons b) { return (held & b) != 0 ? ButtonState.Pressed : ButtonState.Released; }

        // Sets what this frame holds; false at the end of input. Comment and "pads" lines take no frame.
        internal static bool NextFrame()
        {
            Array.Clear(held);
            keys.Clear();
            if (wait > 0)
            {
                wait--;
                return true;
            }
            if (reader == null)
            {
                reader = Console.In;
                if (!Console.IsInputRedirected)
                    ReadTerminal();
            }
            for (;;)
            {
                string line;
                if (terminal_lines == null)
                    line = reader.ReadLine();
                // A terminal with no line ready: one idle frame, paced at 60 a second.
                else if (!terminal_lines.TryTake(out line, 1000 / 60) && !terminal_lines.IsCompleted)
                    return true;
                if (line == null)
                    return false;
                string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 0 && tokens[0].StartsWith("#"))
                    continue;
                if (tokens.Length == 2 && tokens[0] == "pads")
                {
                    pads = int.Parse(tokens[1]);
                    continue;
                }
                if (tokens.Length == 2 && tokens[0] == "wait")
                {
                    // wait N gives N frames with nothing held, this one included; wait 0 takes no
                    // frame.
                    wait = int.Parse(tokens[1]);
                    if (wait == 0)
                        continue;
                    wait--;
                    return true;
                }
                foreach (string token in tokens)
                    Press(token);
                return true;
            }
        }

        static void ReadTerminal()
        {
            TextReader r = reader;
            BlockingCollection<string> lines = terminal_lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = r.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        static void Press(string token)
        {
            Keys key;
            Buttons button;
            int pad = 0;
            string name = token;
            if (name.StartsWith("key:"))
            {
                if (Enum.TryParse(name.Substring(4), true, out key))
                    keys.Add(key);
                else
                    Console.Error.WriteLine("input: unknown key " + token);
                return;
            }
            // A digit prefix from 1 to 4 picks the pad, as 2:A for the second pad; a bare name
            // goes to the first pad. Unknown names only print a warning on standard error.
            if (name.Length > 2 && name[1] == ':' && name[0] >= '1' && name[0] <= '4')
            {
                pad = name[0] - '1';
                name = name.Substring(2);
            }
            if (Enum.TryParse(name, true, out button))
                held[pad] |= button;
            else
                Console.Error.WriteLine("input: unknown button " + token);
        }
    }
}
