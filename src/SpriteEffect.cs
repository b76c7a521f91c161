/*
 * A byte-sized list of drawing effects a sprite can use.
 */
namespace At
{
  public enum SpriteEffect : byte { 
    Normal,
    NormalClipped,
    NormalText,
    Overlay, 
    Darken, 
    Multiply, 
    HardLight, 

    Saturate,
    BlurSaturate,
    VanishCard,
    MinimapTile
  };
}
