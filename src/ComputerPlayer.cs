using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace At
{
	/// <summary>
	/// A ship played by the computer through the same commands as a human's input.
	/// </summary>
	public class ComputerPlayer : HumanPlayer
	{
		public enum Goal { None, Attack, Quest, Upgrade, Trade, Explore }

		public Goal TopLevelGoal;
		// Turns still spent exploring before an empty hold is taken to trade again; set when no
		// trade between the known ports pays.
		public int PendingExplore;
		// Decisions made in this turn; one a frame, each followed by a move, so a turn has at
		// most speed + 1.
		public int ControlFrameNoInit;
		// The level the menu asks for: 1 in single player, 4 in multiplayer.
		public int Level;

		// The way from the ship to every tile it can reach, from the last decision.
		MapPath[,] paths;

		public ComputerPlayer()
		{
		}

		public ComputerPlayer(string name, int character, Color color, int level)
			: base(name, character, color, null)
		{
			Level = level;
		}

		public override void TurnStarted()
		{
			ControlFrameNoInit = 0;
			if (PendingExplore > 0)
				PendingExplore--;
			base.TurnStarted();
		}

		// Only the host decides; the cursor is put on the goal and the ship sails towards it.
		public override void Control()
		{
			if (!match.Game.IsHost)
				return;
			int moves = GetSpeed() - TileMovesInThisTurn;
			MapPathPoint target = moves > 0 && ControlFrameNoInit++ <= GetSpeed() ? ChooseTarget(moves) : null;
			if (target == null) {
				TopLevelGoal = Goal.None;
				SignalCommand(new CommandHumanTurnFinished());
				return;
			}
			SignalCommand(new CommandHumanCursorMove(target.x, target.y));
			SignalCommand(new CommandHumanMoveTowards());
		}

		// The goals in order: a weaker ship or monster in reach, an exploration quest's port, an
		// artefact it can pay for, selling the cargo or fetching the best pair's goods, unseen sea.
		MapPathPoint ChooseTarget(int moves)
		{
			ComputeWay(new MapPathPoint(), match.MapWidth * match.MapHeight, out paths);
			Player victim = ChooseVictim(moves);
			Port port = null;
			if (victim != null) {
				TopLevelGoal = Goal.Attack;
				return new MapPathPoint(victim.ShipX, victim.ShipY);
			}
			List<Port> known = KnownPorts();
			List<Port> reachable = known.FindAll(p => (p.X != ShipX || p.Y != ShipY) && paths[p.X, p.Y] != null);
			TopLevelGoal = Goal.Quest;
			foreach (Quest q in Quests)
				if (q is ExplorationQuest)
					port = port ?? reachable.Find(p => p.Name == q.GetDestination());
			if (port == null && match.WinCondition is FinalMonsterWinningCondition) {
				TopLevelGoal = Goal.Upgrade;
				port = reachable.Find(p => ArtefactPrice(p) > 0 && ArtefactPrice(p) <= Money);
			}
			if (port == null) {
				// The cargo goes where a good aboard sells for most, the nearer port on a tie; an
				// empty hold to the best pair's first port.
				TopLevelGoal = Goal.Trade;
				int best = 0;
				for (int g = 0; g < Goods.Length; g++)
					foreach (Port p in reachable) {
						int value = Goods[g] * p.StaticGoodsPrices[g];
						if (value > best || (value == best && port != null && paths[p.X, p.Y].points.Count < paths[port.X, port.Y].points.Count)) {
							best = value;
							port = p;
						}
					}
				BestUpgradePortPair pair = BestUpgradePortPair.Find(this, known);
				if (pair == null)
					PendingExplore = 2;
				else if (port == null && PendingExplore == 0 && reachable.Contains(pair.BestPathPortA)
					&& pair.BestPathPortA.StaticGoodsPrices[pair.BestPathBuyGoodA] <= Money)
					port = pair.BestPathPortA;
			}
			if (port != null)
				return new MapPathPoint(port.X, port.Y);
			TopLevelGoal = Goal.Explore;
			return ExploreTarget(moves);
		}

		List<Port> KnownPorts()
		{
			return match.Map.Ports.FindAll(p => VisibleBitmap[p.X + 1, p.Y + 1]);
		}

		// The chance to win a round, averaged over every pair of cards.
		float WinOdds(Player p)
		{
			float sum = 0;
			foreach (Attack a in Attacks)
				foreach (Attack b in p.Attacks)
					sum += GetWinProbability(a, b);
			return sum / (Attacks.Count * p.Attacks.Count);
		}

		// The ship or monster in reach of the moves left (not in a port, not on this ship's tile)
		// that this ship beats most often, if it wins at least three rounds in five.
		Player ChooseVictim(int moves)
		{
			Player best = null;
			foreach (Player p in new ValidPlayers(match.Players)) {
				MapPath mp = paths[p.ShipX, p.ShipY];
				if (p == this || !p.Alive || p.Attacks.Count == 0 || mp == null || mp.points.Count < 2 || mp.points.Count - 1 > moves
					|| (match.TileAttributes[p.ShipX, p.ShipY].Flags & TileAttributeFlags.Port) != 0 || WinOdds(p) < 0.6f)
					continue;
				if (best == null || WinOdds(p) > WinOdds(best))
					best = p;
			}
			return best;
		}

		// Open sea that shows the most unseen tiles within this turn's moves, else the nearest
		// that shows any.
		MapPathPoint ExploreTarget(int moves)
		{
			MapPathPoint best = null;
			int best_unseen = 0, best_len = 0;
			int r = VisibleRadius;
			for (int y = 0; y < match.MapHeight; y++)
				for (int x = 0; x < match.MapWidth; x++) {
					if (paths[x, y] == null || match.TileAttributes[x, y].Flags != TileAttributeFlags.Nothing)
						continue;
					int unseen = 0;
					for (int dy = -r; dy <= r; dy++)
						for (int dx = -r; dx <= r; dx++)
							if (dx * dx + dy * dy <= r * r && x + dx >= -1 && y + dy >= -1 && x + dx <= match.MapWidth && y + dy <= match.MapHeight
								&& !VisibleBitmap[x + dx + 1, y + dy + 1])
								unseen++;
					// Every tile in this turn's reach counts as equally near.
					int len = Math.Max(paths[x, y].points.Count - 1, moves);
					if (unseen > 0 && (best == null || len < best_len || (len == best_len && unseen > best_unseen))) {
						best = new MapPathPoint(x, y);
						best_unseen = unseen;
						best_len = len;
					}
				}
			return best;
		}

		// What this ship would pay for the port's artefact (see UpgradePrice).
		int ArtefactPrice(Port p)
		{
			Port here = CurrentPort;
			CurrentPort = p;
			int price = UpgradePrice(5);
			CurrentPort = here;
			return price;
		}

		// As a monster's, the turn ends with the fight the ship started.
		public override void AttackFinished()
		{
			SignalCommand(new CommandHumanTurnFinished());
		}

		// One choice a round: InAttack asks again until the choice has arrived.
		public override int ChooseAttack(bool attacker, Combat combat)
		{
			return (attacker ? combat.attacker_chosen_attack : combat.victim_chosen_attack) < 0 ? base.ChooseAttack(attacker, combat) : -1;
		}

		// One deal a frame, then the ship leaves the port.
		public override void InPort()
		{
			if (!match.Game.IsHost)
				return;
			Net.Command c = PortCommand();
			if (c != null)
				SignalCommand(c);
			else
				match.ChangeState(Match.State.PlayerControl);
		}

		// Sells what no other known port pays more for, buys upgrades, then the good another known
		// port pays most above the price here, then accepts the quests it can do.
		Net.Command PortCommand()
		{
			Port here = CurrentPort;
			for (int g = 0; g < Goods.Length; g++)
				if (Goods[g] > 0 && here.StaticGoodsPrices[g] >= BestPrice(g, here))
					return new CommandHumanSell(g);
			int what = ChooseUpgrade();
			if (what >= 0)
				return new CommandHumanUpgrade(what);
			int buy = -1;
			for (int g = 0; g < Goods.Length; g++)
				if (BestPrice(g, here) > here.StaticGoodsPrices[g] && here.StaticGoodsPrices[g] <= Money
					&& (buy < 0 || BestPrice(g, here) - here.StaticGoodsPrices[g] > BestPrice(buy, here) - here.StaticGoodsPrices[buy]))
					buy = g;
			if (buy >= 0 && Goods.Sum() < Cargo)
				return new CommandHumanBuy(buy);
			for (int i = 0; i < here.Quests.Count; i++)
				if (CanDo(here.Quests[i]))
					return new CommandHumanAcceptQuest(i);
			return null;
		}

		// The best price for the good in the known ports other than the one given.
		int BestPrice(int good, Port except)
		{
			return KnownPorts().Where(p => p != except).Select(p => p.StaticGoodsPrices[good]).DefaultIfEmpty(0).Max();
		}

		// The port's artefact when a final monster ends the match; else the cheapest of cargo, speed
		// and the port's attack that leaves the money to fill the hold on the best pair's route.
		public int ChooseUpgrade()
		{
			if (match.WinCondition is FinalMonsterWinningCondition && CanPay(5, Money))
				return 5;
			BestUpgradePortPair pair = BestUpgradePortPair.Find(this, KnownPorts());
			int spare = Money - (pair == null ? 0 : Cargo * pair.BestPathPortA.StaticGoodsPrices[pair.BestPathBuyGoodA]);
			int best = -1;
			foreach (int w in new[] { 3, 4, (int)CurrentPort.UpgradeAttack })
				if (CanPay(w, spare) && (best < 0 || UpgradePrice(w) < UpgradePrice(best)))
					best = w;
			return best;
		}

		// A quest not yet taken that pays: a fight with a monster weaker than the ship, or a
		// known port reached in the turns it gives.
		bool CanDo(Quest q)
		{
			if (q.CheckAccept(this) < 0 || q.ComputeQuestReward() <= 0)
				return false;
			if (q is FightQuest)
				return q.Level < DisplayLevel;
			Port p = KnownPorts().Find(kp => kp.Name == q.GetDestination());
			return p != null && DistanceTo(p.X, p.Y) <= q.TurnsToFinish * GetSpeed();
		}
	}
}
