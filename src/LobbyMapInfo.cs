using System.IO;

namespace At
{
	/// <summary>
	/// What the lobby host tells the clients about the match: the map and the computer player count.
	/// </summary>
	public class LobbyMapInfo
	{
		public string map_name = "";
		public byte ai_count;

		public void WriteTo(BinaryWriter w)
		{
			w.Write(map_name);
			w.Write(ai_count);
		}

		public void ReadFrom(BinaryReader r)
		{
			map_name = r.ReadString();
			ai_count = r.ReadByte();
		}
	}
}
