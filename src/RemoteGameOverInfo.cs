/*
 * Holds a match result in plain fields that a BinaryWriter can send and a BinaryReader can
 * rebuild. The ServerScreen constructor fills the winner data and up to 8 human players in the
 * order GetWealthSortedHumanPlayers returns; Write and Read must keep the same field order.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace At {
	// used to serialize GameOverInfo in a network-viable format

	public class RemoteGameOverInfo {
		public bool Victory;
		public string WinnerIcon;
		public string WinnerName;
		public int Turns; // how many turns were played
		public byte PlayerCount;
		public string[] PlayerMapIcon = new string[8];
		public string[] PlayerMapIconMask = new string[8];
		public uint[] PlayerMapIconMaskColor = new uint[8];
		public string[] PlayerName = new string[8];
		public int[] PlayerWealth = new int[8];
		public byte[] PlayerArtefacts = new byte[8];

		public RemoteGameOverInfo() {
		}
		public RemoteGameOverInfo(ServerScreen sscr, uint winner_id) {
			Player pl = sscr.game.match.GetPlayerById(winner_id);
			// Victory is set when the winner is this screen's own human player.
			Victory = pl == sscr.human_player;
			WinnerIcon = pl.Icon;
			Turns = sscr.game.match.Turn;
			WinnerName = pl.Name;
			PlayerCount = 0;
			List<HumanPlayer> humans = sscr.game.match.GetWealthSortedHumanPlayers();

			int max = 8;
			int i=0;
			foreach (HumanPlayer hp in humans) {
				if (i >= max) break;
				PlayerMapIcon[PlayerCount] = hp.MapIcon;
				PlayerMapIconMask[PlayerCount] = hp.MapIconMask;
				PlayerMapIconMaskColor[PlayerCount] = hp.MapIconMaskColor.PackedValue;
				PlayerName[PlayerCount] = hp.Name;
				PlayerWealth[PlayerCount] = hp.Wealth;
				// The cast keeps only the low 8 bits of ArtefactMask.
				PlayerArtefacts[PlayerCount] = (byte)hp.ArtefactMask;
				PlayerCount++;
				i++;
			}
		}
		public void Write(BinaryWriter w) {
			w.Write(Victory);
			// BinaryWriter prefixes each string with its length and throws on null, so every icon
			// and name string written here must be set.
			w.Write(WinnerIcon);
			w.Write(WinnerName);
			w.Write(Turns);
			w.Write(PlayerCount);
			for (byte i=0; i<PlayerCount; i++) {
				w.Write(PlayerMapIcon[i]);
				w.Write(PlayerMapIconMask[i]);
				w.Write(PlayerMapIconMaskColor[i]);
				w.Write(PlayerName[i]);
				w.Write(PlayerWealth[i]);
				w.Write(PlayerArtefacts[i]);
			}
		}
		public void Read(BinaryReader r) {
			Victory = r.ReadBoolean();
			WinnerIcon = r.ReadString();
			WinnerName = r.ReadString();
			Turns = r.ReadInt32();
			byte count = r.ReadByte();
			// capacity is the shortest of the six arrays, 8 as constructed. Every entry up to
			// count is still read so the stream stays aligned: count 10 consumes ten entries,
			// keeps eight and sets PlayerCount to 8.
			int capacity = System.Math.Min(System.Math.Min(System.Math.Min(PlayerMapIcon.Length, PlayerMapIconMask.Length), System.Math.Min(PlayerMapIconMaskColor.Length, PlayerName.Length)), System.Math.Min(PlayerWealth.Length, PlayerArtefacts.Length));
			for (byte i=0; i<count; i++) {
				string map_icon = r.ReadString();
				string map_icon_mask = r.ReadString();
				uint map_icon_mask_color = r.ReadUInt32();
				string name = r.ReadString();
				int wealth = r.ReadInt32();
				byte artefacts = r.ReadByte();
				if (i >= capacity) continue; // entries beyond the arrays are read and dropped
				PlayerMapIcon[i] = map_icon;
				PlayerMapIconMask[i] = map_icon_mask;
				PlayerMapIconMaskColor[i] = map_icon_mask_color;
				PlayerName[i] = name;
				PlayerWealth[i] = wealth;
				PlayerArtefacts[i] = artefacts;
			}
			PlayerCount = (byte)System.Math.Min(count, capacity);
		}
	}
}
