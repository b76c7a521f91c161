/*
 * Islands are read from an XML file into templates, each holding a tile mask, city icons and port
 * templates. CreateIsland makes a game Island at a given map corner, with one Port per port
 * template at the template's coordinates. Those coordinates stay relative to the corner until
 * Map's AddIsland adds it. IslandMask also writes and reads itself in binary, so an island can
 * travel with the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace At
{
  public class IconColor
  {
    public byte R;
    public byte G;
    public byte B;
    public byte A;
    public IconColor()
    {
      // Defaults to opaque white, so a template that leaves out its Color element gets icons drawn
      // untinted.
      R = G = B = A = 255;
    }

    public Microsoft.Xna.Framework.Graphics.Color ToColor()
    {
      return new Microsoft.Xna.Framework.Graphics.Color(R, G, B, A);
    }
  }

  [Serializable]
  public class ResourceState
  {
    public string Name;
    public float Amount;

    public ResourceState()
    {
    }

    public ResourceState(string name, float amount)
    {
      Name = name;
      Amount = amount;
    }
  }

  [Serializable]
  public class Resource
  {
    public string Name;
    public float Amount;
    public float Time;

    public Resource()
    {
    }

  }


  public class PortTemplate
  {
    public int X;
    public int Y;
    public string Icon;
    public string Name;
    [XmlElement("InitialResource")]
    public List<ResourceState> InitialResources;

    public IconColor Color;

     public PortTemplate()
    {
      Color = new IconColor();
    }    
  }

  [Serializable]
  public class IslandMask
  {
    public int Width;
    public int Height;
    public string Data; // yes string, use no spaces or linebreaks in xml file!
    
    public void WriteTo(BinaryWriter w)
    {
      w.Write(Width);
      w.Write(Height);
      w.Write(Data);
    }

    public void ReadFrom(BinaryReader r)
    {
      // Must read in the order WriteTo writes: width, height, then the data string.
      Width = r.ReadInt32();
      Height = r.ReadInt32();
      Data = r.ReadString();
    }
    public int NumberOfUsedTiles
    {
      get
      {
        // Counts every character other than '0'; for example, Data "0110" gives 2.
        return Data.Replace("0", "").Length;
      }
    }

    public bool IsUsed(int x, int y)
    {
      // One character per tile, row by row: for Width 4, tile (1,2) is Data[9]. Any character
      // other than '0' counts as used.
      char c = Data[y * Width + x];
      if (c == '0') return false;
      return true;
    }
  }

  public class IslandCityTemplate
  {
    public float X;
    public float Y;
    public string Icon;
    public IconColor Color;

    public IslandCityTemplate()
    {
      Color = new IconColor();
    }
  }

  public class IslandTemplate
  {
    [XmlAttribute("Name")]
    public string Name;
    public string Icon;
    public IslandMask Mask;

    [XmlElement("City")]
    public List<IslandCityTemplate> Cities;

    [XmlElement("Port")]
    public List<PortTemplate> Ports;

    public Island CreateIsland(AtGame game, int x, int y)
    {
      Island island = new Island();
      island.X = x;
      island.Y = y;
      island.Name = Name;
      island.Ports = new List<Port>();
      island.Mask = Mask;
      island.Icon = Icon;

      foreach (PortTemplate pt in Ports)
      {
        Port p = new Port();
        p.Island = island;
        p.Name = pt.Name;
        // Every occurrence of "Puerte " is removed from the name to make the map label.
        p.MapName = p.Name.Replace("Puerte ", "");
        p.Icon = pt.Icon;
        p.X = pt.X;
        p.Y = pt.Y;

        island.Ports.Add(p);

      }

      return island;
    }

  }

  [XmlRoot("Islands")]
  public class IslandTemplates
  {
    [XmlElement("Island")]
    public List<IslandTemplate> islands;

    public static IslandTemplates LoadFromXMLFile(string path)
    {
      XmlSerializer ser = Helpers.CreateXmlSerializer(typeof(IslandTemplates));

      using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
      {
        // Repeated Island elements sit directly under the Islands root, since the XmlElement
        // attribute gives the list no wrapper element.
        return ser.Deserialize(fs) as IslandTemplates;
      }
    }

  }
}
