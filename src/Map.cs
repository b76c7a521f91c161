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

    public void ReadFrom(BinaryReader r)
    {
      X = r.ReadInt32();
      Y = r.ReadInt32();
      Name = r.ReadString();
      MapName = r.ReadString();
      Icon = r.ReadString();
      UpgradeAttack = (AttackType) r.ReadByte();
      ArtefactInPort = r.ReadInt32();
      StaticGoodsPrices[0] = r.ReadByte();
      StaticGoodsPrices[1] = r.ReadByte();
      StaticGoodsPrices[2] = r.ReadByte();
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

      /// <summary>
      /// The menu's map size (small, medium, anything else is large) at medium difficulty.
      /// </summary>
      public void SetSize(string map_size)
      {
        Settings s = Global.Settings;
        MapWidth = map_size == "small" ? s.GeneratedMediumSmallMapWidth : map_size == "medium" ? s.GeneratedMediumMediumMapWidth : s.GeneratedMediumLargeMapWidth;
        MapHeight = map_size == "small" ? s.GeneratedMediumSmallMapHeight : map_size == "medium" ? s.GeneratedMediumMediumMapHeight : s.GeneratedMediumLargeMapHeight;
        UseWidthAndHeight = true;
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

    List<AiPlayerInit> ai_init;
    int next_start_position;
    // Layout and looks only; match events use match.Rnd.
    Random rnd = new Random();

    public void Create(AtGame game, CreateOptions co)
    {
      if (!co.UseWidthAndHeight)
        co.SetSize("medium");
      Width = co.MapWidth;
      Height = co.MapHeight;

      // Island templates in shuffled turn, each at a random place that keeps a tile of sea to
      // the map edge and to every other island.
      List<IslandTemplate> tl = game.islands.islands.OrderBy(i => rnd.Next()).ToList();
      for (int tries = 0; tries < 500 && Islands.Count < Width * Height / 60; tries++)
      {
        IslandTemplate it = tl[Islands.Count % tl.Count];
        int x = rnd.Next(1, Width - it.Mask.Width);
        int y = rnd.Next(1, Height - it.Mask.Height);
        if (!Islands.Any(i => x <= i.X + i.Mask.Width && i.X <= x + it.Mask.Width && y <= i.Y + i.Mask.Height && i.Y <= y + it.Mask.Height))
          AddIsland(it.CreateIsland(game, x, y));
      }
      foreach (Port p in Ports)
        p.UpgradeAttack = (AttackType)rnd.Next((int)AttackType.COUNT);
      // The three artefacts lie in three different ports.
      List<Port> pl = Ports.OrderBy(p => rnd.Next()).ToList();
      for (int i = 0; i < 3 && i < pl.Count; i++)
        pl[i].ArtefactInPort = i;

      // Each resource centre keeps IndependentResourceCenterShift tiles from those before it.
      MapPathPoint[] c = { TeaCenter, SpiceCenter, FruitCenter };
      for (int i = 0; i < c.Length; i++)
        for (int tries = 0; tries < 100; tries++)
        {
          c[i].x = rnd.Next(Width);
          c[i].y = rnd.Next(Height);
          if (c.Take(i).All(o => Distance(o.x, o.y, c[i].x, c[i].y) >= Global.Settings.IndependentResourceCenterShift))
            break;
        }
      AddGraphics(game);
    }

    public void CreateFromTemplate(AtGame game, string map_name)
    {
      MapTemplate t = game.maps_dictionary[map_name];
      Width = t.Width;
      Height = t.Height;
      foreach (MapTemplateIsland ti in t.Island)
      {
        Island island = game.islands_dictionary[ti.Name].CreateIsland(game, ti.X, ti.Y);
        // The template's Port entries go to the island's ports in order.
        for (int i = 0; i < island.Ports.Count && i < ti.Port.Count; i++)
          island.Ports[i].UpgradeAttack = (AttackType)Enum.Parse(typeof(AttackType), ti.Port[i].UpgradeAttack);
        AddIsland(island);
      }
      TeaCenter = new MapPathPoint(t.TeaResourceCenterX, t.TeaResourceCenterY);
      SpiceCenter = new MapPathPoint(t.SpiceResourceCenterX, t.SpiceResourceCenterY);
      FruitCenter = new MapPathPoint(t.FruitResourceCenterX, t.FruitResourceCenterY);
      foreach (MapTemplateArtefact a in t.Artefacts)
        Ports.Find(p => p.Name == a.Port).ArtefactInPort = a.Artefact;
      OverrideStartPositions = t.StartPositions;
      ai_init = t.AiInit;
      PickupMaxCount = t.PickupMaxCount;
      MonsterMaxCount = t.MonsterMaxCount;
      QuestMaxCount = t.QuestMaxCount;
      OverridePlayerMoney = t.OverridePlayerMoney;
      AddGraphics(game);
    }

    /// <summary>
    /// The template's match objects, signalled as match commands and flushed at once, so the
    /// ships and monsters added later find their tiles taken; a generated map adds nothing.
    /// </summary>
    public void CreateFromTemplateAfterInit(AtGame game, string map_name)
    {
      MapTemplate t;
      if (!game.maps_dictionary.TryGetValue(map_name, out t))
        return;
      match.Rnd = new Random(t.RandomSeed);
      foreach (MapTemplateWanderMonster w in t.WanderMonsters)
      {
        Monster m = TemplateMonster(game, w.Name, w.X, w.Y, w.Level);
        m.SetAI_Wander(w.AttackRadius, w.WanderTurns);
        match.SignalCommand(new CommandSpawnMonster(m));
      }
      foreach (MapTemplateGuardMonster g in t.GuardMonsters)
      {
        Monster m = TemplateMonster(game, g.Name, g.X, g.Y, g.Level);
        m.SetAI_Guard(g.GuardX, g.GuardY, g.GuardRadius, g.AttackRadius);
        match.SignalCommand(new CommandSpawnMonster(m));
      }
      foreach (MapTemplateQuestFight q in t.FightQuests)
        match.SignalCommand(new CommandFightQuest(match, Ports.Find(p => p.Name == q.TargetPort), q.Level));
      foreach (MapTemplateQuestExplore q in t.ExploreQuests)
        match.SignalCommand(new CommandExploreQuest(match, Ports.Find(p => p.Name == q.TargetPort)));
      foreach (MapTemplatePickup p in t.Pickups)
        match.SignalCommand(new CommandSpawnPickup(p.X, p.Y, p.Type));
      match.FlushLocalCommands();
    }

    // CreateMonster picks the cards; the template's Name gives the looks.
    Monster TemplateMonster(AtGame game, string name, int x, int y, int level)
    {
      Monster m = game.CreateMonster(x, y, level, level);
      MonsterDef md = game.MonsterDefinitions.All.Find(d => d.Name == name);
      m.Set(x, y, game.GetText(md.Name), md.Avatar, md.Icon, md.FightIcon);
      return m;
    }

    // Island templates give their ports relative to the island's corner.
    void AddIsland(Island island)
    {
      Islands.Add(island);
      foreach (Port p in island.Ports)
      {
        p.X += island.X;
        p.Y += island.Y;
        Ports.Add(p);
      }
    }

    void AddGraphics(AtGame game)
    {
      Decorations = new StainGenerator(game, this).Generate(game.DecorationDefinitions.All);
      Stains = new StainGenerator(game, this).Generate(game.StainDefinitions.All);
    }

    /// <summary>
    /// characters holds one entry per pad, -1 for none; each pad plays its own ship.
    /// </summary>
    public void AddHumanPlayers(int[] characters)
    {
      for (int i = 0; i < characters.Length; i++)
        if (characters[i] >= 0)
          AddShip(new HumanPlayer(Player.GetSignedInPlayerName((PlayerIndex)i), characters[i], PlayerColor(false, i), AtBaseGamePad.Pad((PlayerIndex)i)));
    }

    /// <summary>
    /// One ship per filled seat, all played in turn from the one pad.
    /// </summary>
    public void AddHotSeatHumanPlayers(PlayerIndex player_index, int[] characters)
    {
      for (int i = 0; i < characters.Length; i++)
        if (characters[i] >= 0)
          AddShip(new HumanPlayer(match.Game.CurrentSettings.GetPlayerName(i), characters[i], PlayerColor(false, i), AtBaseGamePad.Pad(player_index)));
    }

    /// <summary>
    /// One ship per gamer with the character picked in the lobby: the local gamer plays from pad pi,
    /// a remote one from the states its machine sends. Each gets the screen that sends it its ops,
    /// starting with the map, no target tiles and what it sees; the gamer's Tag holds the ship.
    /// </summary>
    public void AddNetworkHumanPlayers(PlayerIndex pi, NetworkSession ns, Dictionary<byte, byte> characters)
    {
      for (int i = 0; i < ns.AllGamers.Count; i++)
      {
        NetworkGamer g = ns.AllGamers[i];
        HumanPlayer hp = new HumanPlayer(g.Gamertag, characters[g.Id], PlayerColor(false, i), g.IsLocal ? AtBaseGamePad.Pad(pi) : new PlaybackGamepad(g));
        AddShip(hp);
        g.Tag = hp;
        hp.sscr = new ServerScreen(match.Game, hp);
        hp.sscr.InitMap();
        hp.sscr.SetTargetTiles();
        for (int y = 0; y < Height + 2; y++)
          for (int x = 0; x < Width + 2; x++)
            if (hp.VisibleBitmap[x, y])
              hp.sscr.AddVisibleTile(x, y, 0, 0);
      }
    }

    /// <summary>
    /// Computer players take the characters nobody has taken (any once all four are). A money of
    /// -1 gives the usual starting money, scaled by the template's AiInit entry if there is one.
    /// </summary>
    public void AddComputerPlayers(int count, int level, int money, int[] taken_characters)
    {
      List<int> taken = new List<int>(taken_characters);
      for (int i = 0; i < count; i++)
      {
        int ch = Enumerable.Range(0, 4).Where(c => !taken.Contains(c)).DefaultIfEmpty(i % 4).First();
        taken.Add(ch);
        string name = String.Format(match.Game.GetText("LobbyPlayerName"), new ValidHumanPlayers(match).Count() + 1);
        ComputerPlayer cp = new ComputerPlayer(name, ch, PlayerColor(true, i), level);
        if (money >= 0)
          cp.Money = money;
        else if (ai_init != null && i < ai_init.Count)
          cp.Money = (int)(cp.Money * ai_init[i].MoneyMultiplier);
        AddShip(cp);
      }
    }

    static Color PlayerColor(bool computer, int i)
    {
      Settings s = Global.Settings;
      Color[] c = computer
        ? new[] { s.ComputerPlayerColor0, s.ComputerPlayerColor1, s.ComputerPlayerColor2, s.ComputerPlayerColor3 }
        : new[] { s.HumanPlayerColor0, s.HumanPlayerColor1, s.HumanPlayerColor2, s.HumanPlayerColor3 };
      return c[i % 4];
    }

    /// <summary>
    /// Ships take the template's start positions in the order they are added, then free sea far
    /// from the other ships. The view (pixels) starts at the ship's tile.
    /// </summary>
    void AddShip(HumanPlayer hp)
    {
      if (OverrideStartPositions != null && next_start_position < OverrideStartPositions.Count)
      {
        hp.ShipX = OverrideStartPositions[next_start_position].X;
        hp.ShipY = OverrideStartPositions[next_start_position].Y;
      }
      else
        FreeSea(out hp.ShipX, out hp.ShipY, 50);
      next_start_position++;
      hp.CursorX = hp.ShipX;
      hp.CursorY = hp.ShipY;
      hp.ViewX = hp.ShipX * Match.TILE_SIZE;
      hp.ViewY = hp.ShipY * Match.TILE_SIZE;
      match.AddPlayer(hp);
    }

    // Open sea far from the ships, the best of the probes.
    void FreeSea(out int x, out int y, int probes)
    {
      match.FindFreePosition(out x, out y, match.Rnd, probes, (tx, ty, f) => f == TileAttributeFlags.Nothing, p => p is HumanPlayer);
    }

    public void AddMonsters(int count)
    {
      for (int i = 0; i < count; i++)
      {
        match.SignalCommand(new CommandSpawnMonster(AddMonster()));
        // Each monster stands on its tile before the next one looks for a free one.
        match.FlushLocalCommands();
      }
    }

    /// <summary>
    /// A new wandering monster, far from the human players, at the levels the match asks for; the
    /// caller spawns it.
    /// </summary>
    public Monster AddMonster()
    {
      int x, y, level_min, level_max;
      FreeSea(out x, out y, 20);
      match.GetAttackLevelsForNewMonster(out level_min, out level_max);
      Monster m = match.Game.CreateMonster(x, y, level_min, level_max);
      m.SetAI_Wander(2, 4);
      return m;
    }

    /// <summary>
    /// The final monster, far from the human players; it has no AI, so it waits where it is.
    /// </summary>
    public Monster AddFinalMonster()
    {
      int x, y;
      Settings s = Global.Settings;
      FreeSea(out x, out y, 50);
      Monster m = match.Game.CreateMonster(x, y, s.FinalMonsterAttackLevel, s.FinalMonsterAttackLevel, s.FinalMonsterAttackCount, true);
      if (s.FinalMonsterOneAttackWeaker)
        m.Attacks[0].level--;
      return m;
    }

    /// <summary>
    /// Port prices: a good costs 1 at its resource centre and more with distance, up to MaxPrice.
    /// </summary>
    public void ComputeStaticMapData(Match m)
    {
      MapPathPoint[] c = { TeaCenter, SpiceCenter, FruitCenter };
      foreach (Port p in Ports)
        for (int g = 0; g < (int)MatchGood.Count; g++)
          p.StaticGoodsPrices[g] = 1 + PriceByDistance(Distance(p.X, p.Y, c[g].x, c[g].y), Global.Settings.PriceRange, Global.Settings.MaxPrice - 1);
    }

    /// <summary>
    /// Up to one animation per TileAnimationsDensity tiles, each started on a random open sea tile
    /// and dropped TileAnimationsPause seconds after it ends; one starts per frame at most.
    /// </summary>
    public void TileAnimationsFrame(double t)
    {
      TileAnimations.RemoveAll(a => t > a.StartTime + a.Duration + Global.Settings.TileAnimationsPause);
      if (TileAnimations.Count >= Width * Height / Global.Settings.TileAnimationsDensity)
        return;
      TileAnimation ta = new TileAnimation(t);
      ta.X = rnd.Next(Width);
      ta.Y = rnd.Next(Height);
      if (match.TileAttributes[ta.X, ta.Y].Flags != TileAttributeFlags.Nothing)
        return;
      ta.SetAnimation(match.Game, "animated_dolphin");
      TileAnimations.Add(ta);
      foreach (HumanPlayer hp in new ValidHumanPlayers(match))
        if (hp.sscr != null)
          hp.sscr.AddTileAnimation(ta);
    }

    public int Distance(int x0, int y0, int x1, int y1)
    {
      return Math.Abs(x1 - x0) + Math.Abs(y1 - y0);
    }

    /// <summary>
    /// Rises linearly from 0 at distance 0 to max_price at price_range tiles and beyond.
    /// </summary>
    public int PriceByDistance(int distance, int price_range, int max_price)
    {
      return Math.Min(distance, price_range) * max_price / price_range;
    }

    /// <summary>
    /// Size, islands with their ports, decorations, stains and resource centres; ReadFrom reads
    /// them in the same order.
    /// </summary>
    public void WriteTo(BinaryWriter w)
    {
      w.Write(Width);
      w.Write(Height);
      w.Write(Islands.Count);
      foreach (Island i in Islands)
        i.WriteTo(w);
      foreach (List<GraphicObject> l in new[] { Decorations, Stains })
      {
        w.Write(l.Count);
        foreach (GraphicObject o in l)
          o.WriteTo(w);
      }
      foreach (MapPathPoint c in new[] { TeaCenter, SpiceCenter, FruitCenter })
        c.WriteTo(w);
    }

    public void ReadFrom(BinaryReader r)
    {
      Width = r.ReadInt32();
      Height = r.ReadInt32();
      for (int n = r.ReadInt32(); n > 0; n--)
      {
        Island island = new Island();
        island.ReadFrom(r);
        island.Ports.ForEach(p => p.Island = island);
        Islands.Add(island);
        Ports.AddRange(island.Ports);
      }
      foreach (List<GraphicObject> l in new[] { Decorations, Stains })
        for (int n = r.ReadInt32(); n > 0; n--)
        {
          GraphicObject o = new GraphicObject();
          o.ReadFrom(r);
          l.Add(o);
        }
      foreach (MapPathPoint c in new[] { TeaCenter, SpiceCenter, FruitCenter })
        c.ReadFrom(r);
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
