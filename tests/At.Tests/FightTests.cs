using System;
using System.Linq;
using At;
using Xunit;

namespace At.Tests
{
	// The card fight: the rules of a round and how a fight ends.
	public class FightTests
	{
		// A Random whose every draw is v, so a round's outcome is fixed.
		class FixedRandom : Random
		{
			double v;
			public FixedRandom(double v) { this.v = v; }
			protected override double Sample() { return v; }
		}

		// A pad that releases one attack slot (0 X, 1 B, 2 A) once.
		class SlotPad : AtBaseGamePad
		{
			public int slot = -1;
			public override bool AttackButtonReleased(int attack)
			{
				bool r = attack == slot;
				if (r)
					slot = -1;
				return r;
			}
		}

		static Monster NewMonster(AtGame g, Match m, int level, params string[] cards)
		{
			Monster mon = new Monster();
			mon.ClearAttacks();
			foreach (string c in cards)
				mon.AddAttack(level, g.CardDefinitionsByName[c]);
			m.AddPlayer(mon);
			return mon;
		}

		static HumanPlayer NewHuman(Match m)
		{
			HumanPlayer h = new HumanPlayer();
			h.InitAttacks();
			m.AddPlayer(h);
			return h;
		}

		static string R(string s, int n)
		{
			return string.Concat(Enumerable.Repeat(s, n));
		}

		// Single player > Easy > Map1E, no tutorial hints, the goal and turn 1 confirmed; the ship
		// is at (1,1). Then n turns end with A on the ship, each next turn's message confirmed.
		static string Map1E(int n)
		{
			return "wait 10\nA\nwait 5\nA\n\nA\n\nA\nwait 3\nA\nwait 10\nB\nwait 3\nA\nwait 3\nA\nwait 3\n" + R("A\nwait 200\nA\nwait 3\n", n);
		}

		// X, B and A in turn: each plays the card showing it, if there is one; A closes the result.
		static readonly string Cards = R("X\nwait 20\nB\nwait 20\nA\nwait 20\n", 25);

		static string[] Rounds(string log)
		{
			return log.Split('\n').Where(l => l.StartsWith("CommandFight.Execute: Result=")).Select(l => l.Substring(29)).ToArray();
		}

		[Fact]
		public void TheShipSailsOntoAMonsterAndFightsItToTheLastCard()
		{
			Match m = null;
			// In turn 6 the Giant Crab (id 1, three level 1 cards) lies at (0,1), left of the ship.
			string log = GameRun.Play(Map1E(5) + "DPadLeft\n\nA\nwait 60\n" + Cards, after: g => m = g.match);
			Assert.Contains("player.Id=0 Command.Id=HumanMove Command.Data=12 \n", log);
			Assert.Contains("SignalCommand: player.Id=0 Command.Id=StartFight Command.Data=16 1 0 0 0 \nCommandStartFight.Execute: Victim=1\ncue: FightingWindowOpen\n", log);
			// X plays the ship's scissors each round: against scissors, stone and paper.
			Assert.Equal(new[] { "AttackerWon attacker_attack=2 victim_attack=1", "AttackerWon attacker_attack=2 victim_attack=1",
				"AttackerWon attacker_attack=2 victim_attack=0" }, Rounds(log));
			Assert.Contains("cue: attack_scissors\ncue: attack_scissors_lose\n", log);
			Assert.Contains("cue: WindowOpens\n   Match SignalCommand: KillPlayer\ncue: FightWon\n", log);
			Assert.Equal(121, m.single_human_player.Money);
			Assert.DoesNotContain(new ValidMonsters(m), p => p.Id == 1);
			Assert.NotEqual(Match.State.PlayerAttack, m.state);
		}

		[Fact]
		public void AMonsterAttacksTheShipInRangeOnItsTurn()
		{
			Match m = null;
			// The ship stays at (1,1); in turn 6 the Giant Crab sails onto it from (0,1).
			string log = GameRun.Play(Map1E(6) + Cards, after: g => m = g.match);
			Assert.Contains("SignalCommand: player.Id=1 Command.Id=StartFight Command.Data=16 0 0 0 0 \nCommandStartFight.Execute: Victim=0\ncue: FightingWindowOpen\n", log);
			// The crab plays first; the ship answers with its stone (A) twice, then its scissors (X).
			Assert.Equal(new[] { "VictimWon attacker_attack=1 victim_attack=0", "AttackerWon attacker_attack=1 victim_attack=0",
				"VictimWon attacker_attack=1 victim_attack=1", "VictimWon attacker_attack=0 victim_attack=1" }, Rounds(log));
			Assert.NotEqual(Match.State.PlayerAttack, m.state);
		}

		[Fact]
		public void TwoHotSeatShipsFightEachChoosingOnItsOwnTurnOfThePad()
		{
			Match m = null;
			// Full version: Hot seat, map MapMedium1, no computer players, seat two taken. Player1
			// (id 9) waits at (1,1); Player2 (id 10, from (26,1)) aims the cursor at (1,1) each turn.
			string start = "pads 2\nwait 10\nA\nwait 5\nDPadDown\n\nA\n\nA\n\nDPadDown\n\nDPadDown\n\nDPadLeft\n\nDPadDown\n\nDPadDown\n\nDPadLeft\n\nDPadLeft\n\nDPadDown\n\nA\nwait 3\nDPadRight\n\nDPadUp\n\nDPadUp\n\nA\nwait 10\nA\nwait 3\n";
			string p1 = "A\nwait 3\nA\nwait 3\n", p2 = "A\nwait 3\n" + R("DPadLeft\n\nDPadUp\n\n", 30) + "DPadRight\n\nDPadDown\n\nA\nwait 200\n";
			string log = GameRun.Play(start + p1 + "A\nwait 3\n" + p2 + R(p1 + p2, 8) + Cards, paid: true, after: g => m = g.match);
			Assert.Contains("SignalCommand: player.Id=10 Command.Id=StartFight Command.Data=16 9 0 0 0 \nCommandStartFight.Execute: Victim=9\ncue: FightingWindowOpen\n", log);
			// Player2 plays first (X, scissors), then Player1 on the next button (B, paper), and so on.
			Assert.Equal(new[] { "AttackerWon attacker_attack=2 victim_attack=1", "AttackerWon attacker_attack=2 victim_attack=0",
				"VictimWon attacker_attack=0 victim_attack=0", "AttackerWon attacker_attack=1 victim_attack=0" }, Rounds(log));
			// Player1 is beaten, not sunk: it pays 3 levels x 3 gold to Player2.
			Assert.Contains("cue: FightWon\ncue: FightLost\n", log);
			Assert.Equal(new[] { 91, 109 }, new[] { m.GetPlayerById(9).Money, m.GetPlayerById(10).Money });
			Assert.True(m.GetPlayerById(9).Alive);
		}

		[Fact]
		public void StoneBeatsScissorsBeatPaperBeatStoneAndTheBonusIsWorthOneLevel()
		{
			Assert.Equal(2, Combat.GetBonus(AttackType.STONE, AttackType.SCISSORS));
			Assert.Equal(2, Combat.GetBonus(AttackType.SCISSORS, AttackType.PAPER));
			Assert.Equal(2, Combat.GetBonus(AttackType.PAPER, AttackType.STONE));
			Assert.Equal(0, Combat.GetBonus(AttackType.SCISSORS, AttackType.STONE));
			Assert.Equal(0, Combat.GetBonus(AttackType.STONE, AttackType.STONE));

			GameRun.InMatch(8, 8, (g, m) =>
			{
				// The human's cards are stone, paper, scissors at level 1; the monster's scissors,
				// stone at level 1 and paper at level 3.
				HumanPlayer h = NewHuman(m);
				Monster mon = NewMonster(g, m, 1, "card_scissors_1", "card_stone_1");
				mon.AddAttack(3, g.CardDefinitionsByName["card_paper_2"]);
				Combat c = new Combat(m, h, mon);
				Func<int, int, double, Combat.FightResult> round = (a, v, draw) =>
				{
					m.Rnd = new FixedRandom(draw);
					c.attacker_chosen_attack = a;
					c.victim_chosen_attack = v;
					return c.FightCompute();
				};
				// Stone on scissors: 4 against 2, the attacker wins while the draw is below 2/3.
				Assert.Equal(Combat.FightResult.AttackerWon, round(0, 0, 0.66));
				Assert.Equal(Combat.FightResult.VictimWon, round(0, 0, 0.67));
				// Scissors on stone: 2 against 4.
				Assert.Equal(Combat.FightResult.VictimWon, round(2, 1, 0.34));
				// Scissors on a level 3 paper: 4 against 6, the level outweighs the bonus.
				Assert.Equal(Combat.FightResult.AttackerWon, round(2, 2, 0.39));
				Assert.Equal(Combat.FightResult.VictimWon, round(2, 2, 0.41));
			});
		}

		[Fact]
		public void TheLoserOfARoundLosesItsCardAndTheLastCardEndsTheFight()
		{
			GameRun.InMatch(8, 8, (g, m) =>
			{
				HumanPlayer h = NewHuman(m);
				Monster mon = NewMonster(g, m, 2, "card_stone_1", "card_paper_1");
				Combat c = new Combat(m, h, mon);
				c.attacker_chosen_attack = 1;
				c.victim_chosen_attack = 0;
				c.SetDrawAttacks();
				c.Fight(Combat.FightResult.AttackerWon, 1, 0);
				// The drawing keeps the cards as they were before the round.
				Assert.Equal(2, c.draw_victim_attacks_left.Count);
				Assert.Equal(AttackType.STONE, c.draw_victim_chosen_attack.type);
				Assert.Equal(1, c.draw_attacker_chosen_attack_index);
				Assert.Equal(AttackType.PAPER, c.last_attacker_attack.type);
				Assert.Equal(3, c.attacker_attacks_left.Count);
				Assert.Equal(AttackType.PAPER, Assert.Single(c.victim_attacks_left).type);

				c.Fight(Combat.FightResult.VictimWon, 2, 0);
				Assert.Equal(2, c.attacker_attacks_left.Count);
				c.Fight(Combat.FightResult.AttackerWon, 0, 0);
				Assert.Empty(c.victim_attacks_left);
				// The ships keep their own cards; a fight works on copies.
				Assert.Equal(3, h.Attacks.Count);
				Assert.Equal(2, mon.Attacks.Count);
			});
		}

		[Fact]
		public void EachPadButtonPlaysTheCardThatShowsIt()
		{
			GameRun.InMatch(8, 8, (g, m) =>
			{
				HumanPlayer h = NewHuman(m);
				HumanPlayer v = NewHuman(m);
				SlotPad pad = new SlotPad();
				v.gamepad = pad;
				// The victim's cards in another order: scissors, stone.
				v.ClearAttacks();
				v.AddAttack(1, g.CardDefinitionsByName["card_scissors_1"]);
				v.AddAttack(1, g.CardDefinitionsByName["card_stone_1"]);
				Combat c = new Combat(m, h, v);
				Assert.Equal(-1, v.ChooseAttack(false, c));
				// A (slot 2) shows on stone, X (slot 0) on scissors, B (slot 1) on paper.
				pad.slot = 2;
				Assert.Equal(1, v.ChooseAttack(false, c));
				pad.slot = 0;
				Assert.Equal(0, v.ChooseAttack(false, c));
				pad.slot = 1;
				Assert.Equal(-1, v.ChooseAttack(false, c));
			});
		}

		[Fact]
		public void ABeatenShipIsNotSunkAMonsterTakesHalfItsCargoAndAnAttackerGoesBack()
		{
			GameRun.InMatch(8, 8, (g, m) =>
			{
				HumanPlayer h = NewHuman(m);
				Monster mon = NewMonster(g, m, 1, "card_stone_1");
				h.Goods[0] = 5;
				h.Goods[1] = 1;
				// Paid 20 for the tea: what stays on board keeps its share of the price.
				h.GoodsPriceSum[0] = 20;
				h.ShipX = h.ShipY = mon.ShipX = mon.ShipY = 4;
				h.LastPosition = new MapPathPoint(3, 4);
				m.combat = new Combat(m, h, mon);
				h.BuildLooserMsg(mon);
				Assert.Equal("-3 Tea, -1 Spice", h.LooserMsg);
				h.AttackLost(mon);
				Assert.Equal(new[] { 2, 0, 0 }, h.Goods);
				Assert.Equal(8, h.GoodsPriceSum[0]);
				Assert.True(h.Alive);
				Assert.Equal(3, h.ShipX);
			});
		}
	}
}
