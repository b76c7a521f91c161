/*
 * Describes playable maps read from an XML file by XmlSerializer: a Maps root holds Map entries,
 * each with its size, islands with their ports, start positions, resource centres, a random seed,
 * AI settings and lists of artefacts, wandering and guarding monsters, quests and pickups.
 * AiPlayerInit alone also writes and reads itself in binary form.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace At
{
	public class MapTemplateIsland
	{
		public string Name;
		public int X;
		public int Y;
		/// <summary>
		/// Repeated Port elements sit directly inside the Island element, with no wrapping list
		/// element.
		/// </summary>
		[XmlElement("Port")]
		public List<MapIslandPort> Port;
	}

	public class MapTemplateArtefact
	{
		public string Port;
		public int Artefact;
	}

	public class AiPlayerInit {
		public float MoneyMultiplier;

        public AiPlayerInit()
        {
            // XmlSerializer runs this constructor before reading, so an AiInit element without
            // MoneyMultiplier keeps the value 1.
            MoneyMultiplier = 1;
        }

		/// <summary>
		/// Writes one 4-byte float; ReadFrom reads it back, so the two must stay matched in field
		/// order.
		/// </summary>
		public void WriteTo(BinaryWriter w) {
			w.Write(MoneyMultiplier);
		}

		public void ReadFrom(BinaryReader r) {
			MoneyMultiplier = r.ReadSingle();
		}
	}

	public class MapTemplate
	{
		[XmlAttribute("Name")]
		public string Name;

		public string Size;
		public int Width;
		public int Height;

		[XmlElement("AiInit")]
		public List<AiPlayerInit> AiInit;

		[XmlElement("StartPosition")]
		public List<MapStartPosition> StartPositions;

		[XmlElement("Island")]
		public List<MapTemplateIsland> Island;

		public int FruitResourceCenterX;
		public int FruitResourceCenterY;
		public int TeaResourceCenterX;
		public int TeaResourceCenterY;
		public int SpiceResourceCenterX;
		public int SpiceResourceCenterY;
		public int RandomSeed;

		[XmlElement("Artefact")]
		public List<MapTemplateArtefact> Artefacts;

		[XmlElement("WanderMonster")]
		public List<MapTemplateWanderMonster> WanderMonsters;

		[XmlElement("GuardMonster")]
		public List<MapTemplateGuardMonster> GuardMonsters;

		[XmlElement("FightQuest")]
		public List<MapTemplateQuestFight> FightQuests;

		[XmlElement("ExploreQuest")]
		public List<MapTemplateQuestExplore> ExploreQuests;

		[XmlElement("Pickup")]
		public List<MapTemplatePickup> Pickups;

		/// <summary>
		/// Each of these stays -1 when the map's XML has no element for it.
		/// </summary>
		public int PickupMaxCount = -1;
		public int MonsterMaxCount = -1;
		public int QuestMaxCount = -1;
		public int OverridePlayerMoney = -1;

		public MapTemplate()
		{
			// Made here so these six lists are empty rather than null for a map with none of their
			// elements, unlike AiInit, StartPositions and Island, which get no list here.
			Artefacts = new List<MapTemplateArtefact>();
			WanderMonsters = new List<MapTemplateWanderMonster>();
			GuardMonsters = new List<MapTemplateGuardMonster>();
			FightQuests = new List<MapTemplateQuestFight>();
			ExploreQuests = new List<MapTemplateQuestExplore>();
			Pickups = new List<MapTemplatePickup>();
		}
	}

	public class MapTemplatePickup
	{
		public int X;
		public int Y;
		public Pickup.Type Type;
	}

	public class MapTemplateWanderMonster
	{
		public string Name;
		public int X;
		public int Y;
		public int Level;
		public int AttackRadius;
		public int WanderTurns;
	}

	public class MapTemplateGuardMonster
	{
		public string Name;
		public int X;
		public int Y;
		public int Level;
		public int AttackRadius;
		public int GuardX;
		public int GuardY;
		public int GuardRadius;
	}

	public class MapTemplateQuestFight
	{
		public int Level;
		public string TargetPort;
	}

	public class MapTemplateQuestExplore
	{
		public int Level;
		public string TargetPort;
	}

	[XmlRoot("Maps")]
	public class MapTemplates
	{
		[XmlElement("Map")]
		public List<MapTemplate> Map;

		/// <summary>
		/// Opens the file read-only and disposes both stream and reader on return; a missing file
		/// or malformed XML throws to the caller, and the as cast returns null if the root is not a
		/// MapTemplates.
		/// </summary>
		public static MapTemplates LoadFromXMLFile(string path) {
            XmlSerializer s = Helpers.CreateXmlSerializer(typeof(MapTemplates));
			using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
			using XmlReader reader = XmlReader.Create(stream);
			return s.Deserialize(reader) as MapTemplates;
		}
	}
}
