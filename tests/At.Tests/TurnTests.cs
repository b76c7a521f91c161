using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using At;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace At.Tests
{
	// A turn on Map1E and in hot-seat, exploring, the pickups; the reachable tiles, the turn
	// passing and the trial limit they rest on.
	public class TurnTests
	{
		// Single player > Easy > Map1E, no tutorial, the goal and the turn-start message confirmed;
		// then the pickups go (their tiles clear on the next frame). The ship is at (1,1); (1,2) to
		// (1,8) and (2,1) to (2,4) are open sea.
		const string Map1E = "wait 10\nA\nwait 5\nA\n\nA\n\nA\nwait 3\nA\nwait 10\nB\nwait 3\nA\nwait 3\nA\nwait 3\n#do\nwait 2\n";
		// Cursor one tile, A, the move shown, its message confirmed.
		const string Down = "DPadDown\n\nA\nwait 30\nA\nwait 3\n";

		static string PlayMap1E(string script, params Action<Match>[] hooks)
		{
			Action<Match> clear = m => { foreach (Pickup p in new ValidPickups(m).ToList()) p.Destroy(); };
			return GameRun.PlayHooked(Map1E + script, hooks.Prepend(clear).ToArray());
		}

		static HumanPlayer Human(Match m)
		{
			return m.single_human_player;
		}

		static void Spawn(Match m, int x, int y, Pickup.Type t)
		{
			m.SignalCommand(new CommandSpawnPickup(x, y, t));
			m.FlushLocalCommands();
		}

		[Fact]
		public void ATurnMovesTheShipAndPassesToTheOthers()
		{
			string log = PlayMap1E("Y\n\nDPadRight\n\n#do\nB\n\nDPadDown\n\nA\nwait 30\nA\nwait 60\n#do\n",
				m => Assert.Equal(new[] { 1, 1 }, new[] { Human(m).ShowInfo ? 1 : 0, Human(m).ShowInfoTab }),
				m => Assert.Equal(new[] { 1, 2, 0 }, new[] { Human(m).ShipX, Human(m).ShipY, Human(m).TileMovesInThisTurn }));
			GameRun.InOrder(log, "msg=Turn 1: your move, Player1", "cue: Confirmation", "player.Id=0 Command.Id=HumanCursorMove Command.Data=10 1 2",
				"player.Id=0 Command.Id=HumanMove", "player.Id=0 Command.Id=StartMove", "cue: ShipMovement", "player.Id=0 Command.Id=EndMove",
				"player.Id=0 Command.Id=HumanTurnFinished", "player.Id=1 Command.Id=StartMove", "PlayersInTurn 2:", "msg=Turn 2: your move, Player1");
		}

		[Fact]
		public void HotSeatHandsTheTurnToTheSecondHuman()
		{
			// Multiplayer > Local > "Start game", seat two taken; each player confirms the goal
			// and the turn start, the first ends the turn on the ship, the second moves the cursor.
			string lobby = "pads 2\nwait 10\nA\nwait 5\nDPadDown\n\nA\n\nA\n\n" + string.Concat(Enumerable.Repeat("DPadDown\n\n", 5)) + "A\nwait 3\n";
			string log = GameRun.PlayHooked(lobby + "DPadRight\n\nDPadUp\n\nDPadUp\n\nA\nwait 10\nA\nwait 3\nA\nwait 3\nA\nwait 3\nA\nwait 3\nA\nwait 3\nDPadRight\n\nDPadLeft\n\n");
			GameRun.InOrder(log, "msg=Turn 1: your move, Player1", "player.Id=0 Command.Id=HumanTurnFinished", "msg=Turn 1: your move, Player2", "player.Id=1 Command.Id=HumanCursorMove");
		}

		[Fact]
		public void ExploringRevealsTilesAroundTheShipAndAMapShowsAPort()
		{
			string log = PlayMap1E("#do\nDPadDown\n\nDPadDown\n\nA\nwait 30\nA\nwait 3\n#do\n",
				m =>
				{
					Assert.False(Human(m).VisibleBitmap[2, 6]);
					Spawn(m, 1, 3, Pickup.Type.Map);
				},
				m =>
				{
					HumanPlayer h = Human(m);
					// (1,5), two tiles below the ship, in bordered coordinates; its clouds clear.
					Assert.True(h.VisibleBitmap[2, 6]);
					Assert.NotNull(h.VisibleBitmapMovement[2, 6]);
					// A port farther than the ship sees on its way.
					Assert.Contains(m.Map.Ports, p => h.VisibleBitmap[p.X + 1, p.Y + 1] && h.DistanceTo(p.X, p.Y) > 4);
				});
			GameRun.InOrder(log, "Command.Id=PickupMap", "Command.Id=RevealMap");
		}

		[Fact]
		public void PickupsRunTheirCommands()
		{
			int money = 0;
			// Money, cargo, whirlpool: three moves, then the turn ends.
			string log = PlayMap1E("#do\nDPadRight\n\nA\nwait 30\nA\nwait 3\n" + Down + Down + "wait 5\n#do\n",
				m =>
				{
					money = Human(m).Money;
					Spawn(m, 2, 1, Pickup.Type.Money);
					Spawn(m, 2, 2, Pickup.Type.Cargo);
					Spawn(m, 2, 3, Pickup.Type.Whirpool);
				},
				m =>
				{
					HumanPlayer h = Human(m);
					Assert.True(h.Money > money);
					Assert.True(h.Goods.Sum() > 0);
					Assert.True((h.ShipX - 2) * (h.ShipX - 2) + (h.ShipY - 3) * (h.ShipY - 3) > 64);
				});
			GameRun.InOrder(log, "msg=You found", "CommandPickupCargo.Execute: good=", "Command.Id=GiveGood", "Command.Id=PickupWhirpool",
				"Command.Id=SetPlayerPosition", "player.Id=0 Command.Id=HumanTurnFinished");

			// Extra speed for the next turn, then a monster that fights the ship.
			log = PlayMap1E("#do\n" + Down + Down + "wait 5\n#do\n",
				m =>
				{
					Spawn(m, 1, 2, Pickup.Type.ExtraSpeed);
					Spawn(m, 1, 3, Pickup.Type.Monster);
				},
				m =>
				{
					Assert.Equal(2, Human(m).ExtraSpeedTurn);
					Assert.Equal(Match.State.PlayerAttack, m.state);
				});
			GameRun.InOrder(log, "Command.Id=PickupExtraSpeed", "msg=A fair wind! You can sail further next turn.", "Command.Id=PlayerOp", "Match SignalCommand: SpawnMonster", "CommandStartFight.Execute");
		}

		// A pad whose buttons in released are released every frame.
		class Pad : AtBaseGamePad
		{
			public Buttons released;
			public override bool ButtonReleased(Buttons b) { return (released & b) != 0; }
			public override int GetPlayerIndex() { return 0; }
		}

		// A loaded game with a match on an empty 8x8 map (nothing spawns), humans at (0,0) and (7,7).
		static void InMatch(Action<AtGame, Match, HumanPlayer[]> body)
		{
			GameRun.InMatch(8, 8, (g, m) =>
			{
				m.PickupMaxCount = m.MonsterMaxCount = 0;
				HumanPlayer[] h = new HumanPlayer[2];
				for (int i = 0; i < 2; i++)
				{
					h[i] = new HumanPlayer("h" + i, i, Color.White, new Pad());
					h[i].ShipX = h[i].ShipY = 7 * i;
					m.AddPlayer(h[i]);
				}
				body(g, m, h);
			});
		}

		static void Frames(Match m, int n)
		{
			for (int i = 0; i < n; i++)
				m.Update(1 / 60.0);
		}

		[Fact]
		public void ReachableTilesAndPathsFollowTheMovesLeft()
		{
			InMatch((g, m, h) =>
			{
				HumanPlayer a = h[0];
				m.AddPlayer(Pickup.Create(1, 0, Pickup.Type.Money));
				m.TileAttributes[0, 2].Flags |= TileAttributeFlags.Obstacle;
				a.CmdCursorMove(1, 0);
				// Speed 3: a path stops on the pickup and goes round the island.
				Assert.Equal(new[] { "0,1", "1,0", "1,1", "1,2", "2,1" }, a.PossibleTargetTiles.Select(p => p.x + "," + p.y).OrderBy(s => s));
				Assert.Equal(2, a.CurrentPath.points.Count);
				Assert.Equal("cursor_take", a.CurrentCursor);
				a.CmdCursorMove(2, 0);
				Assert.Null(a.CurrentPath);

				// No way onto the island: nothing moves.
				a.CmdCursorMove(0, 2);
				a.CmdMoveTowards();
				Assert.Empty(a.local_cmds);

				// Towards a far tile: as far as the speed goes.
				a.CmdCursorMove(5, 6);
				a.CmdMoveTowards();
				a.ExecuteLocalCommands();
				Assert.Equal(4, a.MovementPath.points.Count);
				MapPathPoint end = a.MovementPath.GetLastPoint();
				Assert.Equal(3, end.x + end.y);
				Assert.Equal(3, a.TileMovesInThisTurn);
			});
		}

		[Fact]
		public void TheTurnPassesOnAOnTheShipOrWhenTheMovesAreUsed()
		{
			InMatch((g, m, h) =>
			{
				Pad b = (Pad)h[1].gamepad;
				((Pad)h[0].gamepad).released = Buttons.A;
				Frames(m, 4);
				// NewTurn; the goal and the turn start confirmed; A on the ship.
				Assert.Same(h[1], m.GetCurrentPlayer());
				Assert.Equal(1, m.Turn);
				b.released = Buttons.A;
				Frames(m, 2);
				b.released = 0;

				h[1].CmdCursorMove(7, 4);
				h[1].CmdMove();
				Frames(m, 40);
				Assert.Equal(2, m.Turn);
				Assert.Equal(new[] { 0, 0 }, h.Select(p => p.TileMovesInThisTurn));
				Assert.Equal(7 + 4, h[1].ShipX + h[1].ShipY);
			});
		}

		[Fact]
		public void TheTrialEndsAfterTurnSixteen()
		{
			foreach (int trial in new[] { 16, -1 })
				InMatch((g, m, h) =>
				{
					m.TrialTurns = trial;
					m.Turn = 15;
					foreach (HumanPlayer p in h)
						((Pad)p.gamepad).released = Buttons.A;
					for (int i = 0; i < 100 && m.Turn < 17; i++)
					{
						Assert.Null(g.GetNextControlMode());
						m.Update(1 / 60.0);
					}
					m.Update(1 / 60.0);
					Assert.Equal(17, m.Turn);
					Assert.Equal(trial < 0 ? null : "Upsell", g.GetNextControlMode()?.Name);
				});
		}
	}
}
