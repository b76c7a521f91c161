using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace At
{
	/// <summary>
	/// Lookup of interface texts by ID, loaded from XML with button placeholders replaced by glyph
	/// characters.
	/// </summary>
	public class Texts
	{
		Dictionary<string, string> text_db;
		
		public bool IsValidId(string id)
		{
			return text_db.ContainsKey(id);
		}

		public string this[string id]
		{
			get
			{
				if (text_db.ContainsKey(id))
					return text_db[id];
				else
				{
					// Unknown IDs come back as "[id]" instead of throwing, so a missing text shows
					// up on screen.
					return "[" + id + "]";
				}
			}
		}

		/// <summary>
		/// Replace special chars used in button strings
		/// </summary>
		/// <param name="s">String</param>
		/// <param name="replace_dict">Replace dictionary - string is lowercase special char name without brackets</param>
		/// <returns>Full string with replaced special chars</returns>
		public string ReplaceSpecialChars(string s, Dictionary<string, string> replace_dict)
		{
			int search_start = 0;
			// Text between placeholders is copied through unchanged; each "[name]" is swapped for
			// its dictionary value.
			string output = "";

			while (true)
			{
				// search for opening bracket
				int ob = s.IndexOf('[', search_start);

				// not found
				if (ob == -1)
				{
					// end parsing and return string
					output += s.Substring(search_start);
					break;
				}

				// add string before opening bracket to output
				output += s.Substring(search_start, ob - search_start);

				// find closing bracket
				int cb = s.IndexOf(']', ob + 1);
				// An unclosed bracket returns the input untouched, discarding anything already
				// replaced.
				if (cb == -1)
				{
					Log.Out("ReplaceSpecialChars: matching ']' not found in '{0}', scope starts at {1}\n", s, ob);
					return s;
				}
				
				// set next search position to closing backet + 1
				search_start = cb + 1;

				// search dict for special char
				string sc = s.Substring(ob + 1, cb - ob - 1).ToLower();
				if (replace_dict.ContainsKey(sc))
				{
					string v = replace_dict[sc];
					output += v;
				}
				else
				{
					// Unknown placeholders are dropped from the output, brackets included, and
					// only logged.
					Log.Out("ReplaceSpecialChars: unknown special char '{0}'\n", sc);
				}
			}

			return output;
		}

		public void ReplaceSpecialChars()
		{
			Dictionary<string, string> sc = new Dictionary<string, string>();

			// Each readable button name maps to one private-use character, 0xF000 plus its index;
			// e.g. the third name becomes U+F002.
			for (int i = 0; i < ButtonStrings.ReadableStrings.Length; i++)
				sc.Add(ButtonStrings.ReadableStrings[i], ((char)(0xF000 + i)).ToString());

			Dictionary<string, string> dict = new Dictionary<string, string>();
			foreach (KeyValuePair<string, string> kvp in text_db)
				dict[kvp.Key] = ReplaceSpecialChars(kvp.Value, sc);

			// A new dictionary is built because entries cannot be reassigned while enumerating
			// text_db.
			text_db = dict;
		}

		public void ReadFromXMLFile(string path)
		{
			// On any failure text_db stays null, and later lookups then throw.
			text_db = null;

			XmlSerializer ser = Helpers.CreateXmlSerializer(typeof(TextDB));

			try
			{
				using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.DtdProcessing = DtdProcessing.Parse;
				settings.XmlResolver = null;
				using XmlReader xr = XmlReader.Create(fs, settings);
				TextDB db = ser.Deserialize(xr) as TextDB;

				// convert texts into dictionary
				text_db = new Dictionary<string, string>();
				foreach (TextRec r in db.texts)
				{
					// Entries flagged PC are skipped; a later duplicate ID overwrites an earlier
					// one.
					if (!r.PC)
						text_db[r.Name] = r.Text.Trim();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}
	}
}
