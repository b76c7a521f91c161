using System;
using System.IO;
using At;
using Xunit;

namespace At.Tests
{
	// The ports: trading goods, ship upgrades and artefacts.
	public class PortTests
	{
		// Map1E, no tutorial: the ship sails from (1,1) towards Puerte Alba (3,3) and, in turn 2,
		// into it.
		const string ToAlba = "wait 10\nA\nwait 5\nA\n\nA\n\nA\nwait 3\nA\nwait 30\nB\nwait 30\nA\nwait 30\nA\nwait 30\n"
			+ "DPadRight\n\nDPadRight\n\nDPadDown\n\nDPadDown\n\nA\nwait 200\nA\nwait 30\nDPadRight\n\nA\nwait 60\n";
		// Out of Alba and round its island into Puerte Brisa (5,5), the artefact 0 port, in turn 4.
		const string AlbaToBrisa = "B\nwait 5\nDPadRight\n\nDPadRight\n\nDPadDown\n\nDPadDown\n\nA\nwait 200\nA\nwait 30\n"
			+ "DPadRight\n\nDPadDown\n\nDPadDown\n\nDPadDown\n\nA\nwait 200\nA\nwait 30\nDPadLeft\n\nDPadDown\n\nDPadDown\n\nA\nwait 60\n";

		static string Repeat(string s, int n)
		{
			return string.Concat(System.Linq.Enumerable.Repeat(s, n));
		}

		[Fact]
		public void TeaBoughtInOnePortUntilTheHoldIsFullIsSoldInAnother()
		{
			HumanPlayer h = null;
			string log = GameRun.Play(ToAlba + Repeat("A\n\n", 6) + AlbaToBrisa + "X\nwait 5\n", after: g => h = g.match.single_human_player);
			Assert.Equal(2, GameRun.Count(log, "cue: TradingWindowOpen"));
			Assert.Equal(5, GameRun.Count(log, "cue: Buy"));
			Assert.Equal(1, GameRun.Count(log, "cue: ErrorWarning"));
			Assert.Equal(1, GameRun.Count(log, "cue: Sell"));
			// Tea costs 4 in Alba and 3 in Brisa.
			Assert.Equal(new[] { 4, 0, 0 }, h.Goods);
			Assert.Equal(100 - 5 * 4 + 3, h.Money);
		}

		[Fact]
		public void UpgradesAreBoughtAtTheirPriceUntilTheMoneyRunsOut()
		{
			HumanPlayer h = null;
			// Alba offers stone: five levels for 80, then cargo for 15 and speed for 5; the next
			// speed level costs 10.
			string log = GameRun.Play(ToAlba + "DPadRight\n\n" + Repeat("A\n\n", 5) + "DPadDown\n\nA\n\n" + Repeat("DPadDown\n\n", 2) + "A\n\nA\nwait 5\n",
				after: g => h = g.match.single_human_player);
			Assert.Equal(new[] { 6, 6, 4, 0 }, new[] { h.GetAttackByType(AttackType.STONE).level, h.Cargo, h.Speed, h.Money });
			Assert.Equal(1, GameRun.Count(log, "cue: ErrorWarning"));
			Assert.Equal(8, GameRun.Count(log, "Command.Id=HumanUpgrade"));
		}

		[Fact]
		public void AnArtefactIsBoughtInItsPortAndTheThirdRaisesTheFinalMonster()
		{
			GameRun.Play(ToAlba + AlbaToBrisa + "DPadRight\n\n" + Repeat("DPadDown\n\n", 3) + "A\nwait 5\n", after: g =>
			{
				Match m = g.match;
				HumanPlayer h = m.single_human_player;
				Assert.Equal(1u, h.ArtefactMask);
				Assert.Equal(80, h.Money);
				Assert.False(m.AllArtefactsFound);

				// With the other two owned, artefact 0 is the third.
				h.ArtefactMask = 6;
				new Player.CommandHumanUpgrade(5).Execute(g, h);
				m.FlushLocalCommands();
				Assert.Equal(20, h.Money);
				Assert.True(m.AllArtefactsFound && h.AllArtefactsFound);
				Player monster = m.GetPlayerAt(m.FinalMonsterPosition.x, m.FinalMonsterPosition.y, null);
				Assert.True(Match.IsFinalMonster(monster));
			});
		}
		static Port NewPort(int x, int artefact, params int[] prices)
		{
			return new Port { X = x, Y = 1, Name = "p" + x, ArtefactInPort = artefact, StaticGoodsPrices = prices, UpgradeAttack = AttackType.PAPER };
		}

		// Runs body on a loaded game with a human in the first of the given ports of an 8x8 map.
		static void InPort(Action<AtGame, Match, HumanPlayer> body, params Port[] ports)
		{
			GameRun.InMatch(8, 8, (g, m) =>
			{
				HumanPlayer h = new HumanPlayer();
				h.InitAttacks();
				m.AddPlayer(h);
				h.CurrentPort = ports[0];
				body(g, m, h);
			}, ports);
		}

		[Fact]
		public void BuyingPaysThePortPriceUntilMoneyOrHoldRunOutAndSellingEarnsThePortPrice()
		{
			Port a = NewPort(1, -1, 2, 5, 9), b = NewPort(5, -1, 8, 1, 1);
			InPort((g, m, h) =>
			{
				h.Money = 12;
				h.Cargo = 3;
				Assert.Equal(2, h.Buy(0));
				Assert.Equal(5, h.Buy(1));
				// 5 left: good 2 costs 9.
				Assert.Equal(-1, h.Buy(2));
				Assert.Equal(2, h.Buy(0));
				Assert.Equal(-2, h.Buy(0));
				Assert.Equal(-1, h.Sell(2));
				Assert.Equal(new[] { 2, 1, 0 }, h.Goods);
				Assert.Equal(3, h.Money);
				// Wealth counts the goods at what they cost.
				Assert.Equal(12, h.Wealth);

				h.CurrentPort = b;
				h.PlayerEnteredPort();
				PortTradeMenuRow row = h.PortTradeMenu[0];
				Assert.Equal(new[] { 8, 2, 2 }, new[] { row.buy, row.state, (int)row.paid_price });
				Assert.False(row.can_buy);
				Assert.Equal(8, h.Sell(0));
				Assert.Equal(2, h.GoodsPriceSum[0]);
				Assert.Equal(1, h.Buy(2));
				Assert.Equal(10, h.Money);
				Assert.Equal(18, h.Wealth);
			}, a, b);
		}

		[Fact]
		public void UpgradesCostTheirTablePriceAndAreRefusedAtTheTop()
		{
			// Without Content/def/Settings.xml the defaults, which it repeats, give the prices.
			string def = Path.Combine(AppContext.BaseDirectory, "Content", "def", "Settings.xml");
			File.Move(def, def + ".aside");
			try
			{
				InPort((g, m, h) => Assert.Equal(new[] { 5, 15, 5 }, new[] { h.UpgradePrice(4), h.UpgradePrice(3), h.UpgradePrice(1) }), NewPort(1, -1, 1, 1, 1));
			}
			finally
			{
				File.Move(def + ".aside", def);
			}
			InPort((g, m, h) =>
			{
				h.Money = 100;
				// The price of going from level i is the table's Level<i>: speed 3 costs 5, cargo 5
				// costs 15, attack 1 costs 5.
				Assert.Equal(new[] { 5, 15, 5 }, new[] { h.UpgradePrice(4), h.UpgradePrice(3), h.UpgradePrice(1) });
				Assert.True(h.Upgrade(4));
				Assert.True(h.Upgrade(3));
				Assert.True(h.Upgrade(1));
				Assert.Equal(new[] { 4, 6, 2, 75 }, new[] { h.Speed, h.Cargo, h.GetAttackByType(AttackType.PAPER).level, h.Money });
				Assert.Equal(100, h.Wealth);

				// Attack has six prices, so level 7 is the top.
				h.GetAttackByType(AttackType.STONE).level = 7;
				Assert.Equal(-1, h.UpgradePrice(0));
				Assert.False(h.Upgrade(0));
				Assert.Equal(75, h.Money);
			}, NewPort(1, -1, 1, 1, 1));
		}

		[Fact]
		public void EachArtefactCostsMoreThanTheOneBeforeAndIsBoughtOnce()
		{
			Port[] ports = { NewPort(1, 0, 1, 1, 1), NewPort(3, 1, 1, 1, 1), NewPort(5, 2, 1, 1, 1), NewPort(6, -1, 1, 1, 1) };
			InPort((g, m, h) =>
			{
				h.Money = 200;
				int[] prices = new int[3];
				for (int i = 0; i < 3; i++) {
					h.CurrentPort = ports[i];
					prices[i] = h.UpgradePrice(5);
					Assert.True(h.Upgrade(5));
					Assert.Equal(0, h.UpgradePrice(5));
				}
				Assert.Equal(new[] { 20, 40, 60 }, prices);
				Assert.Equal(7u, h.ArtefactMask);
				Assert.False(h.Upgrade(5));
				h.CurrentPort = ports[3];
				Assert.Equal(int.MaxValue, h.UpgradePrice(5));
				Assert.Equal(80, h.Money);
			}, ports);
		}
	}
}
