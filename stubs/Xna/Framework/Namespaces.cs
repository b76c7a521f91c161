// Stand-in for the XNA Framework 3.1 (the README lists its parts): Media and Storage, which the
// game imports and does not use; a namespace needs a type to exist in the assembly.
namespace Microsoft.Xna.Framework.Media { static class Unused { } }
namespace Microsoft.Xna.Framework.Storage { static class Unused { } }
