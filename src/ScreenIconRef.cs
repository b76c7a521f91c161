/*
 * Anchor references for placing screen icons: minimum, maximum or center, each also in a relative
 * form.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace At
{
  public enum ScreenIconRef
  {
    Min = 0,
    Max = 1,
    Center = 2,

    MinRel = 3,
    MaxRel = 4,
    CenterRel = 5
  };
}
