using System.Linq;
using At;
using Xunit;

namespace At.Tests
{
	// Every way to start a match from the menus, and the map rules the match start rests on.
	public class MatchStartTests
	{
		const string ToMainMenu = "wait 10\nA\nwait 5\n";
		// Multiplayer > the entry given > down to the parameter menu's last item, "Start game".
		static string ToLobby(string entry)
		{
			return ToMainMenu + "DPadDown\n\nA\n\n" + entry + "A\n\n" + string.Concat(Enumerable.Repeat("DPadDown\n\n", 5)) + "A\nwait 3\n";
		}

		static HumanPlayer[] Humans(Match m)
		{
			return new ValidHumanPlayers(m).Where(Match.IsHumanPlayer).ToArray();
		}

		[Fact]
		public void CampaignMapStartsWithTheHumanAndAComputerPlayer()
		{
			Match m = null;
			string mode = null;
			string log = GameRun.Play(ToMainMenu + "A\n\nA\n\nA\nwait 3\nA\nwait 10\n", after: g => { m = g.match; mode = GameRun.Mode(g); });
			Assert.Equal("GameControlMode", mode);
			Assert.Contains("PlayersInTurn 1:\n0 Player1 At.HumanPlayer\n", log);
			Assert.Contains(" Player 2 At.ComputerPlayer\n", log);
			Assert.Equal(16, m.TrialTurns);
			HumanPlayer hp = m.single_human_player;
			ComputerPlayer cp = new ValidHumanPlayers(m).OfType<ComputerPlayer>().Single();
			Assert.Equal(new[] { "player_ship_0", "player_ship_1" }, new[] { hp.MapIcon, cp.MapIcon });
			Assert.Equal(0, hp.gamepad.GetPlayerIndex());
			Assert.Equal(3, hp.Attacks.Count);
			Assert.Equal(new[] { 1, 1, 18, 1 }, new[] { hp.ShipX, hp.ShipY, cp.ShipX, cp.ShipY });
			Assert.Equal(4, new ValidMonsters(m).Count());
		}

		[Fact]
		public void GeneratedMapsOfEachSizeStartInTheFullVersion()
		{
			int[,] sizes = { { 20, 20 }, { 28, 22 }, { 36, 28 } };
			for (int i = 0; i < 3; i++)
			{
				Match m = null;
				string log = GameRun.Play(ToMainMenu + "A\n\nA\n\n" + string.Concat(Enumerable.Repeat("DPadDown\n\n", 3 + i)) + "A\nwait 3\nA\nwait 10\n", paid: true, after: g => m = g.match);
				Assert.Contains("PlayersInTurn 1:\n0 Player1 At.HumanPlayer\n1 Player 2 At.ComputerPlayer\n", log);
				Assert.Equal(new[] { sizes[i, 0], sizes[i, 1] }, new[] { m.MapWidth, m.MapHeight });
				Assert.NotEmpty(m.Map.Islands);
				Assert.Equal(-1, m.TrialTurns);
			}
		}

		[Fact]
		public void HotSeatStartsWithBothSeatsOnOnePad()
		{
			Match m = null;
			// Trial: the parameters stay at medium, a generated map and two computer players; the
			// lobby's second seat is filled with character 1.
			string log = GameRun.Play("pads 2\n" + ToLobby("") + "DPadRight\n\nDPadUp\n\nDPadUp\n\nA\nwait 10\n", after: g => m = g.match);
			Assert.Contains("PlayersInTurn 1:\n0 Player1 At.HumanPlayer\n1 Player2 At.HumanPlayer\n2 Player 3 At.ComputerPlayer\n3 Player 4 At.ComputerPlayer\n", log);
			HumanPlayer[] h = Humans(m);
			Assert.Equal(new[] { "player_ship_0", "player_ship_1" }, h.Select(hp => hp.MapIcon));
			Assert.All(h, hp => Assert.Equal(0, hp.gamepad.GetPlayerIndex()));
			Assert.NotEqual(h[0].MapIconMaskColor, h[1].MapIconMaskColor);
		}

		[Fact]
		public void LocalMultiStartsWhenEveryConnectedPadIsReady()
		{
			Match m = null;
			// Pad 2 moves to character 3 and is ready; pad 1 is ready with character 0.
			string log = GameRun.Play("pads 2\n" + ToLobby("DPadDown\n\n") + "2:DPadDown\n\n2:A\nwait 5\nA\nwait 10\n", paid: true, after: g => m = g.match);
			Assert.Contains("PlayersInTurn 1:\n0 Player1 At.HumanPlayer\n1 Player2 At.HumanPlayer\n", log);
			HumanPlayer[] h = Humans(m);
			Assert.Equal(new[] { "player_ship_0", "player_ship_3" }, h.Select(hp => hp.MapIcon));
			Assert.Equal(new[] { 0, 1 }, h.Select(hp => hp.gamepad.GetPlayerIndex()));
		}

		// Each template and a generated map of each size: islands and ports lie on the map (MapInit
		// indexes them), each port on a sea tile of its own island, the three artefacts in ports;
		// ships, monsters and pickups each on their own tile of open sea.
		[Fact]
		public void MapsKeepIslandsPortsAndShipsInPlace()
		{
			GameRun.Play("wait 10\n", after: g =>
			{
				foreach (string size in new[] { "small", "medium", "large" })
					Assert.Contains(g.maps_dictionary.Values, t => t.Size == size && g.GetText(t.Name)[0] != '[' && t.StartPositions.Count == 8);
				foreach (char d in "EMH")
					for (int i = 1; i <= 3; i++)
						Assert.Equal("campaign", g.maps_dictionary["Map" + i + d].Size);

				foreach (string name in g.maps_dictionary.Keys.Concat(new[] { "small", "medium", "large" }))
				{
					Map map = new Map();
					if (!g.maps_dictionary.ContainsKey(name))
					{
						Map.CreateOptions co = new Map.CreateOptions();
						co.SetSize(name);
						map.Create(g, co);
						foreach (Island a in map.Islands)
							foreach (Island b in map.Islands)
								Assert.True(a == b || a.X + a.Mask.Width < b.X || b.X + b.Mask.Width < a.X || a.Y + a.Mask.Height < b.Y || b.Y + b.Mask.Height < a.Y, name);
					}
					else
						map.CreateFromTemplate(g, name);
					Match m = new Match();
					g.match = m;
					m.MapInit(g, map);
					foreach (Port p in map.Ports)
						Assert.False(p.X < p.Island.X || p.Y < p.Island.Y || p.X >= p.Island.X + p.Island.Mask.Width || p.Y >= p.Island.Y + p.Island.Mask.Height
							|| p.Island.Mask.IsUsed(p.X - p.Island.X, p.Y - p.Island.Y), name + " " + p.Name);
					Assert.Equal(new[] { 0, 1, 2 }, map.Ports.Select(p => p.ArtefactInPort).Where(a => a >= 0).OrderBy(a => a));

					map.CreateFromTemplateAfterInit(g, name);
					map.AddComputerPlayers(8, 1, -1, new int[0]);
					map.AddMonsters(3);
					Assert.Equal(m.Players.Count, m.Players.Values.Select(p => p.ShipX * 1000 + p.ShipY).Distinct().Count());
					foreach (Player p in m.Players.Values)
						Assert.Equal(TileAttributeFlags.Player | (p is Pickup ? TileAttributeFlags.Pickup : 0), m.TileAttributes[p.ShipX, p.ShipY].Flags);
				}
			});
		}
	}
}
