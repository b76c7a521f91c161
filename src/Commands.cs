/*
 * Each command carries data fixed when it is built, and Execute applies that data to game.match
 * without using its player argument. NewTurn closes the running turn before it starts the next.
 * GameOver records the winner and tells each server screen. The spawn, kill and quest commands add
 * or remove players, add quests to ports, or pay rewards. The exploration target is drawn from
 * m.Rnd in the constructor, while the fight quest's tile and monster are made in Execute.
 */
using System.Collections.Generic;

namespace At
{
	// Match commands: signalled by the host through Match.SignalCommand and executed with no player.

	public class CommandNewTurn : Net.Command
	{
		public int turn;
		public List<uint> player_ids;

		public CommandNewTurn(int turn, List<uint> player_ids)
		{
			id = (int)Net.Command.Id.NewTurn;
			this.turn = turn;
			this.player_ids = player_ids;
		}

		public override void Execute(AtGame game, Player player)
		{
			Match m = game.match;
			// While Turn is 0 or less, no turn has run yet, so the first NewTurn only starts its
			// turn without finishing one.
			if (m.Turn > 0)
				m.TurnFinished();
			m.Turn = turn;
			m.TurnStarted();
		}
	}

	public class CommandGameOver : Net.Command
	{
		public uint winner_id;

		public CommandGameOver(uint winner_id)
		{
			id = (int)Net.Command.Id.GameOver;
			this.winner_id = winner_id;
		}

		public override void Execute(AtGame game, Player player)
		{
			Match m = game.match;
			m.GameOver = true;
			m.WinnerId = winner_id;
			m.GameOverStartTime = game.RealTime;
			foreach (HumanPlayer hp in new ValidHumanPlayers(m))
				if (hp.sscr != null)
					hp.sscr.GameOver(winner_id);
			// A campaign map won by its single human player is remembered, and the main menu is
			// rebuilt so its flag shows.
			if (m.WinSetMap >= 0 && m.single_human_player != null && m.single_human_player.Id == winner_id)
			{
				// The finished map and its difficulty are saved before the menu is rebuilt, so the
				// rebuilt menu reads the new settings.
				game.CurrentSettings.FinishMap(m.WinSetMap, m.WinSetDiff);
				game.SaveSettings();
				((MainMenu)game.GetControlMode("MainMenu")).BuildMenu();
			}
		}
	}

	public class CommandSpawnPickup : Net.Command
	{
		public int x, y;
		public Pickup.Type type;

		public CommandSpawnPickup(int x, int y, Pickup.Type t)
		{
			id = (int)Net.Command.Id.SpawnPickup;
			this.x = x;
			this.y = y;
			type = t;
		}

		public override void Execute(AtGame game, Player player)
		{
			// Pickups go into the match's player list like ships and monsters.
			game.match.AddPlayer(Pickup.Create(x, y, type));
		}
	}

	public class CommandSpawnMonster : Net.Command
	{
		public Monster monster;

		public CommandSpawnMonster(Monster m)
		{
			id = (int)Net.Command.Id.SpawnMonster;
			monster = m;
		}

		public override void Execute(AtGame game, Player player)
		{
			game.match.AddPlayer(monster);
		}
	}

	public class CommandKillPlayer : Net.Command
	{
		public uint player_id;

		public CommandKillPlayer(uint player_id)
		{
			this.id = (int)Net.Command.Id.KillPlayer;
			this.player_id = player_id;
		}

		public override void Execute(AtGame game, Player player)
		{
			// An id that matches no player is ignored.
			Player p = game.match.GetPlayerById(player_id);
			if (p != null)
				p.Destroy();
		}
	}

	public class CommandAllArtefactsFound : Net.Command
	{
		public int x, y;

		public CommandAllArtefactsFound(int x, int y)
		{
			id = (int)Net.Command.Id.AllArtefactsFound;
			this.x = x;
			this.y = y;
		}

		public override void Execute(AtGame game, Player player)
		{
			game.match.AllArtefactsFound = true;
			game.match.FinalMonsterPosition = new MapPathPoint(x, y);
		}
	}

	// The target is a new monster at the quest level on a free tile near the port, guarding it;
	// the time windows follow the exploration quest's settings at the same level.
	public class CommandFightQuest : Net.Command
	{
		public Port port;
		public int level;

		public CommandFightQuest(Match m, Port port, int level)
		{
			id = (int)Net.Command.Id.FightQuest;
			this.port = port;
			this.level = level;
		}

		public override void Execute(AtGame game, Player player)
		{
			Match m = game.match;
			Settings s = Global.Settings;
			int x, y;
			// The tile must carry no attribute flags and lie within a distance of 6 of the port.
			m.FindFreePosition(out x, out y, m.Rnd, 20, (tx, ty, f) => f == TileAttributeFlags.Nothing && m.Map.Distance(tx, ty, port.X, port.Y) <= 6, p => p is HumanPlayer);
			Monster monster = game.CreateMonster(x, y, level, level);
			monster.SetAI_Guard(x, y, 3, 2);
			m.AddPlayer(monster);
			// The casts truncate: with 10 turns to accept and a decrease of 1.5 per level, level 3
			// gives (int)(10 - 4.5) = 5 turns.
			port.Quests.Add(new FightQuest(m, level, port, (int)(s.QuestExplorationTurnsToAccept - level * s.QuestExplorationTurnsToAcceptDecreasePerLevel),
				(int)(s.QuestExplorationTurnsToFinish - level * s.QuestExplorationTurnsToFinishDecreasePerLevel), monster.Id));
		}
	}

	// The host picks the destination here: any other port.
	public class CommandExploreQuest : Net.Command
	{
		public Port port, target;

		public CommandExploreQuest(Match m, Port port)
		{
			id = (int)Net.Command.Id.ExploreQuest;
			this.port = port;
			// Next(Count) gives an index from 0 to Count - 1, so every other port is equally
			// likely.
			List<Port> others = m.Map.Ports.FindAll(p => p != port);
			target = others[m.Rnd.Next(others.Count)];
		}

		public override void Execute(AtGame game, Player player)
		{
			port.Quests.Add(new ExplorationQuest(game.match, target, port));
		}
	}

	// Pays the reward and tells the player; x, y is the port the quest named.
	public class CommandFightQuestFinished : Net.Command
	{
		public uint player_id;
		public int x, y, reward;

		public CommandFightQuestFinished(uint player_id, int x, int y, int reward)
		{
			id = (int)Net.Command.Id.FightQuestFinished;
			this.player_id = player_id;
			this.x = x;
			this.y = y;
			this.reward = reward;
		}

		public override void Execute(AtGame game, Player player)
		{
			Match m = game.match;
			Player p = m.GetPlayerById(player_id);
			p.Money += reward;
			// The port is found again by its coordinates, and its name and the reward are filled
			// into the QuestFinished text.
			m.ShowPlayerMessage(string.Format(game.GetText("QuestFinished"), m.Map.Ports.Find(pt => pt.X == x && pt.Y == y).Name, reward), null, p);
		}
	}

	public class CommandExploreQuestFinished : CommandFightQuestFinished
	{
		public CommandExploreQuestFinished(uint player_id, int x, int y, int reward) : base(player_id, x, y, reward)
		{
			// Only the id differs, so both quest kinds pay and report in the same way.
			id = (int)Net.Command.Id.ExploreQuestFinished;
		}
	}
}
