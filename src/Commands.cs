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
			game.match.GameOver = true;
			game.match.WinnerId = winner_id;
			game.match.GameOverStartTime = game.RealTime;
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

		public CommandKillPlayer(uint id)
		{
			this.id = (int)Net.Command.Id.KillPlayer;
			player_id = id;
		}

		public override void Execute(AtGame game, Player player)
		{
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
	}

	public class CommandExploreQuest : Net.Command
	{
		public Port port;

		public CommandExploreQuest(Match m, Port port)
		{
			id = (int)Net.Command.Id.ExploreQuest;
			this.port = port;
		}
	}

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
	}

	public class CommandExploreQuestFinished : Net.Command
	{
		public uint player_id;
		public int x, y, reward;

		public CommandExploreQuestFinished(uint player_id, int x, int y, int reward)
		{
			id = (int)Net.Command.Id.ExploreQuestFinished;
			this.player_id = player_id;
			this.x = x;
			this.y = y;
			this.reward = reward;
		}
	}
}
