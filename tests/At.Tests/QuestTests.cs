using System.Linq;
using At;
using Xunit;

namespace At.Tests
{
	// Quests: offered in ports, accepted, finished for a reward, failed when time runs out.
	public class QuestTests
	{
		// Single player > Easy > Map1E, no tutorial, the goal and the turn-start message confirmed.
		// Its template offers a level 1 fight quest in Puerte Duna and a voyage from Puerte Luna to
		// Puerte Isla; turn 2 adds a voyage from Puerte Coral to Puerte Isla. Each is open until
		// turn 18 or 20 and takes 14 turns.
		const string Map1E = "wait 10\nA\nwait 5\nA\n\nA\n\nA\nwait 3\nA\nwait 10\nB\nwait 3\nA\nwait 3\nA\nwait 3\n";
		const string Leave = "B\nwait 450\nA\nwait 3\n";
		const string QuestsTab = "DPadRight\n\nDPadRight\n\n";

		// The cursor moved dx, dy from the ship and A: the ship sails there, or towards it as far as
		// its moves go; Sail then confirms the next turn's message, Enter stays in the port reached.
		static string Enter(int dx, int dy)
		{
			return Repeat(dx > 0 ? "DPadRight\n\n" : "DPadLeft\n\n", System.Math.Abs(dx)) + Repeat(dy > 0 ? "DPadDown\n\n" : "DPadUp\n\n", System.Math.Abs(dy)) + "A\nwait 450\n";
		}

		static string Sail(int dx, int dy)
		{
			return Enter(dx, dy) + "A\nwait 3\n";
		}

		static string Repeat(string s, int n)
		{
			return string.Concat(Enumerable.Repeat(s, n));
		}

		// Into Puerte Coral in turn 4, its quests tab open.
		static readonly string ToCoral = Map1E + Sail(11, 1) + Sail(9, 0) + Sail(6, 0) + Enter(3, 0) + QuestsTab;
		// The Coral voyage accepted; round the island into Puerte Duna in turn 7, stone upgraded to
		// level 6, the fight quest accepted and out in turn 8, the info screen opened and the second
		// quest chosen.
		static readonly string ToInfo = ToCoral + "A\nwait 5\n" + Leave + Sail(3, 2) + Sail(4, 0) + Enter(2, -1)
			+ "DPadRight\n\n" + Repeat("A\n\n", 5) + "DPadRight\n\nA\nwait 5\n" + Leave + "Y\nwait 5\nDPadDown\nwait 5\n";

		static Quest QuestIn(Match m, string port)
		{
			return m.Map.Ports.Find(p => p.Name == port).Quests.Single();
		}

		[Fact]
		public void APortQuestIsAcceptedOnceAndASecondAcceptIsRefused()
		{
			HumanPlayer h = null;
			Quest q = null;
			string log = GameRun.Play(ToCoral + "A\nwait 5\nA\nwait 5\n", after: g => { h = g.match.single_human_player; q = QuestIn(g.match, "Puerte Coral"); });
			Assert.Contains("Command.Id=HumanAcceptQuest Command.Data=22 0 \ncue: Confirmation\n", log);
			Assert.Contains("Command.Id=HumanAcceptQuest Command.Data=22 0 \ncue: ErrorWarning\nShowPlayerMessage: player=0, msg=You have already accepted this quest.\n", log);
			Assert.Equal(new[] { q }, h.Quests);
			Assert.Equal(4, q.Accepted.Single().StartTurn);
		}

		[Fact]
		public void AVoyageEndsInItsDestinationPortAndPaysItsReward()
		{
			HumanPlayer h = null;
			// From Coral to Puerte Isla (12,12), entered in turn 9.
			string log = GameRun.Play(ToCoral + "A\nwait 5\n" + Leave + Sail(0, 10) + Sail(1, 8) + Sail(-1, 7) + Sail(-1, 4) + Enter(-1, 1),
				after: g => h = g.match.single_human_player);
			Assert.Contains("   Match SignalCommand: ExploreQuestFinished\nShowPlayerMessage: player=0, msg=Your quest for Puerte Isla is complete: you earn 10 gold.\n", log);
			Assert.Equal(110, h.Money);
			Assert.Empty(h.Quests);
		}

		[Fact]
		public void AFightQuestEndsWhenItsMonsterIsBeatenAndPaysItsReward()
		{
			Match m = null;
			// The quest's Sea Snake is attacked at (16,11) in turn 12; X, B and A play the cards.
			string log = GameRun.Play(ToInfo + "Y\nwait 5\n" + Sail(3, 6) + Sail(-1, 7) + Sail(-2, 6) + Sail(0, 6) + Enter(1, 1)
				+ Repeat("X\nwait 20\nB\nwait 20\nA\nwait 20\n", 22), after: g => m = g.match);
			Assert.Contains("cue: FightWon\ncue: Exploration\n   Match SignalCommand: FightQuestFinished\nShowPlayerMessage: player=0, msg=Your quest for Puerte Duna is complete: you earn 15 gold.\n", log);
			// 20 left after the upgrades, 3 x 7 for the fight and 15 for the quest.
			Assert.Equal(56, m.single_human_player.Money);
			Assert.Empty(m.Map.Ports.Find(p => p.Name == "Puerte Duna").Quests);
			Assert.Equal(new[] { "Puerte Isla" }, m.single_human_player.Quests.Select(q => q.GetDestination()));
		}

		[Fact]
		public void AQuestNotFinishedInTimeFailsWithItsMessage()
		{
			HumanPlayer h = null;
			// Accepted in turn 4, the Coral voyage has no turn left in turn 18 (full version: the
			// trial ends at 16).
			string log = GameRun.Play(ToCoral + "A\nwait 5\n" + Leave + Repeat("A\nwait 450\nA\nwait 3\n", 13), paid: true,
				after: g => h = g.match.single_human_player);
			Assert.Contains("msg=Turn 18: your move, Player1.\ncue: WindowOpens\nShowPlayerMessage: player=0, msg=Your quest for Puerte Isla has failed.\n", log);
			Assert.Equal(1, GameRun.Count(log, "has failed"));
			Assert.Empty(h.Quests);
		}

		[Fact]
		public void TheInfoScreenListsTheAcceptedQuests()
		{
			HumanPlayer h = null;
			GameRun.Play(ToInfo, after: g => h = g.match.single_human_player);
			Assert.True(h.ShowInfo);
			Assert.Equal(0, h.ShowInfoTab);
			Assert.Equal(1, h.QuestsIndex);
			Assert.Equal(new[] { "Puerte Isla", "Puerte Duna" }, h.Quests.Select(q => q.GetDestination()));
			Assert.Equal(new[] { 4, 7 }, h.Quests.Select(q => q.Accepted.Single().StartTurn));
		}

		[Fact]
		public void AcceptIsRefusedTwiceAfterTheOfferEndsAndPastFourQuests()
		{
			string log = GameRun.Play(Map1E, after: g =>
			{
				Match m = g.match;
				HumanPlayer h = m.single_human_player;
				Quest fight = QuestIn(m, "Puerte Duna"), voyage = QuestIn(m, "Puerte Luna");
				m.Turn = 18;
				Assert.Equal(0, fight.AcceptByPlayer(h));
				Assert.Equal(-1, fight.AcceptByPlayer(h));
				Assert.Equal(18, fight.Accepted.Single().StartTurn);
				Assert.Equal(new[] { fight }, h.Quests);
				m.Turn = 19;
				Assert.Equal(-2, voyage.AcceptByPlayer(h));
				m.Turn = 18;
				h.Quests.AddRange(new[] { fight, fight, fight });
				// In port the refusal is told with its message.
				h.CurrentPort = m.Map.Ports.Find(p => p.Name == "Puerte Luna");
				new Player.CommandHumanAcceptQuest(0).Execute(g, h);
				Assert.Empty(voyage.Accepted);
				h.Quests.RemoveAt(3);
				Assert.Equal(0, voyage.AcceptByPlayer(h));
				Assert.Single(voyage.Accepted);
			});
			Assert.Contains("cue: ErrorWarning\nShowPlayerMessage: player=0, msg=You cannot take more quests now.\n", log);
		}

		[Fact]
		public void AnOfferEndsAfterItsTurnAndAnAcceptorFailsWhenNoTurnIsLeft()
		{
			GameRun.Play(Map1E, after: g =>
			{
				Match m = g.match;
				HumanPlayer h = m.single_human_player;
				Port duna = m.Map.Ports.Find(p => p.Name == "Puerte Duna"), luna = m.Map.Ports.Find(p => p.Name == "Puerte Luna");
				Quest fight = duna.Quests[0];
				m.Turn = 10;
				fight.AcceptByPlayer(h);
				m.Turn = 18;
				m.UpdateQuests();
				Assert.Single(luna.Quests);
				m.Turn = 23;
				m.UpdateQuests();
				// The voyage nobody took is gone; the fight quest stays while its acceptor has time.
				Assert.Empty(luna.Quests);
				Assert.Equal(new[] { fight }, duna.Quests);
				Assert.Equal(new[] { fight }, h.Quests);
				Assert.Empty(h.FailedQuests);
				m.Turn = 24;
				m.UpdateQuests();
				Assert.Empty(duna.Quests);
				Assert.Empty(h.Quests);
				Assert.Equal(new[] { fight }, h.FailedQuests);
			});
		}

		[Fact]
		public void OnlyTheAcceptorWhoFinishesIsPaidAndAKillByAnotherFailsTheAcceptors()
		{
			HumanPlayer h = null;
			int money = 0;
			string log = GameRun.Play(Map1E, after: g =>
			{
				Match m = g.match;
				h = m.single_human_player;
				money = h.Money;
				Port duna = m.Map.Ports.Find(p => p.Name == "Puerte Duna"), isla = m.Map.Ports.Find(p => p.Name == "Puerte Isla");
				Quest fight = duna.Quests[0], voyage = QuestIn(m, "Puerte Luna");
				// The quest's monster is the last one the template adds.
				Monster target = m.Players.Values.OfType<Monster>().Last();
				fight.AcceptByPlayer(h);
				voyage.AcceptByPlayer(h);
				// The voyage ends on the destination tile, the fight quest with its monster's death.
				h.ShipX = isla.X;
				h.ShipY = isla.Y;
				m.OnKill(h, target);
				m.UpdateQuests();
				m.FlushLocalCommands();
				Assert.Empty(h.Quests);
				Assert.Equal(money + 10 + 15, h.Money);

				// A new fight quest sets a guard of its level near the port; killed by a player
				// without the quest, it fails the acceptor and pays nobody.
				m.SignalCommand(new CommandFightQuest(m, duna, 2));
				m.FlushLocalCommands();
				fight = duna.Quests.Single();
				Monster guard = m.Players.Values.OfType<Monster>().Last();
				Assert.Equal(2, guard.DisplayLevel);
				Assert.True(m.Map.Distance(guard.ShipX, guard.ShipY, duna.X, duna.Y) <= 6);
				fight.AcceptByPlayer(h);
				m.OnKill(m.Players.Values.OfType<ComputerPlayer>().Single(), guard);
				m.UpdateQuests();
				m.FlushLocalCommands();
				Assert.Empty(duna.Quests);
				Assert.Equal(new[] { fight }, h.FailedQuests);
			});
			Assert.Equal(money + 25, h.Money);
			Assert.Contains("msg=Your quest for Puerte Isla is complete: you earn 10 gold.", log);
			Assert.Contains("msg=Your quest for Puerte Duna is complete: you earn 15 gold.", log);
		}
	}
}
