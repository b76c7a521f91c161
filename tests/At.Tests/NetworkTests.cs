using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using At;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Xunit;

// Sets the trial stand-in to paid in the second copy of the program that a test starts: the runtime
// calls this before that copy's Main when DOTNET_STARTUP_HOOKS names this assembly.
internal class StartupHook
{
	public static void Initialize() { Guide.SimulateTrialMode = false; }
}

namespace At.Tests
{
	// System Link (paid): this process is the host, run as GameRun does; a second copy of the
	// program, started by the test, is the client. Each test has a port of its own.
	public class NetworkTests
	{
		const string ToMainMenu = "wait 10\nA\nwait 5\n";
		const string ToMultiplayer = ToMainMenu + "DPadDown\n\nA\n\n";
		const string ToSystemLink = ToMultiplayer + "DPadDown\n\nDPadDown\n\nA\n\n";
		// The game parameters: goal "wealth 1000", no computer players, then Start game.
		const string StartGame = "DPadDown\n\nDPadDown\n\nDPadDown\n\nDPadRight\n\nDPadRight\n\nDPadDown\n\nDPadLeft\n\nDPadLeft\n\nDPadDown\n\nA\nwait 3\n";
		const string Create = ToSystemLink + "A\n\n" + StartGame;
		// After a game over or the end of the session, A (after 3 s) goes to the main menu, where
		// DPadDown makes the client's fifth MenuMovement.
		const string ClientToMainMenu = "wait 200\nA\n\nwait 5\nDPadDown\n\n";

		Process client;
		StringBuilder client_log = new StringBuilder();
		StringWriter host_log = new StringWriter();

		string ClientLog { get { lock (client_log) return client_log.ToString(); } }

		// The host's input: a string is the host's next lines; an Action runs between its frames; a
		// Func<bool> holds it at empty frames, each also letting the client run one, until true
		// (at most 60 s in all, then the input ends).
		class Steps : TextReader
		{
			NetworkTests t;
			Queue<object> steps = new Queue<object>();
			Stopwatch clock = Stopwatch.StartNew();

			public Steps(NetworkTests t, object[] items)
			{
				this.t = t;
				foreach (object s in items)
					foreach (object l in s is string lines ? lines.Substring(0, lines.Length - 1).Split('\n') : new[] { s })
						steps.Enqueue(l);
			}

			public override string ReadLine()
			{
				while (steps.Count > 0 && clock.Elapsed.TotalSeconds < 60)
				{
					object s = steps.Peek();
					if (s is Func<bool> until && !until())
					{
						if (t.client != null)
							t.client.StandardInput.WriteLine("wait 1");
						Thread.Sleep(1);
						return "";
					}
					steps.Dequeue();
					if (s is string line)
						return line;
					if (s is Action a)
						a();
				}
				return null;
			}
		}

		// Lines for the client, which is started by the first of them.
		Action Client(string lines)
		{
			return () =>
			{
				if (client == null)
				{
					ProcessStartInfo psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "At.dll"));
					psi.WorkingDirectory = AppContext.BaseDirectory;
					psi.RedirectStandardInput = true;
					psi.RedirectStandardOutput = true;
					psi.Environment["DOTNET_STARTUP_HOOKS"] = typeof(NetworkTests).Assembly.Location;
					client = Process.Start(psi);
					client.OutputDataReceived += (s, e) => { lock (client_log) client_log.AppendLine(e.Data); };
					client.BeginOutputReadLine();
				}
				client.StandardInput.Write(lines);
			};
		}

		static Func<bool> Until(Func<bool> f) { return f; }

		static Func<bool> Pause(int ms)
		{
			Stopwatch w = null;
			return () => (w ??= Stopwatch.StartNew()).ElapsedMilliseconds >= ms;
		}

		Func<bool> ClientCues(string cue, int n)
		{
			return () => GameRun.Count(ClientLog, "cue: " + cue) >= n;
		}

		Func<bool> HostLogs(string s)
		{
			return () => host_log.ToString().Contains(s);
		}

		static AtGame Game { get { return AtGame.Instance; } }

		static Lobby HostLobby { get { return (Lobby)Game.GetControlMode("Lobby"); } }

		static NetworkSession HostSession { get { return Game.ns ?? HostLobby.ns; } }

		static HumanPlayer Ship(int gamer) { return (HumanPlayer)HostSession.AllGamers[gamer].Tag; }

		static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		// Runs the host through the steps; the client's input ends with the host's, and it must
		// then end without a fault. Returns the host's log.
		string Run(params object[] steps)
		{
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			Environment.SetEnvironmentVariable("AT_SYSTEMLINK_PORT", ((IPEndPoint)l.LocalEndpoint).Port.ToString());
			l.Stop();
			TextReader old_in = Console.In;
			TextWriter old_out = Console.Out;
			Console.SetIn(new Steps(this, steps));
			Console.SetOut(host_log);
			Guide.SimulateTrialMode = false;
			try
			{
				using (AtGame game = new AtGame())
				{
					game.Run();
					if (HostSession != null)
						HostSession.Dispose();
				}
			}
			finally
			{
				Console.SetIn(old_in);
				Console.SetOut(old_out);
				Guide.SimulateTrialMode = true;
				if (client != null)
				{
					client.StandardInput.Close();
					client.WaitForExit();
				}
			}
			if (client != null)
				Assert.Equal(0, client.ExitCode);
			return host_log.ToString();
		}

		// The client goes to Join while the host loads; once the host is in its lobby the client
		// enters Join, which searches, and then joins the game found.
		object[] Joined(params object[] then)
		{
			return new object[] { Client(ToSystemLink + "DPadDown\n\n"), Create, Client("A\nwait 3\n"), ClientCues("MenuConfirmation", 4),
				Pause(300), Client("A\n\n"), Until(() => HostSession.AllGamers.Count == 2) }.Concat(then).ToArray();
		}

		// Both ready: the match starts.
		object[] ToMatch(params object[] then)
		{
			return Joined(new object[] { Client("A\n\n"), Until(() => HostSession.AllGamers[1].IsReady), "A\n\n",
				Until(() => GameRun.Mode(Game) == "GameControlMode") }.Concat(then).ToArray());
		}

		[Fact]
		public void HostLobbyListsTheHostWithItsCharacterAndReadyStateAndBLeaves()
		{
			NetworkGamer host = null;
			byte character = 9;
			Run(Create + "DPadDown\n\n", (Action)(() => { host = HostSession.AllGamers.Single(); character = HostLobby.characters[host.Id]; }),
				"B\n\nwait 3\n");
			Assert.Equal(new object[] { "Player1", true, false, (byte)1 }, new object[] { host.Gamertag, host.IsHost, host.IsReady, character });
			Assert.Equal("MainMenu", GameRun.Mode(Game));
			Assert.Null(HostLobby.ns);
		}

		[Fact]
		public void JoinFindsTheGamePicksACharacterIsReadyAndTheHostStarts()
		{
			string[] tags = null;
			bool ready_before = true;
			string log = Run(Joined(
				(Action)(() => { tags = HostSession.AllGamers.Select(g => g.Gamertag).ToArray(); ready_before = HostSession.AllGamers[1].IsReady; }),
				Client("DPadDown\n\n"), Until(() => HostLobby.characters[1] == 1),
				Client("A\n\n"), Until(() => HostSession.AllGamers[1].IsReady),
				"A\n\n", Until(() => GameRun.Mode(Game) == "GameControlMode")));
			Assert.Equal(new[] { "Player1", "Player2" }, tags);
			Assert.False(ready_before);
			Assert.Contains("PlayersInTurn 1:\n0 Player1 At.HumanPlayer\n1 Player2 At.HumanPlayer\n", log);
			Assert.Equal(new[] { "player_ship_0", "player_ship_1" }, new[] { Ship(0).MapIcon, Ship(1).MapIcon });
			Assert.IsType<PlaybackGamepad>(Ship(1).gamepad);
			Assert.NotNull(Ship(1).sscr);
		}

		[Fact]
		public void JoiningAGameThatEndedAfterTheSearchLeavesTheClientInTheListAndBLeaves()
		{
			// The client's search finds the host's game; the host leaves it before the client's A.
			Run(Client(ToSystemLink + "DPadDown\n\n"), Create, Client("A\nwait 3\n"), ClientCues("MenuConfirmation", 4), Pause(300),
				"B\n\nwait 3\n", Client("A\n\nwait 3\nB\n\nwait 5\nDPadDown\n\n"), ClientCues("MenuMovement", 5));
			Assert.Equal(5, GameRun.Count(ClientLog, "cue: MenuMovement"));
		}

		[Fact]
		public void PlayTheClientsPadReachesTheHostItHearsItsCuesAndGameOverReachesBoth()
		{
			// The client's Back reaches the host's copy of its pad.
			bool back = false;
			Action hear_back = () =>
			{
				ClientScreen cs = Game.GetGameControlMode().LocalPlayerClientScreen;
				ClientScreen.GamepadStateReceived r = cs.ServerGamepadReceiver;
				cs.ServerGamepadReceiver = (id, s) => { back |= s.One(RecorderGamepad.State.EButtons.Back); r(id, s); };
			};
			// The host confirms its two messages and ends its turn (A on the ship); the client's turn
			// opens a message, which the client's A confirms on the host. Then the host wins.
			string log = Run(ToMatch(hear_back,
				"A\n\nA\n\nA\n\n", ClientCues("WindowOpens", 1), Client("Back\n\n"), Until(() => back), Client("A\n\n"), ClientCues("Confirmation", 1),
				(Action)(() => Ship(0).Money = 1000), Until(() => Game.match.GameOver), Pause(300),
				Client(ClientToMainMenu), ClientCues("MenuMovement", 5), HostLogs("Player2 has left the game.")));
			Assert.Contains("ShowPlayerMessage: player=1, msg=Turn 1: your move, Player2.", log);
			Assert.Equal(0u, Game.match.WinnerId);
			Assert.Equal(ClientScreen.TopLevelState.GameOver, Game.GetGameControlMode().LocalPlayerClientScreen.CurTopLevelState);
			// The client's A reaches the main menu only from its game over screen, and its leaving
			// is told on the host.
			Assert.Equal(5, GameRun.Count(ClientLog, "cue: MenuMovement"));
			Assert.Contains("ShowPlayerMessage: player=0, msg=Player2 has left the game.", log);
			Assert.True(back);
		}

		[Fact]
		public void AThirdGamerLeavingTheMatchIsToldOnTheClient()
		{
			// A third gamer, this test's own session (joined off the host's frame thread, which
			// answers it), is ready; it leaves once the match runs.
			Task<NetworkSession> third = null;
			string log = Run(Joined((Action)(() => third = Task.Run(() =>
				NetworkSession.Join(NetworkSession.EndFind(NetworkSession.BeginFind(NetworkSessionType.SystemLink, 1, null, null, null)).Single()))),
				Until(() => third.IsCompleted), (Action)(() => third.Result.LocalGamers[0].IsReady = true),
				Until(() => HostSession.AllGamers.Count == 3 && HostSession.AllGamers[2].IsReady), Client("A\n\n"), Until(() => HostSession.AllGamers[1].IsReady),
				"A\n\n", Until(() => GameRun.Mode(Game) == "GameControlMode"), Pause(300), (Action)(() => third.Result.Dispose()),
				HostLogs("Player3 has left the game."), Pause(500)));
			Assert.Contains("ShowPlayerMessage: player=1, msg=Player3 has left the game.", log);
		}

		[Fact]
		public void HostQuittingEndsTheSessionAndTheClientReturnsToTheMainMenu()
		{
			Run(ToMatch("Start\n\nDPadDown\n\nDPadDown\n\nDPadDown\n\nDPadDown\n\nA\n\nA\nwait 3\n", Pause(300),
				Client(ClientToMainMenu), ClientCues("MenuMovement", 5)));
			Assert.Equal("MainMenu", GameRun.Mode(Game));
			Assert.Equal(5, GameRun.Count(ClientLog, "cue: MenuMovement"));
		}

		[Fact]
		public void OpsGiveTheScreenItsPlayerIdAndMapOneFrameAfterAnotherAndABrokenFrameIsRefused()
		{
			// The host alone is everyone: its ready starts a match of one, drawn from its own ops.
			ClientScreen fresh = null;
			Run(Create + "A\n\n", Until(() => GameRun.Mode(Game) == "GameControlMode"), "wait 3\n", (Action)(() =>
			{
				// A new screen drawn with its map and no target tiles or cursor yet; a message for
				// the front with none on show.
				ServerScreen ss = Ship(0).sscr;
				fresh = new ClientScreen(Game);
				ss.Read();
				ss.InitMap();
				ss.AddMessage(new PlayerMessage { msg = "front" }, true);
				fresh.Execute(ss.Read());
				fresh.Draw(0, 0);
			}));
			Assert.Equal("front", fresh.Messages.Single().msg);
			HumanPlayer hp = Ship(0);
			Match m = Game.match;
			ClientScreen cs = Game.GetGameControlMode().LocalPlayerClientScreen;
			Assert.Equal(hp.Id, cs.PlayerId);
			Assert.Equal(new[] { m.MapWidth, m.MapHeight, m.Map.Islands.Count }, new[] { Field<int>(cs, "MapWidth"), Field<int>(cs, "MapHeight"), Field<List<Island>>(cs, "Islands").Count });
			Assert.False(Field<bool[,]>(cs, "Clouds")[hp.ShipX + 1, hp.ShipY + 1]);

			hp.CursorX = 2;
			hp.sscr.CursorMoved();
			hp.sscr.SetVisitedPorts();
			byte[] ops = ((MemoryStream)hp.sscr.Read()).ToArray();
			cs.Execute(new MemoryStream(ops));
			Assert.Equal(2, cs.CursorX);
			ops[ops.Length - 1] ^= 1;
			Assert.Throws<RemoteOpsBadStreamException>(() => cs.Execute(new MemoryStream(ops)));
		}

		[Fact]
		public void OnlineCreateAndJoinAnswerNotAvailableAndBLeaves()
		{
			const string ToOnline = ToMultiplayer + "DPadUp\n\nA\n\n";
			bool net_ok = true;
			Run(ToOnline + "A\n\n" + StartGame, (Action)(() => net_ok = HostLobby.NetIsOk), "B\n\nwait 3\n");
			Assert.False(net_ok);
			Assert.Equal("MainMenu", GameRun.Mode(Game));

			string mode = null;
			object find = 1;
			Run(ToOnline + "DPadDown\n\nA\nwait 3\n", (Action)(() =>
			{
				mode = GameRun.Mode(Game);
				find = Field<object>(Game.GetControlMode("Join"), "find_result");
			}), "B\n\nwait 3\n");
			Assert.Equal("Join", mode);
			Assert.Null(find);
			Assert.Equal("MainMenu", GameRun.Mode(Game));
		}
	}
}
