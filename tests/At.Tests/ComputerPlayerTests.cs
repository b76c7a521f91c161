using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using At;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace At.Tests
{
	// The computer players' turns on Map1E, their fights, and the trade, upgrade and attack
	// choices they rest on.
	public class ComputerPlayerTests
	{
		// Single player > Easy > Map1E, no tutorial hints; the human (id 0) is at (1,1), the
		// computer (id 9) at (18,1).
		const string Map1E = "wait 10\nA\nwait 5\nA\n\nA\n\nA\nwait 3\nA\nwait 10\nB\nwait 3\n";

		static ComputerPlayer Computer(Match m)
		{
			return new ValidHumanPlayers(m).OfType<ComputerPlayer>().Single();
		}

		[Fact]
		public void OnMap1ETheComputerExploresThenTradesBetweenPortsAfterEachHumanTurn()
		{
			// The human confirms, ends each turn on the ship and plays its cards when attacked.
			string log = GameRun.Play(Map1E + string.Concat(Enumerable.Repeat("A\nwait 5\nX\nwait 5\nB\nwait 5\n", 150)));
			GameRun.InOrder(log, "PlayersInTurn 1:", "player.Id=0 Command.Id=HumanTurnFinished", "player.Id=9 Command.Id=HumanCursorMove",
				"player.Id=9 Command.Id=HumanMoveTowards", "player.Id=9 Command.Id=StartMove", "player.Id=9 Command.Id=EndMove",
				"player.Id=9 Command.Id=HumanTurnFinished", "PlayersInTurn 2:", "msg=Turn 2: your move, Player1");
			// Tea bought in Puerte Alba sells for more in Puerte Coral.
			GameRun.InOrder(log, "player.Id=9 Command.Id=HumanBuy Command.Data=21 0 ", "player.Id=9 Command.Id=HumanSell Command.Data=20 0 ",
				"player.Id=9 Command.Id=HumanTurnFinished", "PlayersInTurn");
		}

		[Fact]
		public void TheComputerAttacksAWeakerMonsterInReachAndItsTurnEndsWithTheFight()
		{
			Match match = null;
			string log = GameRun.PlayHooked(Map1E + "A\nwait 3\nA\nwait 3\n#do\nA\nwait 300\n#do\n", m =>
			{
				// The Giant Crab (id 1), level 1, waits three tiles from the level 6 computer.
				foreach (Attack a in Computer(m).Attacks)
					a.level = 6;
				Monster crab = (Monster)m.GetPlayerById(1);
				crab.CurAiType = Monster.AiType.None;
				m.TileAttributes[crab.ShipX, crab.ShipY].Flags &= ~TileAttributeFlags.Player;
				new Player.CommandSetPlayerPosition(16, 2).Execute(m.Game, crab);
			}, m => match = m);
			GameRun.InOrder(log, "player.Id=9 Command.Id=HumanCursorMove Command.Data=10 16 2", "player.Id=9 Command.Id=StartFight Command.Data=16 1 0 0 0",
				"CommandStartFight.Execute: Victim=1", "CommandFight.Execute", "Match SignalCommand: KillPlayer",
				"player.Id=9 Command.Id=HumanTurnFinished", "PlayersInTurn 2:");
			// One choice a round.
			Assert.Equal(GameRun.Count(log, "CommandFight.Execute"), GameRun.Count(log, "player.Id=9 Command.Id=ChooseAttack"));
			Assert.DoesNotContain(new ValidMonsters(match), p => p.Id == 1);
		}

		static Port NewPort(string name, int x, int y, params int[] prices)
		{
			return new Port { Name = name, X = x, Y = y, StaticGoodsPrices = prices, UpgradeAttack = AttackType.PAPER };
		}

		// Runs body on a loaded game with a computer player at (x,y), 100 money, on an empty 10x3
		// map with the ports, which it has seen.
		static void InMatch(int x, int y, Action<Match, ComputerPlayer> body, params Port[] ports)
		{
			GameRun.InMatch(10, 3, (g, m) =>
			{
				ComputerPlayer cp = new ComputerPlayer("cp", 1, Color.White, 1) { ShipX = x, ShipY = y };
				m.AddPlayer(cp);
				for (int i = 0; i < 12; i++)
					for (int j = 0; j < 5; j++)
						cp.VisibleBitmap[i, j] = true;
				body(m, cp);
			}, ports);
		}

		// The ship in the port makes its deals until it leaves.
		static void Deal(Match m, ComputerPlayer cp, Port p)
		{
			cp.ShipX = p.X;
			cp.ShipY = p.Y;
			cp.CurrentPort = p;
			m.ChangeState(Match.State.PlayerInPort);
			for (int i = 0; i < 50 && m.state == Match.State.PlayerInPort; i++)
			{
				cp.InPort();
				cp.ExecuteLocalCommands();
			}
			Assert.Equal(Match.State.PlayerControl, m.state);
		}

		// The tile the computer's next decision sails to.
		static int[] Decide(Match m, ComputerPlayer cp)
		{
			m.ChangeState(Match.State.PlayerControl);
			cp.Control();
			cp.ExecuteLocalCommands();
			return new[] { cp.CursorX, cp.CursorY };
		}

		[Fact]
		public void TradeGoesByPricePerTileBuysWhereAnotherPortPaysMoreAndSellsWhereNoneDoes()
		{
			Port a = NewPort("a", 0, 0, 2, 6, 6), b = NewPort("b", 4, 0, 7, 6, 3), c = NewPort("c", 9, 2, 9, 6, 6);
			InMatch(1, 1, (m, cp) =>
			{
				// Tea a to b and spice back beat tea alone to c, which pays most but is far.
				BestUpgradePortPair pair = BestUpgradePortPair.Find(cp, m.Map.Ports);
				Assert.Equal(new object[] { a, b, 0, 2, 5 * (5 + 3) * 100 / (2 + 2 * 4) },
					new object[] { pair.BestPathPortA, pair.BestPathPortB, pair.BestPathBuyGoodA, pair.BestPathBuyGoodB, pair.PricePerTile });
				cp.Money = 12;
				Assert.Equal(new[] { 0, 0 }, Decide(m, cp));
				Assert.Equal(ComputerPlayer.Goal.Trade, cp.TopLevelGoal);
				Assert.Equal(Match.State.PlayerShipMovement, m.state);

				// The hold fills with tea; 2 left buy no upgrade.
				Deal(m, cp, a);
				Assert.Equal(new[] { 5, 0, 0, 2 }, cp.Goods.Append(cp.Money));
				Assert.Equal(new[] { 9, 2 }, Decide(m, cp));
				// b pays less than c for tea, and spice costs more than 2.
				Deal(m, cp, b);
				Assert.Equal(new[] { 5, 0, 0, 2 }, cp.Goods.Append(cp.Money));
				Deal(m, cp, c);
				Assert.Equal(0, cp.Goods.Sum());
				Assert.Equal(2 + 5 * 9, cp.Wealth);
			}, a, b, c);
		}

		[Fact]
		public void UpgradesGoCheapestFirstLeavingTheMoneyForTheBestPairsCargoAndArtefactsComeFirst()
		{
			Port a = NewPort("a", 0, 0, 2, 6, 6), b = NewPort("b", 4, 0, 7, 6, 3);
			a.ArtefactInPort = 0;
			InMatch(1, 1, (m, cp) =>
			{
				cp.Money = 20;
				cp.CurrentPort = a;
				m.WinCondition = new FinalMonsterWinningCondition(m);
				Assert.Equal(5, cp.ChooseUpgrade());
				m.WinCondition = new WealthWinnningCondition(m, 1000);
				// Speed and paper at 5 each; the other 10 fill the hold with tea for b.
				Deal(m, cp, a);
				Assert.Equal(new[] { 4, 2, 5, 5, 0 }, new[] { cp.Speed, cp.GetAttackByType(AttackType.PAPER).level, cp.Cargo, cp.Goods[0], cp.Money });
			}, a, b);

			InMatch(1, 1, (m, cp) =>
			{
				// With no trade to keep money for: speed 5, paper 5, speed 10 (before paper 10).
				cp.Money = 20;
				m.WinCondition = new WealthWinnningCondition(m, 1000);
				Deal(m, cp, a);
				Assert.Equal(new[] { 5, 2, 5, 0 }, new[] { cp.Speed, cp.GetAttackByType(AttackType.PAPER).level, cp.Cargo, cp.Money });
			}, a);
		}

		static Player Ship(Match m, Player p, int level, int x, int y)
		{
			foreach (Attack a in p.Attacks)
				a.level = level;
			p.ShipX = x;
			p.ShipY = y;
			m.AddPlayer(p);
			return p;
		}

		[Fact]
		public void TheComputerAttacksTheShipItBeatsMostOftenInReachOfItsMoves()
		{
			InMatch(0, 1, (m, cp) =>
			{
				Func<Monster> monster = () =>
				{
					Monster mon = new Monster();
					foreach (CardDef cd in m.Game.CardDefinitions.All.Where(cd => cd.Name.EndsWith("_1")))
						mon.AddAttack(1, cd);
					return mon;
				};
				foreach (Attack a in cp.Attacks)
					a.level = 3;
				// Level 3 against level 1 wins 72 rounds in 100, against level 2 only 59.
				Ship(m, monster(), 2, 0, 0);
				Ship(m, monster(), 1, 2, 2);
				Ship(m, monster(), 1, 5, 1);
				// A level 1 ship in a port is left alone.
				Ship(m, new HumanPlayer("h", 0, Color.White, null), 1, 1, 2);
				Assert.Equal(new[] { 2, 2 }, Decide(m, cp));
				Assert.Equal(ComputerPlayer.Goal.Attack, cp.TopLevelGoal);

				// Level 1 against level 1 wins half the rounds; with the sea all seen and no trade,
				// the turn ends.
				cp.TurnStarted();
				foreach (Attack a in cp.Attacks)
					a.level = 1;
				Decide(m, cp);
				Assert.Equal(ComputerPlayer.Goal.None, cp.TopLevelGoal);
			}, NewPort("p", 1, 2, 1, 1, 1));
		}
	}
}
