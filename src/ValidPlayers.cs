/*
 * Lets foreach run over a match's players while skipping null entries of the id-to-player
 * dictionary. On every enumeration, PlayersOfMatch wraps match.Players in a new ValidPlayers and
 * keeps only players of type T, so each loop sees the dictionary as it is at that moment.
 * AlivePlayers instead keeps every player whose Alive is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace At
{
	/// <summary>
	/// The players of a match, for foreach; the subsets below filter them by kind or by life.
	/// </summary>
	public class ValidPlayers : IEnumerable<Player>
	{
		Dictionary<uint, Player> players;

		public ValidPlayers(Dictionary<uint, Player> players)
		{
			this.players = players;
		}

		public IEnumerator<Player> GetEnumerator()
		{
			// The filter is lazy, so adding to the dictionary while a loop runs makes the
			// enumerator throw.
			return players.Values.Where(p => p != null).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class PlayersOfMatch<T> : IEnumerable<T> where T : Player
	{
		protected Match match;

		public PlayersOfMatch(Match m)
		{
			match = m;
		}

		public virtual IEnumerator<T> GetEnumerator()
		{
			return new ValidPlayers(match.Players).OfType<T>().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class ValidHumanPlayers : PlayersOfMatch<HumanPlayer>
	{
		public ValidHumanPlayers(Match m) : base(m) { }
	}

	public class ValidMonsters : PlayersOfMatch<Monster>
	{
		public ValidMonsters(Match m) : base(m) { }
	}

	public class ValidPickups : PlayersOfMatch<Pickup>
	{
		public ValidPickups(Match m) : base(m) { }
	}

	public class AlivePlayers : PlayersOfMatch<Player>
	{
		public AlivePlayers(Match m) : base(m) { }

		public override IEnumerator<Player> GetEnumerator()
		{
			return new ValidPlayers(match.Players).Where(p => p.Alive).GetEnumerator();
		}
	}
}
