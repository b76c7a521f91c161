/*
 * Creates an XmlSerializer for a given type, built from the type alone.
 */
using System;
using System.Xml.Serialization;

namespace At
{
	public static class Helpers
	{
		public static XmlSerializer CreateXmlSerializer(Type t)
		{
			return new XmlSerializer(t);
		}
	}
}
