// Stand-in for the XNA Framework 3.1 (the README lists its parts): the game loop, with a fixed
// 1/60 s a frame and one line of standard input a frame (Input/Input.cs).
using System;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    public interface IGameComponent { }

    public class GameComponentCollection : Collection<IGameComponent> { }

    public class GameTime
    {
        public GameTime() { }

        internal GameTime(long frame)
        {
            // Real time here is counted from frames, not read from a clock as in XNA: frame 3
            // gives a total of 0.05 s and an elapsed 1/60 s, however long the frame took.
            TotalRealTime = At(frame);
            ElapsedRealTime = TotalRealTime - At(frame - 1);
        }

        static TimeSpan At(long frame) { return TimeSpan.FromTicks(frame * TimeSpan.TicksPerSecond / 60); }

        public TimeSpan ElapsedRealTime { get; private set; }
        public TimeSpan TotalRealTime { get; private set; }
    }

    public class Game : IDisposable
    {
        internal GraphicsDevice graphics_device;
        bool exit_requested;

        public Game()
        {
            Content = new ContentManager();
            StandardInput.Reset();
        }

        public ContentManager Content { get; set; }
        public GameComponentCollection Components { get; } = new GameComponentCollection();
        public GraphicsDevice GraphicsDevice { get { return graphics_device; } }
        public bool IsFixedTimeStep { get; set; }
        public bool IsMouseVisible { get; set; }

        public void Run()
        {
            Initialize();
            for (long frame = 1; !exit_requested; frame++)
            {
                // The end of standard input closes the game, as a player closing the window.
                if (!StandardInput.NextFrame())
                {
                    Exit();
                    break;
                }
                GameTime time = new GameTime(frame);
                Update(time);
                if (!exit_requested)
                    Draw(time);
            }
            UnloadContent();
        }

        public void Exit() { exit_requested = true; }

        public void Dispose() { }

        /// <summary>
        /// Components are neither initialized nor updated here, unlike XNA, whose Game runs them.
        /// </summary>
        protected virtual void Initialize() { LoadContent(); }
        protected virtual void LoadContent() { }
        protected virtual void UnloadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }
    }

    public class GraphicsDeviceManager
    {
        GraphicsDevice device = new GraphicsDevice();

        public GraphicsDeviceManager(Game game) { game.graphics_device = device; }

        public bool IsFullScreen { get; set; }
        public bool SynchronizeWithVerticalRetrace { get; set; }

        public int PreferredBackBufferWidth
        {
            get { return device.back_buffer_width; }
            set { device.back_buffer_width = value; device.SetRenderTarget(0, null); }
        }

        public int PreferredBackBufferHeight
        {
            get { return device.back_buffer_height; }
            set { device.back_buffer_height = value; device.SetRenderTarget(0, null); }
        }
    }
}
