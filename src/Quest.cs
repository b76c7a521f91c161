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

		// An acceptor out of time (no turns left) fails; an offer nobody holds ends after ExpireTurn.
		public virtual void Update()
		{
			foreach (PlayerQuest pq in Accepted.FindAll(q => Match.Turn >= q.StartTurn + TurnsToFinish))
			{
				HumanPlayer h = Match.GetPlayerById(pq.PlayerId) as HumanPlayer;
				Accepted.Remove(pq);
				h.Quests.Remove(this);
				h.FailedQuests.Add(this);
			}
			if (Accepted.Count == 0 && Match.Turn > ExpireTurn)
				CurState = State.Finished;
		}

		// 0: the player may accept it; -1: already accepted; -2: the offer has expired, or the player
		// holds the four quests the info screen can list.
		public int CheckAccept(HumanPlayer h)
		{
			if (Accepted.Exists(q => q.PlayerId == h.Id))
				return -1;
			return Match.Turn > ExpireTurn || h.Quests.Count >= 4 ? -2 : 0;
		}

		// As CheckAccept; on 0 the quest is the player's.
		public int AcceptByPlayer(HumanPlayer h)
		{
			int r = CheckAccept(h);
			if (r < 0)
				return r;
			PlayerQuest pq = new PlayerQuest();
			pq.PlayerId = h.Id;
			pq.StartTurn = Match.Turn;
			Accepted.Add(pq);
			h.Quests.Add(this);
			return 0;
		}
	}
}
