using System.Collections.Generic;

namespace At
{
	/// <summary>
	/// A task offered in a port; human players accept it and finish it for a reward.
	/// </summary>
	public class Quest
	{
		public enum State
		{
			Open,
			Accomplished,
			Finished,
		}

		public class PlayerQuest
		{
			public uint PlayerId;
			public int StartTurn;
		}

		public Match Match;
		public int Level;
		public State CurState;
		public List<PlayerQuest> Accepted = new List<PlayerQuest>();
		public int CreateTurn;
		public int ExpireTurn;
		public int TurnsToFinish;

		public Quest(Match m, int level, int turns_to_accept, int turns_to_finish)
		{
			Match = m;
			Level = level;
			CreateTurn = m.Turn;
			ExpireTurn = CreateTurn + turns_to_accept;
			TurnsToFinish = turns_to_finish;
		}

		public virtual int ComputeQuestReward()
		{
			return 0;
		}

		public virtual string GetDescription()
		{
			return "";
		}

		public virtual string GetDestination()
		{
			return "";
		}

		public virtual string GetTypeTextId()
		{
			return "";
		}

		public virtual void OnKill(Player winner, Player looser)
		{
		}

		public virtual void Update()
		{
		}

		public int AcceptByPlayer(HumanPlayer h)
		{
			return -1;
		}
	}
}
