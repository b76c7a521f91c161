using At;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace At.Tests
{
	// The start screen and the main menu's entries, in trial (the stand-in answers unpaid).
	public class MenuTests
	{
		const string ToMainMenu = "wait 10\nA\nwait 5\n";

		MainMenu Menu(AtGame game)
		{
			return (MainMenu)game.GetControlMode("MainMenu");
		}

		[Fact]
		public void StartLoadsEveryScreenWaitsThenAGoesToTheMainMenu()
		{
			string waiting_mode = null;
			string log = GameRun.Play("wait 200\n", after: g => waiting_mode = GameRun.Mode(g));
			Assert.Equal(27, GameRun.Count(log, "Screen.LoadFromXMLFile: Content/def/screen/"));
			Assert.Contains("LoadGameData end", log);
			Assert.Equal("StartScreen", waiting_mode);

			string mode = null;
			log = GameRun.Play(ToMainMenu, after: g => mode = GameRun.Mode(g));
			Assert.Contains("cue: MenuConfirmation", log);
			Assert.Equal("MainMenu", mode);
		}

		[Fact]
		public void MainMenuMovesOpensAndGoesBackSkippingFullVersionEntries()
		{
			MainMenu mm = null;
			int active = -1;
			// Down, up, down again; A opens single player, whose down skips the disabled entries;
			// B goes back.
			string log = GameRun.Play(ToMainMenu + "DPadDown\n\nDPadUp\n\nA\n\nDPadDown\n\n", after: g =>
			{
				mm = Menu(g);
				active = mm.cur_menu.active_menu_item;
			});
			Assert.Equal(2, GameRun.Count(log, "cue: MenuMovement"));
			Assert.Equal(0, active);
			Assert.Equal(3, mm.cur_menu.menu_items.Count);
			Assert.True(mm.cur_menu.menu_items[1].disabled && mm.cur_menu.menu_items[2].disabled);

			GameRun.Play(ToMainMenu + "A\n\nB\n\n", after: g => mm = Menu(g));
			Assert.Same(mm.root_menu, mm.cur_menu);
			Assert.Contains(mm.root_menu.menu_items, i => i.text == "Unlock full game");
		}

		[Fact]
		public void UnlockAsksTheMarketplaceAndStaysInTrial()
		{
			MainMenu mm = null;
			string log = GameRun.Play(ToMainMenu + "DPadDown\n\nDPadDown\n\nDPadDown\n\nA\nwait 5\n", after: g => mm = Menu(g));
			Assert.Contains("guide: ShowMarketplace", log);
			Assert.True(Guide.IsTrialMode);
			Assert.Equal(5, mm.root_menu.menu_items.Count);
		}

		[Fact]
		public void ExitInTrialOpensUpsellWhereBEndsAndXReturns()
		{
			const string ToExit = ToMainMenu + "DPadUp\n\nA\nwait 5\n";
			string mode = null;
			GameRun.Play(ToExit, after: g => mode = GameRun.Mode(g));
			Assert.Equal("Upsell", mode);

			// B ends the program before the rest of the script: the later DPadDown makes no sound.
			string log = GameRun.Play(ToExit + "B\nwait 5\nDPadDown\n\n");
			Assert.Equal(1, GameRun.Count(log, "cue: MenuMovement"));
			Assert.Contains("UnloadContent", log);

			GameRun.Play(ToExit + "X\nwait 5\n", after: g => mode = GameRun.Mode(g));
			Assert.Equal("MainMenu", mode);
			Assert.True(Guide.IsTrialMode);
		}

		[Fact]
		public void HelpPagesControlsAndCreditsOpenAndReturn()
		{
			MainMenu mm = null;
			const string ToHelp = ToMainMenu + "DPadDown\n\nDPadDown\n\nA\n\n";
			// How to play: three page turns to the last page, a fourth does nothing; B returns.
			string log = GameRun.Play(ToHelp + "A\n\nA\n\nA\n\nA\n\nDPadRight\n\nB\n\n", after: g => mm = Menu(g));
			Assert.Equal(2 + 3, GameRun.Count(log, "cue: MenuMovement"));
			Assert.Equal(4, mm.cur_menu.menu_items.Count);

			// Controls opens and closes.
			GameRun.Play(ToHelp + "DPadDown\n\nA\n\nB\n\n", after: g => mm = Menu(g));
			Assert.Equal(1, mm.cur_menu.active_menu_item);
			Assert.Equal(4, mm.cur_menu.menu_items.Count);

			// Credits scroll on their own and B returns at once.
			log = GameRun.Play(ToHelp + "DPadUp\n\nA\nwait 60\nB\n\n", after: g => mm = Menu(g));
			Assert.Equal(3, mm.cur_menu.active_menu_item);
			Assert.Contains("cue: MenuCancelation", log);
		}

		[Fact]
		public void ProgramEndsWithExitCodeZeroWhenItsInputEnds()
		{
			string log;
			Assert.Equal(0, GameRun.RunProgram(ToMainMenu + "DPadDown\n\n", out log));
			Assert.Contains("cue: MenuMovement", log);
		}
	}
}
