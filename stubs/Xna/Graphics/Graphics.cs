// Stand-in for the XNA Framework 3.1 (the README lists its parts): graphics that accept the game's
// calls and draw nothing; the display is 1280x720.
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum PrimitiveType { TriangleList = 4 }
    public enum RenderTargetUsage { PreserveContents = 1 }
    public enum SaveStateMode { }
    public enum SpriteBlendMode { None }
    public enum SurfaceFormat { Color = 1 }
    public enum VertexElementFormat { Vector2 = 1, Color = 4 }
    public enum VertexElementMethod { Default }
    public enum VertexElementUsage { Position = 0, TextureCoordinate = 5, Color = 10 }

    public class DisplayMode
    {
        internal DisplayMode() { }

        public int Width { get { return 1280; } }
        public int Height { get { return 720; } }
    }

    public class GraphicsAdapter
    {
        internal GraphicsAdapter() { }

        public static GraphicsAdapter DefaultAdapter { get; } = new GraphicsAdapter();
        public DisplayMode CurrentDisplayMode { get; } = new DisplayMode();
    }

    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class DepthStencilBuffer
    {
        internal DepthStencilBuffer() { }
    }

    public struct VertexElement
    {
        public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod,
            VertexElementUsage elementUsage, byte usageIndex) { }
    }

    public class GraphicsDevice
    {
        internal int back_buffer_width = 800, back_buffer_height = 600;
        RenderTarget render_target;

        internal GraphicsDevice() { SetRenderTarget(0, null); }

        public DepthStencilBuffer DepthStencilBuffer { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public Viewport Viewport { get; set; }

        public RenderTarget GetRenderTarget(int renderTargetIndex) { return render_target; }

        // As in XNA, setting a target (null: the back buffer) resets the viewport to its size.
        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget)
        {
            render_target = renderTarget;
            Viewport = renderTarget == null ? new Viewport { Width = back_buffer_width, Height = back_buffer_height }
                : new Viewport { Width = renderTarget.Width, Height = renderTarget.Height };
        }

        public void Clear(Color color) { }

        /// <summary>
        /// Draws nothing here, whatever the arguments.
        /// </summary>
        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices,
            short[] indexData, int indexOffset, int primitiveCount) { }
    }

    public abstract class GraphicsResource
    {
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Only sets the flag; no device memory is freed here.
        /// </summary>
        public void Dispose() { IsDisposed = true; }
    }

    public abstract class Texture : GraphicsResource { }

    public class Texture2D : Texture
    {
        internal Texture2D(int width, int height) { Width = width; Height = height; }

        public int Width { get; }
        public int Height { get; }
    }

    public abstract class RenderTarget : GraphicsResource
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }

    public class RenderTarget2D : RenderTarget
    {
        Texture2D texture;

        public RenderTarget2D(GraphicsDevice gd, int width, int height, int numberLevels, SurfaceFormat format)
        {
            Width = width;
            Height = height;
        }

        public RenderTarget2D(GraphicsDevice gd, int width, int height, int numberLevels, SurfaceFormat format, RenderTargetUsage usage)
            : this(gd, width, height, numberLevels, format) { }

        /// <summary>
        /// Gives one blank texture of the target's size, the same object on each call; in XNA it
        /// holds what was drawn to the target.
        /// </summary>
        public Texture2D GetTexture() { return texture ?? (texture = new Texture2D(Width, Height)); }
    }

    public class VertexDeclaration : GraphicsResource
    {
        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements) { }
    }

    public class SpriteBatch : GraphicsResource
    {
        public SpriteBatch(GraphicsDevice graphicsDevice) { }

        public void Begin() { }
        public void Begin(SpriteBlendMode blendMode) { }
        /// <summary>
        /// Accepts a call made outside Begin and End, where XNA throws.
        /// </summary>
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) { }
        public void End() { }
    }

    public class EffectParameter
    {
        internal EffectParameter() { }

        public void SetValue(Texture t) { }
        public void SetValue(Vector4 v) { }
    }

    public class EffectParameterCollection
    {
        internal EffectParameterCollection() { }

        /// <summary>
        /// Any name gives a fresh parameter that keeps nothing, whereas XNA gives null for a name
        /// the effect does not have.
        /// </summary>
        public EffectParameter this[string name] { get { return new EffectParameter(); } }
    }

    public class EffectPass
    {
        internal EffectPass() { }

        public void Begin() { }
        public void End() { }
    }

    public class EffectPassCollection
    {
        internal EffectPassCollection() { }

        /// <summary>
        /// Always one pass, whatever the effect.
        /// </summary>
        public IEnumerator<EffectPass> GetEnumerator() { yield return new EffectPass(); }
    }

    public class EffectTechnique
    {
        internal EffectTechnique() { }

        public EffectPassCollection Passes { get; } = new EffectPassCollection();
    }

    public class EffectTechniqueCollection
    {
        internal EffectTechniqueCollection() { }

        public EffectTechnique this[int i] { get { return new EffectTechnique(); } }
    }

    public class Effect : GraphicsResource
    {
        internal Effect() { CurrentTechnique = Techniques[0]; }

        public EffectParameterCollection Parameters { get; } = new EffectParameterCollection();
        public EffectTechniqueCollection Techniques { get; } = new EffectTechniqueCollection();
        public EffectTechnique CurrentTechnique { get; set; }

        public void Begin(SaveStateMode saveStateMode) { }
        public void End() { }
    }
}
