/*
 * Serializes game-state changes for one human player into framed operations in the inherited
 * buffer, and SendTo drains that buffer to a network gamer reliably and in order. Each public
 * method appends one frame: begin marker, op code, data, end marker. Frames accumulate until the
 * next SendTo, and the receiver must read each field in the same order and type. SetCurrentPlayer,
 * PlayerInFight and PlayerInPort remember what they last sent and write only on change, so they
 * can be polled every update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace At
{
	public class ServerScreen : BaseServerScreen
	{
		/// <summary>
		/// Byte codes that SetCurrentPlayer sends for the kind of the current player.
		/// </summary>
		public enum PlayerType : byte
		{
			Monster = 0,
			Human = 1,
			Computer = 2
		}

		/// <summary>
		/// VisibleBitmap is indexed with this offset added to tile coordinates, while
		/// PossibleTargetsBitmap takes them unshifted.
		/// </summary>
		private const int MapBorder = 1;

		public ServerScreen(AtGame g, HumanPlayer hp)
			: base(g, hp)
		{
		}

		/// <summary>
		/// Read returns the stream positioned at its end, so it is rewound before being copied
		/// whole into the array that is sent.
		/// </summary>
		public void SendTo(LocalNetworkGamer me, NetworkGamer g)
		{
			Stream s = Read();
			if (s != null)
			{
				byte[] data = new Byte[s.Length];
				s.Position = 0;
				s.Read(data, 0, (int)s.Length);
				me.SendData(data, SendDataOptions.ReliableInOrder, g);
			}
		}

		/// <summary>
		/// Writes the player's id and icon and the map size, then three counted lists (decorations,
		/// islands, stains), each element serialized by its own WriteTo.
		/// </summary>
		public void InitMap()
		{
			BinaryWriter w = data_writer;

			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.InitMap);
			w.Write(human_player.Id);
			w.Write(human_player.Icon);
			Map m = game.match.Map;
			w.Write(m.Width);
			w.Write(m.Height);
			List<GraphicObject> l = game.match.Map.Decorations;
			w.Write(l.Count);
			for(int j=0;j<l.Count;j++)
				l[j].WriteTo(w);
			List<Island> il = game.match.Map.Islands;
			w.Write(il.Count);
			for(int j=0;j<il.Count;j++)
				il[j].WriteTo(w);
			List<GraphicObject> sl = game.match.Map.Stains;
			w.Write(sl.Count);
			for(int j=0;j<sl.Count;j++)
				sl[j].WriteTo(w);

			w.Write(RemoteOps.MagicEnd);
		}

		public void CursorMoved()
		{
			BinaryWriter w = data_writer;

			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.CursorMoved);
			w.Write(human_player.CursorX);
			w.Write(human_player.CursorY);
			w.Write(RemoteOps.MagicEnd);
		}

		/// <summary>
		/// Writes one record per target tile, then one shared byte array holding every encoded
		/// path. Each record points into it with path_offset and path_len, both zero when the tile
		/// has no path. Example: if the first tile's path encodes to 5 bytes, the second tile's
		/// offset is 5. With no targets, two zero counts are written.
		/// </summary>
		public void SetTargetTiles()
		{
			BinaryWriter w = data_writer;
			List<byte> path = new List<byte>();

			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.SetTargetTiles);
			if (human_player.PossibleTargetTiles == null)
				w.Write(0);
			else
			{
				List<MapPathPoint> targets = human_player.PossibleTargetTiles;
				w.Write(targets.Count);
				// A single record is reused for every tile, so each field is reassigned before
				// every WriteTo.
				RemoteTargetTile rtt = new RemoteTargetTile();
				for (int j = 0; j < targets.Count; j++)
				{
					MapPathPoint m = targets[j];
					MapPath mp = human_player.PossibleTargetsBitmap[m.x, m.y];
					// Tile coordinates travel as single bytes, covering 0 to 255.
					rtt.x = (byte)m.x;
					rtt.y = (byte)m.y;
					rtt.path_offset = 0;
					rtt.path_len = 0;
					if (mp != null)
					{
						rtt.path_offset = (ushort)path.Count;
						rtt.path_len = mp.Encode(path);
					}
					rtt.cursor = (byte)human_player.GetCursorAtPosition(m.x, m.y);
					// Bit 0x80 of the cursor byte flags a tile that is not currently visible, and
					// the cursor id occupies the lower bits.
					if (!human_player.VisibleBitmap[MapBorder + m.x, MapBorder + m.y])
						rtt.cursor |= 0x80;
					rtt.WriteTo(w);
				}
			}

			w.Write(path.Count);
			for (int j = 0; j < path.Count; j++)
				w.Write(path[j]);

			w.Write(RemoteOps.MagicEnd);
		}

		public void SetVisitedPorts()
		{
			BinaryWriter w = data_writer;

			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.SetVisitedPorts);
			w.Write(human_player.VisitedPorts.Count);
			for (int j = 0; j < human_player.VisitedPorts.Count; j++)
			{
				Port p = human_player.VisitedPorts[j];
				// Packs each port position into one int as Y*1024+X; for example X=5, Y=3 gives
				// 3077. This stays unambiguous only while X is below 1024.
				w.Write(p.Y * 1024 + p.X);
			}

			w.Write(RemoteOps.MagicEnd);
		}

		public void AddTileAnimation(TileAnimation ta)
		{
			BinaryWriter w = data_writer;

			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.AddTileAnimation);

			w.Write(ta.Duration);
			w.Write(ta.FrameDuration);
			w.Write(ta.Icon);
			w.Write(ta.X);
			w.Write(ta.Y);

			w.Write(RemoteOps.MagicEnd);
		}

		/// <summary>
		/// Writes the count, then each entry's info in dictionary enumeration order; the keys
		/// themselves are not sent.
		/// </summary>
		public void PlayersChanged(Dictionary<uint, RemotePlayerInfo> rpi)
		{
			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.PlayersChanged);
			w.Write(rpi.Count);
			foreach (KeyValuePair<uint, RemotePlayerInfo> kv in rpi)
				kv.Value.WriteTo(w);
			w.Write(RemoteOps.MagicEnd);
		}

		public void GameScreenChanged(RemoteGameScreenInfo i)
		{
			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.GameScreenChanged);
			i.WriteTo(w);
			w.Write(RemoteOps.MagicEnd);
		}

		/// <summary>
		/// Tile coordinates are cut to bytes, while the offsets dx and dy go out as floats.
		/// </summary>
		public void AddVisibleTile(int tx, int ty, float dx, float dy)
		{
			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.AddVisibleTile);
			w.Write((byte)tx);
			w.Write((byte)ty);
			w.Write(dx);
			w.Write(dy);
			w.Write(RemoteOps.MagicEnd);
		}

		/// <summary>
		/// Sends the player id, speed flag and point count, then every path point as a byte pair.
		/// </summary>
		public void PlayerStartMove(Player p)
		{
			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.PlayerStartMove);
			w.Write(p.Id);
			w.Write(p.MovementIsFast);
			int c = p.MovementPath.points.Count;
			w.Write(c);
			for (int j = 0; j < c; j++)
			{
				MapPathPoint pp = p.MovementPath.points[j];
				w.Write((byte)pp.x);
				w.Write((byte)pp.y);
			}
			w.Write(RemoteOps.MagicEnd);
		}

		/// <summary>
		/// The strings go out through BinaryWriter, which writes them length-prefixed.
		/// </summary>
		public void AddMessage(PlayerMessage m, bool first)
		{
			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.AddMessage);
			w.Write(first);
			w.Write(m.button_count);
			w.Write(m.big);
			w.Write(m.msg);
			w.Write(RemoteOps.MagicEnd);
		}

		public void RemoveMessage()
		{
			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.RemoveMessage);
			w.Write(RemoteOps.MagicEnd);
		}

		/// <summary>
		/// 0xffffffff means no current player. Starting from it, the first call writes only if
		/// someone is in turn.
		/// </summary>
		private uint CurrentPlayerId = 0xffffffff;
		private string CurrentPlayerIcon;
		private string CurrentPlayerName;
		private byte CurrentPlayerType;
		public void SetCurrentPlayer()
		{
			// An empty turn list gives -1, which the uint cast turns into 0xffffffff, the
			// no-player value.
			uint cur_pid = (uint)(game.match.PlayersInTurn.Count > 0
				? (int)game.match.PlayersInTurn[0].Id : -1);
			// Repeat calls for the same player write nothing.
			if (CurrentPlayerId == cur_pid)
				return;
			Player cur_p = game.match.GetPlayerById(cur_pid);
			CurrentPlayerId = cur_pid;
			// Icon, type and name are looked up and sent only for a real player.
			if (cur_pid != 0xffffffff)
			{
				// Monster is checked first; any other player is classed as human or computer by
				// Match.IsHumanPlayer.
				CurrentPlayerType = cur_p is Monster
					? (byte)PlayerType.Monster : Match.IsHumanPlayer(cur_p)
					? (byte)PlayerType.Human : (byte)PlayerType.Computer;
				CurrentPlayerIcon = cur_p.Icon;
				CurrentPlayerName = cur_p.Name;
			}

			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.SetCurrentPlayer);
			w.Write(CurrentPlayerId);
			if (CurrentPlayerId != 0xffffffff)
			{
				w.Write(CurrentPlayerIcon);
				w.Write(CurrentPlayerType);
				w.Write(CurrentPlayerName);
			}
			w.Write(RemoteOps.MagicEnd);
		}

		/// <summary>
		/// Writes whether the info panel is shown and, if so, the tab and its content: tab 0
		/// quests, tab 1 wealth ranking, tab 2 win-condition text. Any other tab sends just the tab
		/// byte.
		/// </summary>
		public void ShowPlayerInfo()
		{
			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.ShowPlayerInfo);
			bool show_info = human_player.ShowInfo;
			w.Write(show_info);
			if (show_info)
			{
				byte tab = (byte)human_player.ShowInfoTab;
				w.Write(tab);
				switch (tab)
				{
				case 0:
					w.Write((byte)human_player.QuestsIndex);
					w.Write((byte)human_player.Quests.Count);
					for (int j = 0; j < human_player.Quests.Count; j++)
					{
						Quest q = human_player.Quests[j];
						// A quest counts as taken by this player when its Accepted list holds the
						// player's id; otherwise only false is written for it.
						Quest.PlayerQuest pq =
							q.Accepted.Find(px => px.PlayerId == human_player.Id);
						if (pq == null)
							w.Write(false);
						else
						{
							w.Write(true);
							w.Write(q.GetDestination());
							w.Write((byte)q.Level);
							// Remaining turns, e.g. start 10, 15 turns to finish, turn 20 gives 5;
							// it goes negative once the deadline passes.
							w.Write((short)(pq.StartTurn + q.TurnsToFinish - game.match.Turn));
						}
					}
					// Description of the selected quest, or an empty string when the index is out
					// of range.
					string qd = "";
					if (human_player.QuestsIndex >= 0 &&
						human_player.QuestsIndex < human_player.Quests.Count)
						qd = human_player.Quests[human_player.QuestsIndex].GetDescription();
					w.Write(qd);
					break;
				case 1:
					int wc = 0;
					// Up to the first four players in wealth order, each preceded by true; a final
					// false ends the list, so the receiver reads until it sees false.
					List<HumanPlayer> wp = game.match.GetWealthSortedHumanPlayers();
					foreach(HumanPlayer wpv in wp)
					{
						if (wc >= 4)
							break;
						w.Write(true);
						w.Write(wpv.MapIcon);
						w.Write(wpv.MapIconMask);
						w.Write(wpv.MapIconMaskColor.PackedValue);
						w.Write(wpv.Name);
						w.Write(wpv.Wealth);
						w.Write((byte)wpv.ArtefactMask);
						wc++;
					}
					w.Write(false);
					break;
				case 2:
					w.Write(game.match.WinCondition.GetGameStartMessageText());
					break;
				}
			}
			w.Write(RemoteOps.MagicEnd);
		}

		private RemotePlayerInFight last_in_fight;
		/// <summary>
		/// Sends whether this player should see the current fight, plus a snapshot of it, only when
		/// that flag flips or a new snapshot differs from the one last sent.
		/// </summary>
		public void PlayerInFight()
		{
			bool fight = false;
			// The fight is shown to players who are attacker or victim, and to every player when
			// the victim is the final monster.
			if (game.match.state == Match.State.PlayerAttack)
			{
				Combat c = game.match.combat;
				if (human_player == c.victim
					|| human_player == c.attacker
					|| Match.IsFinalMonster(c.victim))
					fight = true;
			}

			// True exactly when a fight starts or ends relative to what was last sent.
			bool send = fight != (last_in_fight != null);
			if (send)
			{
				if (fight)
					last_in_fight = new RemotePlayerInFight(human_player);
				else
					last_in_fight = null;
			}
			else if (fight)
			{
				// In this branch a fight was already sent, so the previous snapshot's combat state
				// is available for detecting transitions.
				byte pstate =
					last_in_fight != null ? last_in_fight.CombatState : (byte)Combat.State.None;
				RemotePlayerInFight rpif = new RemotePlayerInFight(human_player);
				if (last_in_fight == null || !rpif.IsEqual(last_in_fight))
				{
					send = true;
					last_in_fight = rpif;
					// Entering the Fight state marks the attacks as chosen and flags the state
					// change, so the remote side can react once.
					if (last_in_fight.CombatState == (byte)Combat.State.Fight
						&& pstate != (byte)Combat.State.Fight)
						last_in_fight.AttacksChosen = true;
					if (pstate != last_in_fight.CombatState)
						last_in_fight.StateChanged = true;
				}
			}

			if(send)
			{
				BinaryWriter w = data_writer;
				w.Write(RemoteOps.MagicBegin);
				w.Write(RemoteOps.PlayerInFight);
				w.Write(fight);
				if(fight)
					last_in_fight.WriteTo(w);
				else
					last_in_fight = null;
				w.Write(RemoteOps.MagicEnd);
			}
			return;
		}

		private RemotePlayerInPort last_in_port;
		/// <summary>
		/// Acts only while this player is current, so the port state last sent stays unchanged
		/// during others' turns. Otherwise it mirrors PlayerInFight, without the transition flags.
		/// </summary>
		public void PlayerInPort()
		{
			if (game.match.GetCurrentPlayer() != human_player)
				return;
			bool port = game.match.state == Match.State.PlayerInPort;

			bool send = port != (last_in_port != null);
			if (send)
			{
				if (port)
					last_in_port = new RemotePlayerInPort(human_player);
				else
					last_in_port = null;
			}
			else if (port)
			{
				RemotePlayerInPort rpip = new RemotePlayerInPort(human_player);
				if (last_in_port == null || !rpip.IsEqual(last_in_port))
				{
					send = true;
					last_in_port = rpip;
				}
			}

			if (send)
			{
				BinaryWriter w = data_writer;
				w.Write(RemoteOps.MagicBegin);
				w.Write(RemoteOps.PlayerInPort);
				w.Write(port);
				if (port)
					last_in_port.WriteTo(w);
				else
					last_in_port = null;
				w.Write(RemoteOps.MagicEnd);
			}
		}

        /// <summary>
        /// Forwards the cue name as a length-prefixed string.
        /// </summary>
        public void PlaySoundCue(string str)
        {
			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.PlaySoundCue);
			w.Write(str);
			w.Write(RemoteOps.MagicEnd);
        }

		/// <summary>
		/// Builds the game-over summary from this screen and the winner id, then writes it inside
		/// one frame.
		/// </summary>
		public void GameOver(uint winner_id)
		{
			RemoteGameOverInfo rgi = new RemoteGameOverInfo(this, winner_id);
			BinaryWriter w = data_writer;
			w.Write(RemoteOps.MagicBegin);
			w.Write(RemoteOps.GameOver);
			rgi.Write(w);
			w.Write(RemoteOps.MagicEnd);
		}
	}
}
