/*
 * XmlSerializer model of a Texts file: a root holding Text elements, each with ID, XBox and PC
 * attributes and its text body.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace At
{
	public class TextRec
	{
		[XmlAttribute("ID")]
		public string Name;

		[XmlAttribute("XBox")]
		public bool XBox;

		[XmlAttribute("PC")]
		public bool PC;

		[XmlText]
		public string Text;
	}

	[XmlRoot("Texts")]
	public class TextDB
	{
		[XmlElement("Text")]
		public List<TextRec> texts;
	}
}
