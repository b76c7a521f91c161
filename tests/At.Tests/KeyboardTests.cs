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
			Assert.Equal(3, GameRun.Count(log, "cue: MenuMovement"));
			Assert.Same(mm.root_menu.menu_items[1].child_menu, mm.cur_menu);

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
	}
}
