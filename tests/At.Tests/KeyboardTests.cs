/*
 * Each test feeds GameRun a script of "key:" lines, sometimes mixed with pad buttons, and checks
 * the printed log or the game's state: cues are counted, commands are found in order, and a "#do"
 * hook reads state mid-run while the after callback reads it at the end. The exit case runs in its
 * own process and is judged by its exit code.
 */
using System.Linq;
using At;
using Xunit;

namespace At.Tests
{
	// The PC keys, merged with player one's pad.
	public class KeyboardTests
	{
		[Fact]
		public void KeysDriveTheStartScreenAndTheMainMenu()
		{
			MainMenu mm = null;
			string log = GameRun.Play("wait 10\nkey:Enter\nwait 5\nkey:Down\n\nkey:Down\n\nkey:Up\n\nkey:Enter\n\n",
				after: g => mm = (MainMenu)g.GetControlMode("MainMenu"));
			// Down, Down, Up gives three cues and nets one step down from item 0, so Enter opens
			// the child menu of root item 1.
			Assert.Equal(3, GameRun.Count(log, "cue: MenuMovement"));
			Assert.Same(mm.root_menu.menu_items[1].child_menu, mm.cur_menu);

			// Enter opens the first entry's submenu; Back must return to the root menu.
			GameRun.Play("wait 10\nkey:Enter\nwait 5\nkey:Enter\n\nkey:Back\n\n",
				after: g => mm = (MainMenu)g.GetControlMode("MainMenu"));
			Assert.Same(mm.root_menu, mm.cur_menu);
		}

		[Fact]
		public void ArrowKeysMoveTheCursorAndKeyAMovesTheShip()
		{
			// Map1E without the tutorial; the pickups go so that (1,2) below the ship is open sea.
			string log = GameRun.PlayHooked("wait 10\nkey:Enter\nwait 5\nA\n\nA\n\nA\nwait 3\nA\nwait 10\nkey:S\nwait 3\nkey:Enter\nwait 3\nkey:A\nwait 3\n#do\nwait 2\n"
				+ "key:Down\n\nkey:A\nwait 30\n",
				m => { foreach (Pickup p in new ValidPickups(m).ToList()) p.Destroy(); });
			GameRun.InOrder(log, "player.Id=0 Command.Id=HumanCursorMove Command.Data=10 1 2", "player.Id=0 Command.Id=HumanMove", "player.Id=0 Command.Id=StartMove");
		}

		[Fact]
		public void KeysAloneStartACampaignMatchAndEscapeTogglesTheGameMenu()
		{
			bool opened = false, closed = true;
			// With "pads 0" only keys can act; the hook reads the menu after the first Escape, the
			// after callback reads it after the second.
			string log = GameRun.Play("pads 0\nwait 10\nkey:Enter\nwait 5\nkey:Enter\n\nkey:Enter\n\nkey:Enter\nwait 3\nkey:Enter\nwait 10\n"
				+ "key:Escape\nwait 2\n#do\nkey:Escape\nwait 2\n", after: g => closed = !g.GameMenuActive, hooks: g => opened = g.GameMenuActive);
			Assert.Contains("PlayersInTurn 1:\n0 Player1 At.HumanPlayer\n", log);
			Assert.True(opened);
			Assert.True(closed);
		}

		[Fact]
		public void KeySOnTheUpsellScreenEndsTheProgramAndKeyDReturns()
		{
			const string ToExit = "pads 0\nwait 10\nkey:Enter\nwait 5\nkey:Up\n\nkey:Enter\nwait 5\n";
			string log;
			// Only the Up before S makes a cue, so the Down sent after S is never handled.
			Assert.Equal(0, GameRun.RunProgram(ToExit + "key:S\nwait 5\nkey:Down\n\n", out log));
			Assert.Equal(1, GameRun.Count(log, "cue: MenuMovement"));

			string mode = null;
			GameRun.Play(ToExit + "key:D\nwait 5\n", after: g => mode = GameRun.Mode(g));
			Assert.Equal("MainMenu", mode);
		}

		[Fact]
		public void KeysDriveTheHotSeatLobby()
		{
			// Multiplayer > Hot seat > the parameter menu's "Start game"; seat two gets character 1.
			string log = GameRun.Play("pads 2\nwait 10\nkey:Enter\nwait 5\nkey:Down\n\nkey:Enter\n\nkey:Enter\n\n"
				+ string.Concat(Enumerable.Repeat("key:Down\n\n", 5)) + "key:Enter\nwait 3\nkey:Right\n\nkey:Up\n\nkey:Up\n\nkey:Enter\nwait 10\n");
			Assert.Contains("PlayersInTurn 1:\n0 Player1 At.HumanPlayer\n1 Player2 At.HumanPlayer\n", log);
		}
	}
}
