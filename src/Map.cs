using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using System.Xml.Serialization;
using System.IO;

namespace At
{
  [Serializable]
  public class MapPathPoint
  {
    public int x;
    public int y;

    /// <summary>
    /// int.MaxValue marks an unset point.
    /// </summary>
    public MapPathPoint()
    {
      x = int.MaxValue;
      y = int.MaxValue;
    }

    public MapPathPoint(int x, int y)
    {
      this.x = x;
      this.y = y;
    }

    /// <summary>
    /// Static and two-argument, so object.Equals is not overridden; both arguments must be
    /// non-null.
    /// </summary>
    public static bool Equals(MapPathPoint a, MapPathPoint b)
    {
      return (a.x == b.x) && (a.y == b.y);
    }
    


    public void WriteTo(BinaryWriter w)
    {
      w.Write(x);
      w.Write(y);
    }

    public void ReadFrom(BinaryReader r)
    {
      x = r.ReadInt32();
      y = r.ReadInt32();
    }

    



  }

  [Serializable]
  public class MapPath
  {
    public List<MapPathPoint> points;

    #region value retrieval

    public MapPath()
    {
      points = new List<MapPathPoint>();
    }

    public MapPath(MapPathPoint start)
      : this()
    {
      points.Add(start);
    }

    /// <summary>
    /// Keeps the first max_len points, dropping the rest.
    /// </summary>
    public void Trim(int max_len)
    {
      int l = points.Count;
      if (l > max_len)
      {
        points.RemoveRange(max_len, l - max_len);        
      }
    }

    public int GetLength()
    {
      return points.Count;
    }

    public MapPath Clone()
    {
      MapPath p = new MapPath();
      foreach (MapPathPoint pt in points)
      {
        p.points.Add(new MapPathPoint(pt.x, pt.y));
      }

      return p;
    }

    public MapPath CloneAndAddPoint(MapPathPoint pt)
    {
      MapPath p = Clone();
      p.points.Add(pt);
      return p;
    }

    public MapPathPoint GetLastPoint()
    {
      // Throws on an empty path.
      return points[points.Count - 1];
    }
    #endregion

    #region storage

    /// <summary>
    /// Packs the path backwards, two bits per step, four steps per byte, with the first step in the
    /// low bits. The first and last points are skipped: only the moves from points[Count-2] down to
    /// points[1] are written.
    /// </summary>
    public byte Encode(List<byte> output)
    {
      // encode ourselves
      byte len = 0;
      byte cur = 0;
      int shift = 0;
      const byte cRight = 0;
      const byte cLeft = 1;
      const byte cUp = 2;
      const byte cDown = 3;
      // Each step compares a point with the one after it. For example 5 points give 3 steps,
      // packed into a single byte.
      for (int i = points.Count - 2; i >= 1; i--)
      {
        // destination
        MapPathPoint pt = points[i];
        // start
        MapPathPoint last = points[i + 1];

        byte dir;
        if (last.y > pt.y)
        {
          dir = cDown;
        }
        else
        {
          if (last.y < pt.y)
          {
            dir = cUp;
          }
          else
          {
            if (last.x > pt.x)
            {
              dir = cRight;
            }
            else
            {
              dir = cLeft;
            }
          }
        }
        // encode direction
        cur |= (byte)(dir << shift);

        // After four steps the byte is full and is flushed.
        shift += 2;
        if (shift >= 8)
        {
          output.Add(cur);

          shift = 0;
          cur = 0;
        }

        // Returns the step count as a byte, so it wraps above 255 steps.
        len++;
      }

      // The partly filled last byte is always written; when the steps are a multiple of four this
      // adds a zero byte.
      output.Add(cur);
      return len;

    }


   

    #endregion


  }


  

  public class MapStartPosition
  {
    public int X;
    public int Y;
  }


  public class MapIslandPort
  {
    public string UpgradeAttack;
  }

  public class Island
  {
    public int X;
    public int Y;
    public string Name;
    public string Icon;

    public IslandMask Mask;

    public List<Port> Ports;

    /// <summary>
    /// Field order must match ReadFrom exactly, as the fields are written with no tags.
    /// </summary>
    public void WriteTo(BinaryWriter w)
    {
      w.Write(X);
      w.Write(Y);
      w.Write(Name);
      // BinaryWriter.Write(string) throws on null, so Name and Icon must be set.
      w.Write(Icon);
      Mask.WriteTo(w);
      // Ports are written without their Island link; ReadFrom leaves Port.Island null.
      w.Write(Ports.Count);
      foreach (Port p in Ports)
      {
        p.WriteTo(w);
      }

    }

    public void ReadFrom(BinaryReader r)
    {
      X = r.ReadInt32();
      Y = r.ReadInt32();
      Name = r.ReadString();
      Icon = r.ReadString();
      Mask = new IslandMask();
      Mask.ReadFrom(r);
      int count = r.ReadInt32();
      Ports = new List<Port>();
      for (int i = 0; i < count; i++)
      {
        Port p = new Port();
        p.ReadFrom(r);
        Ports.Add(p);
      }
    }
  }

  public class Port
  {
    public Island Island;
    public List<Quest> Quests;

    public int X;
    public int Y;
    public string Name;
    public string MapName;
    public string Icon;
    
    public AttackType UpgradeAttack;
    public int ArtefactInPort;

    public int[] StaticGoodsPrices = new[] { 1, 2, 3 };

    public Port()
    {
      ArtefactInPort = -1;
      Quests = new List<Quest>();
    }

    public int GetNumQuestsForPlayer(HumanPlayer hp)
    {
      // Counts quests this player has not accepted.
      return Quests.Count(q => (q.Accepted.All((pq) => pq.PlayerId != hp.Id)));
    }

    public void WriteTo(BinaryWriter w)
    {
      w.Write(X);
      w.Write(Y);
      w.Write(Name);
      w.Write(MapName);
      w.Write(Icon);
      // UpgradeAttack is written as one byte, so its values must fit in 0 to 255.
      w.Write((byte) UpgradeAttack);
      w.Write(ArtefactInPort);
      // Prices are written as bytes, so they must stay in 0 to 255 or they wrap.
      w.Write((byte)StaticGoodsPrices[0]);
      w.Write((byte)StaticGoodsPrices[1]);
      w.Write((byte)StaticGoodsPrices[2]);
    }

    public void ReadFrom(BinaryReader p)
    {
      X = p.ReadInt32();
      Y = p.ReadInt32();
      Name = p.ReadString();
      MapName = p.ReadString();
      Icon = p.ReadString();
      UpgradeAttack = (AttackType) p.ReadByte();
      ArtefactInPort = p.ReadInt32();
      StaticGoodsPrices[0] = p.ReadByte();
      StaticGoodsPrices[1] = p.ReadByte();
      StaticGoodsPrices[2] = p.ReadByte();
    }
  }




  /// <summary>
  /// The sea map of a match: size, islands and their ports, graphics and the rules for filling it.
  /// </summary>
  public class Map
  {
    public class CreateOptions
    {
      public int MapWidth;
      public int MapHeight;
      public bool UseWidthAndHeight;

      public void SetSize(string map_size)
      {
      }
    }

    public Match match;
    public int Width;
    public int Height;
    public List<Island> Islands = new List<Island>();
    public List<Port> Ports = new List<Port>();
    public List<GraphicObject> Decorations = new List<GraphicObject>();
    public List<GraphicObject> Stains = new List<GraphicObject>();
    public List<TileAnimation> TileAnimations = new List<TileAnimation>();
    public List<MapStartPosition> OverrideStartPositions;
    public MapPathPoint TeaCenter = new MapPathPoint();
    public MapPathPoint SpiceCenter = new MapPathPoint();
    public MapPathPoint FruitCenter = new MapPathPoint();
    public int PickupMaxCount = -1;
    public int MonsterMaxCount = -1;
    public int QuestMaxCount = -1;
    public int OverridePlayerMoney = -1;

    public void Create(AtGame game, CreateOptions co)
    {
    }

    public void CreateFromTemplate(AtGame game, string map_name)
    {
    }

    public void CreateFromTemplateAfterInit(AtGame game, string map_name)
    {
    }

    public void AddHumanPlayers(int[] characters)
    {
    }

    public void AddHotSeatHumanPlayers(PlayerIndex player_index, int[] characters)
    {
    }

    public void AddNetworkHumanPlayers(PlayerIndex pi, NetworkSession ns, Dictionary<byte, byte> characters)
    {
    }

    public void AddComputerPlayers(int count, int level, int money, int[] taken_characters)
    {
    }

    public void AddMonsters(int count)
    {
    }

    public Monster AddMonster()
    {
      return null;
    }

    public Monster AddFinalMonster()
    {
      return null;
    }

    public void ComputeStaticMapData(Match m)
    {
    }

    public void TileAnimationsFrame(double t)
    {
    }

    public int Distance(int x0, int y0, int x1, int y1)
    {
      return Math.Abs(x1 - x0) + Math.Abs(y1 - y0);
    }

    public int PriceByDistance(int distance, int price_range, int max_price)
    {
      return max_price;
    }

    public void WriteTo(BinaryWriter w)
    {
    }

    public void ReadFrom(BinaryReader r)
    {
    }
  }


  #region animation classes

  [Serializable]
  public class GraphicObject
  {
    public SpriteEffect Effect;
    public string Icon;
    public int X;
    public int Y;
    public int W; // target width (used if > 0)
    public int H; // target height (used if > 0)
    public Color Color;
    public float Rotation;

    public void WriteTo(BinaryWriter w)
    {
      w.Write((byte)Effect);
      w.Write(Icon);
      w.Write(X);
      w.Write(Y);
      w.Write(W);
      w.Write(H);
      w.Write(Color.PackedValue);
      w.Write(Rotation);

    }

    public void ReadFrom(BinaryReader r)
    {
      Effect = (SpriteEffect)r.ReadByte();
      Icon = r.ReadString();
      X = r.ReadInt32();
      Y = r.ReadInt32();
      W = r.ReadInt32();
      H = r.ReadInt32();
      Color.PackedValue = r.ReadUInt32();
      Rotation = r.ReadSingle();
    }
  }



  [Serializable]
  public class TileAnimation
  {
    public double StartTime;
    public double Duration;
    public double FrameDuration;
    public string Icon;
    public int X;
    public int Y;
    public int TileW;
    public int TileH;

    public TileAnimation(double t)
    {
      StartTime = t;
    }

    public void GetSubTile(double t, Icon icon, out int tx, out int ty)
    {
      // Frame index from elapsed time, held on the last frame once the animation runs out.
      int frame = (int)((t - StartTime) / FrameDuration);
      int cnt = icon.TextureTileH * icon.TextureTileW;
      frame = Math.Min(frame, cnt - 1);
    
      // Frames run row-major across the texture grid; for example frame 5 on a 4-wide grid gives
      // tx 1, ty 1.
      ty = frame / icon.TextureTileW;
      tx = frame - ty * icon.TextureTileW;

    }

    public void SetAnimation(AtGame g, string icon)
    {
      FrameDuration = 0.1;
      this.Icon = icon;
      Icon ic = g.GetIcon(this.Icon);
      // One frame per grid cell, each 0.1 seconds: a 4x2 grid lasts 0.8 seconds.
      this.Duration = FrameDuration * ic.TextureTileH * ic.TextureTileW;
    }
  }
  #endregion



}
