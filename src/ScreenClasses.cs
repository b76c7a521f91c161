/*
 * Describes screen layouts read from XML: each region places its four edges inside a parent
 * rectangle, each edge through its own reference mode in ScreenCoordMath.ComputeCoord. A region
 * naming a ParentRegion is placed inside that region's rectangle, which is found through
 * Screen.RegionDict and computed recursively first. Screen.LoadFromXMLFile deserializes one
 * screen, drops entries meant for other platforms and then fills RegionDict, which the serializer
 * ignores. Screens.LoadFromXMLFile indexes a list of screens, for Region entries only.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace At
{
    public class ScreenCoordMath
    {
        /// <summary>
        /// Places a value on one axis of [cmin, cmax]: with cmin 100, cmax 300 and cvalue 25, Min
        /// gives 125, Max 275, MinRel 150, MaxRel 250, Center 225 and CenterRel 250. The Rel modes
        /// read cvalue as a percent of the span; an unlisted mode returns cmin.
        /// </summary>
        public static float ComputeCoord(float cmin, float cmax, float cvalue, ScreenIconRef r)
        {
            float value = cmin;

            switch (r)
            {
                case ScreenIconRef.Min:
                    value = cmin + cvalue;
                    break;

                case ScreenIconRef.Max:
                    value = cmax - cvalue;
                    break;

                case ScreenIconRef.MinRel:
                    value = cmin + (cmax - cmin) * (cvalue * 0.01f);
                    break;

                case ScreenIconRef.MaxRel:
                    value = cmax - (cmax - cmin) * (cvalue * 0.01f);
                    break;

                case ScreenIconRef.Center:
                    value = cmin + (cmax - cmin) * 0.5f + cvalue;
                    break;

                case ScreenIconRef.CenterRel:
                    value = cmin + (cmax - cmin) * (0.5f + (cvalue * 0.01f));
                    break;
            }

            return value;
        }
    }

    public class BaseRegion
    {
        [XmlAttribute("Condition")]
        public string Condition;
        /// <summary>
        /// Entries whose value is non-empty and not "xbox" are removed by Screen.LoadFromXMLFile.
        /// </summary>
        [XmlAttribute("Platform")]
        public string Platform;
        public float X1;
        public float X2;
        public ScreenIconRef X1Ref;
        public ScreenIconRef X2Ref;
        public float Y1;
        public float Y2;
        public ScreenIconRef Y1Ref;
        public ScreenIconRef Y2Ref;
        /// <summary>
        /// Name of a region in the same screen whose rectangle replaces the parent passed to
        /// GetRectangle.
        /// </summary>
        public string ParentRegion;


        /// <summary>
        /// The defaults span 0 to 100 percent on both axes, so an unconfigured region fills its
        /// parent.
        /// </summary>
        public BaseRegion()
        {
            Platform = "";
            X1 = 0;
            X1Ref = ScreenIconRef.MinRel;
            X2 = 100;
            X2Ref = ScreenIconRef.MinRel;
            Y1 = 0;
            Y1Ref = ScreenIconRef.MinRel;
            Y2 = 100;
            Y2Ref = ScreenIconRef.MinRel;
        }


        public FRectangle GetRectangle(Microsoft.Xna.Framework.Vector2 parent_pos, Microsoft.Xna.Framework.Vector2 parent_size, Screen scr)
        {
            // The parent region gets the original parent rectangle, so nested chains resolve from
            // the outermost region inward.
            if (!string.IsNullOrEmpty(ParentRegion))
            {
                BaseRegion pr = scr.GetRegion(ParentRegion);
                FRectangle pfr = pr.GetRectangle(parent_pos, parent_size, scr);
                parent_pos = new Microsoft.Xna.Framework.Vector2(pfr.X, pfr.Y);
                parent_size = new Microsoft.Xna.Framework.Vector2(pfr.Width, pfr.Height);
            }

            float x1 = ScreenCoordMath.ComputeCoord(parent_pos.X, parent_pos.X + parent_size.X, X1, X1Ref);
            float x2 = ScreenCoordMath.ComputeCoord(parent_pos.X, parent_pos.X + parent_size.X, X2, X2Ref);

            float y1 = ScreenCoordMath.ComputeCoord(parent_pos.Y, parent_pos.Y + parent_size.Y, Y1, Y1Ref);
            float y2 = ScreenCoordMath.ComputeCoord(parent_pos.Y, parent_pos.Y + parent_size.Y, Y2, Y2Ref);

            // Width and height are the distances between the computed edges: a parent spanning 0
            // to 800 with X1 at 10 MinRel and X2 at 10 MaxRel gives x 80 and width 640.
            return new FRectangle(x1, y1, x2 - x1, y2 - y1);
        }
    }



    public class ScreenIcon : BaseRegion
    {
        [XmlElement("Name")]
        public string IconName;
        /// <summary>
        /// When set, the icon is also registered in RegionDict under this name.
        /// </summary>
        [XmlAttribute("RegionName")]
        public string RegionName;


        public ScreenIcon()
        {
            IconName = "default";
        }
    }

    public class Region : BaseRegion
    {
        [XmlAttribute("Name")]
        public string Name;
        [XmlAttribute("ShowFrame")]
        public bool ShowFrame;

        public Region()
        {
            ShowFrame = false;
        }
    }

    public class TextRegion : Region
    {
        [XmlAttribute("Id")]
        public string Id;
        public AlignFlags Align1;
        public AlignFlags Align2;
        public AlignFlags Align3;
        public TextColor Color;

        public float Scale;

        public int ShadowX;
        public int ShadowY;

        public int Font;

        public TextRegion()
        {
            // Text is centered on both axes by default, with a shadow offset of 2 on each axis,
            // unit scale and font index 0.
            Align1 = AlignFlags.HCenter;
            Align2 = AlignFlags.VCenter;
            Align3 = AlignFlags.None;
            Color = TextColor.Normal;
            ShadowX = 2;
            ShadowY = 2;
            Scale = 1f;
            Font = 0;
        }
    }

    public class Screen
    {
        [XmlAttribute("Name")]
        public string Name;
        [XmlElement("EraseColor")]
        public Microsoft.Xna.Framework.Graphics.Color EraseColor;
        [XmlElement("Icon")]
        public List<ScreenIcon> IconList;
        [XmlElement("Region")]
        public List<Region> RegionList;
        [XmlElement("Text")]
        public List<TextRegion> TextRegionList;
        /// <summary>
        /// Not serialized; the load methods rebuild it after deserialization, so a Screen built any
        /// other way starts with it empty.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, BaseRegion> RegionDict;


        public BaseRegion GetRegion(string name)
        {
            // A missing name returns null instead of throwing.
            if (!RegionDict.ContainsKey(name))
                return null;
            else
                return RegionDict[name];
        }
    
        public Screen()
        {
            EraseColor = new Microsoft.Xna.Framework.Graphics.Color(0, 0, 0, 0);
            RegionDict = new Dictionary<string,BaseRegion>();
            TextRegionList = new List<TextRegion>();
            RegionList = new List<Region>();
            IconList = new List<ScreenIcon>();
        }


        /// <summary>
        /// Returns true to drop an entry: "pc" is dropped, while "xbox", empty and null are kept.
        /// </summary>
        public static bool RemoveByPlatform(string platform)
        {
            if (string.IsNullOrEmpty(platform))
                return false;

            if (platform == "xbox")
                return false;

            return true;
        }

        public static Screen LoadFromXMLFile(string path)
        {
            Log.Out("Screen.LoadFromXMLFile: " + path + "\n");

            XmlSerializer s = Helpers.CreateXmlSerializer(typeof(Screen));
            using System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            // The using declaration keeps the file open until the method returns.
            Screen return_value = (s.Deserialize(fs) as Screen);

            // Filtering comes before indexing, so dropped entries never reach RegionDict.
            return_value.RegionList.RemoveAll(r => { return RemoveByPlatform(r.Platform); });
            return_value.TextRegionList.RemoveAll(r => { return RemoveByPlatform(r.Platform); } );
            return_value.IconList.RemoveAll(r => { return RemoveByPlatform(r.Platform); });


            foreach (Region r in return_value.RegionList)
            {
                return_value.RegionDict[r.Name] = r;
            }

            // Later entries overwrite earlier ones of the same name: text regions replace plain
            // regions, and icons replace both.
            foreach (TextRegion r in return_value.TextRegionList)
            {
                if (r.Name != null)
                    return_value.RegionDict[r.Name] = r;
            }

            foreach (ScreenIcon r in return_value.IconList)
            {
                if (r.RegionName != null)
                    return_value.RegionDict[r.RegionName] = r;
            }

            return return_value;
        }
    }

    [XmlRoot("Screens")]
    public class Screens
    {
        [XmlElement("Screen")]
        public List<Screen> ScreenList;


        public static Screens LoadFromXMLFile(string path)
        {
            XmlSerializer s = Helpers.CreateXmlSerializer(typeof(Screens));
            using System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            Screens return_value = (s.Deserialize(fs) as Screens);

            foreach (Screen scr in return_value.ScreenList)
            {
                foreach (Region r in scr.RegionList)
                {
                    // Only RegionList is indexed and there is no platform filtering, unlike
                    // Screen.LoadFromXMLFile.
                    scr.RegionDict[r.Name] = r;
                }
            }

            return return_value;
        }
    }
}
