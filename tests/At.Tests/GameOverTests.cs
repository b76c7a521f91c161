using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using At;
using Xunit;

namespace At.Tests
{
	// Winning and losing a match, campaign progress and the settings kept in settings.xml (deleted
	// around each test).
	public class GameOverTests : IDisposable
	{
		const string ToMainMenu = "wait 10\nA\nwait 5\n";
		// Single player > Easy > Map1E, character select, the tutorial question left open.
		const string ToMap1E = ToMainMenu + "A\n\nA\n\nA\nwait 3\nA\nwait 10\n";
		// Then no tutorial, the goal and the turn-start message confirmed; a hook ends the match, A
		// within 4 s is ignored, A after them returns to the main menu.
		const string GameOverOnMap1E = ToMap1E + "B\nwait 3\nA\nwait 3\nA\nwait 3\n#do\nwait 5\n#do\nA\nwait 3\n#do\nwait 240\nA\nwait 3\n#do\n";
		static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.xml");

		public GameOverTests() { File.Delete(SettingsFile); }
		public void Dispose() { File.Delete(SettingsFile); }

		static ComputerPlayer Computer(Match m)
		{
			return new ValidHumanPlayers(m).OfType<ComputerPlayer>().Single();
		}

		// The kill a won fight reports, on the final monster's tile: it meets Map1E's goal.
		static void FinalKill(Match m, Player winner)
		{
			Monster mon = new ValidMonsters(m).First();
			m.FinalMonsterPosition = new MapPathPoint(mon.ShipX, mon.ShipY);
			m.OnKill(winner, mon);
		}

		// Plays GameOverOnMap1E with the final kill by the given player; checks the guard and the
		// return to the main menu; over(game) runs while the result shows.
		static string GameOverBy(Func<Match, Player> winner, Action<AtGame> over)
		{
			return GameRun.Play(GameOverOnMap1E, false, null,
				g => FinalKill(g.match, winner(g.match)),
				g => { Assert.True(g.match.GameOver); over(g); },
				g => Assert.True(g.match.GameOver && GameRun.Mode(g) == "GameControlMode"),
				g => Assert.Equal("MainMenu", GameRun.Mode(g)));
		}

		static BaseMenu GameMenu(AtGame g)
		{
			return (BaseMenu)typeof(GameControlMode).GetField("game_menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g.GetControlMode("GameControlMode"));
		}

		[Fact]
		public void VictoryShowsTheWealthRankingAndAReturnsAfterTheGuard()
		{
			string log = GameOverBy(m => m.single_human_player, g =>
			{
				HumanPlayer hp = g.match.single_human_player;
				// GameControlMode.DrawGameOver shows GameOverVictory for a local human winner.
				Assert.Equal(hp.Id, g.match.WinnerId);
				Assert.True(Match.IsHumanPlayer(hp) && g.IsLocalPlayer(hp));
				// The ranking rows: both players, wealthiest first.
				List<HumanPlayer> r = g.match.GetWealthSortedHumanPlayers();
				Assert.Equal(2, r.Count);
				Assert.True(r[0].Wealth >= r[1].Wealth);
			});
			Assert.Equal(1, GameRun.Count(log, "Match SignalCommand: GameOver"));
		}

		[Fact]
		public void DefeatWhenTheComputerWinsShowsGameOver()
		{
			GameOverBy(Computer, g =>
			{
				Player cp = Computer(g.match);
				Assert.Equal(cp.Id, g.match.WinnerId);
				Assert.False(Match.IsHumanPlayer(cp));
				Assert.False(g.CurrentSettings.MapFinished(1, 0));
			});
		}

		[Fact]
		public void WonCampaignMapIsFlaggedInTheMenuAlsoAfterRestart()
		{
			bool flag = false;
			// After the return: Single player > Easy, whose first entry is Map1E.
			GameRun.Play(GameOverOnMap1E + "A\n\nA\n\n#do\n", false, null, g => FinalKill(g.match, g.match.single_human_player), g => { }, g => { }, g => { },
				g => flag = ((MainMenu)g.GetControlMode("MainMenu")).cur_menu.menu_items[0].flag);
			Assert.True(flag);
			Assert.Contains("<FinishedMaps>8</FinishedMaps>", File.ReadAllText(SettingsFile));

			MainMenu mm = null;
			GameRun.Play(ToMainMenu + "A\n\nA\n\n", after: g => mm = (MainMenu)g.GetControlMode("MainMenu"));
			Assert.True(mm.cur_menu.menu_items[0].flag);
			Assert.False(mm.cur_menu.menu_items[1].flag);
		}

		[Fact]
		public void MusicSliderIsSavedAndBackAfterRestartFromBothSettingsMenus()
		{
			// Help and options > Settings, and the game menu's Settings (Start, down three times).
			string[] paths = { ToMainMenu + "DPadDown\n\nDPadDown\n\nA\n\nDPadDown\n\nDPadDown\n\nA\n\n", ToMap1E + "Start\n\nDPadDown\n\nDPadDown\n\nDPadDown\n\nA\n\n" };
			Func<AtGame, BaseMenu>[] menus = { g => (BaseMenu)g.GetControlMode("MainMenu"), GameMenu };
			for (int i = 0; i < 2; i++)
			{
				File.Delete(SettingsFile);
				float volume = 0;
				// Down twice from 100%, then DPadRight raises it to 90%.
				string log = GameRun.Play(paths[i] + "DPadLeft\n\nDPadLeft\n\nDPadRight\n\n", after: g => volume = g.CurrentSettings.MusicVolume);
				Assert.Equal(3, GameRun.Count(log.Substring(log.LastIndexOf("MenuConfirmation")), "cue: MenuMovement"));
				Assert.Equal(0.9f, volume);
				Assert.Contains("<MusicVolume>0.9</MusicVolume>", File.ReadAllText(SettingsFile));

				int slider = 0;
				GameRun.Play(paths[i], after: g => slider = ((MenuItemPercent)menus[i](g).cur_menu.menu_items[0]).GetValue());
				Assert.Equal(90, slider);
			}
		}

		[Fact]
		public void UnreadableSettingsFileKeepsTheDefaults()
		{
			File.WriteAllText(SettingsFile, "<Settings><MusicVolume>x");
			float volume = 0;
			GameRun.Play(ToMainMenu, after: g => volume = g.CurrentSettings.MusicVolume);
			Assert.Equal(1.0f, volume);
		}

		[Fact]
		public void EachGoalDecidesTheWinnerByItsRule()
		{
			GameRun.Play(ToMap1E, true, g =>
			{
				Match m = g.match;
				HumanPlayer hp = m.single_human_player;
				ComputerPlayer cp = Computer(m);
				WinningCondition w;
				// Menu goals 1 and 3: after 30 or 45 turns the richest player, the computer too, wins.
				foreach (int[] goal in new[] { new[] { 1, 30 }, new[] { 3, 45 } })
				{
					m.SetWinningCondition(goal[0]);
					w = m.WinCondition;
					hp.Money = 10;
					cp.Money = 20;
					m.Turn = goal[1];
					w.Update();
					Assert.Equal(uint.MaxValue, w.GetWinnerId());
					m.Turn++;
					w.Update();
					Assert.Equal(cp.Id, w.GetWinnerId());
				}
				// Menu goals 2 and 4: the wealthiest wins on reaching 1000 or 1500.
				foreach (int[] goal in new[] { new[] { 2, 1000 }, new[] { 4, 1500 } })
				{
					m.SetWinningCondition(goal[0]);
					w = m.WinCondition;
					hp.Money = goal[1] - 1;
					w.Update();
					Assert.Equal(uint.MaxValue, w.GetWinnerId());
					hp.Money = goal[1];
					w.Update();
					Assert.Equal(hp.Id, w.GetWinnerId());
				}
				// Menu goal 0: a kill counts only on the final monster's tile.
				m.SetWinningCondition(0);
				Monster mon = new ValidMonsters(m).First();
				m.OnKill(hp, mon);
				Assert.Equal(uint.MaxValue, m.WinCondition.GetWinnerId());
				FinalKill(m, hp);
				Assert.Equal(hp.Id, m.WinCondition.GetWinnerId());

				// Every monster gone: the human wins.
				w = new KillAllMonstersWinningCondition(m);
				w.Update();
				Assert.Equal(uint.MaxValue, w.GetWinnerId());
				foreach (Monster x in new ValidMonsters(m).ToList())
					m.Players.Remove(x.Id);
				w.Update();
				Assert.Equal(hp.Id, w.GetWinnerId());

				// Every port visited by the human: the human wins.
				w = new VisitAllPortsWinningCondition(m);
				m.state = Match.State.PlayerInPort;
				foreach (Port p in m.Map.Ports)
				{
					Assert.Equal(uint.MaxValue, w.GetWinnerId());
					hp.CurrentPort = p;
					w.Update();
				}
				Assert.Equal(hp.Id, w.GetWinnerId());

				// Quests: only the human's count; with no quest left the goal fails.
				w = new FinishQuestsWinningCondition(m, 1);
				w.QuestFinished(cp, null);
				w.Update();
				Assert.Equal(uint.MaxValue, w.GetWinnerId());
				w.QuestFinished(hp, null);
				w.Update();
				Assert.Equal(hp.Id, w.GetWinnerId());
				w = new FinishQuestsWinningCondition(m, 1);
				m.TotalQuests = 0;
				w.Update();
				Assert.True(w.Failed());
			});
		}

		[Fact]
		public void TutorialWinMessageComesBeforeTheGameOverAndAFailedMatchEndsWithNoWinner()
		{
			GameRun.Play(ToMap1E, true, g =>
			{
				Match m = g.match;
				m.PlayerMessages.Clear();
				m.ActivateTutorialMessages(true);
				m.SetWinningCondition(1);
				m.Turn = 31;
				m.Update(0);
				m.FlushLocalCommands();
				// The next frame, with the message still open, waits for it too.
				m.Update(0);
				m.FlushLocalCommands();
				Assert.False(m.GameOver);
				PlayerMessage pm = m.PlayerMessages.Single();
				Assert.Equal(g.GetText("TutorialWin"), pm.msg);
				pm.h(0);
				m.FlushLocalCommands();
				Assert.True(m.GameOver);
				Assert.Equal(m.single_human_player.Id, m.WinnerId);

				m.GameOver = false;
				m.TutorialMessageShownWin = false;
				m.ActivateTutorialMessages(false);
				m.WinCondition = new FinishQuestsWinningCondition(m, 1);
				m.TotalQuests = 0;
				m.Update(0);
				m.FlushLocalCommands();
				Assert.True(m.GameOver);
				Assert.Equal(uint.MaxValue, m.WinnerId);
			});
		}

		[Fact]
		public void OnlyACampaignMapIsRemembered()
		{
			// A generated map (no campaign index) won by its human.
			GameRun.Play(ToMainMenu + "A\n\nA\n\nDPadDown\n\nDPadDown\n\nDPadDown\n\nA\nwait 3\nA\nwait 10\n", true, g =>
			{
				new CommandGameOver(g.match.single_human_player.Id).Execute(g, null);
				Assert.True(g.match.GameOver);
				Assert.Equal(0u, g.CurrentSettings.FinishedMaps);
			});
		}
	}
}
