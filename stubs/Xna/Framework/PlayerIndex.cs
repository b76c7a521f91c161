// Stand-in for the XNA Framework 3.1 (the README lists its parts): the pad numbers.
namespace Microsoft.Xna.Framework
{
    public enum PlayerIndex
    {
        One,
        Two,
        Three,
        Four,
    }
}
