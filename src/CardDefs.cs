/*
 * Two data classes filled by XmlSerializer, a card and a monster definition, each named by a Name
 * XML attribute.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace At
{
	public class CardDef
	{
		[XmlAttribute("Name")]
		public string Name;

		public string Icon;
		public string Sound;
		public AttackType Type;

		public CardDef()
		{
		}
	}

	public class MonsterDef
	{
		[XmlAttribute("Name")]
		public string Name;
		public string Avatar;
		public string Icon;
		public string FightIcon;
		public int MinLevel;
		public int MaxLevel;
		/// <summary>
		/// Repeated Card elements sit unwrapped inside the monster element, one string each.
		/// </summary>
		[XmlElement("Card")]
		public List<string> Cards;

		public MonsterDef()
		{
		}
	}
}
