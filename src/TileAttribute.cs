namespace At
{
public struct TileAttribute { public TileAttributeFlags Flags; }

[System.Flags]
public enum TileAttributeFlags : byte
{
    Nothing = 0,
  Obstacle = 0x01, 
  Port = 0x02, // port
  Player = 0x04, // contains a player
    Pickup = 0x08,
  FinalMonster = 0x10,  // uncleared final monster place
  /// <summary>
  /// All covers the lower four flags only, so FinalMonster is not included.
  /// </summary>
  All = 0x0F, 
}
}
