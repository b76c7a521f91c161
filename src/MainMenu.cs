/*
 * Runs the title-screen menu and turns each menu choice into a running game. BuildMenu assembles a
 * tree of single-player, multiplayer, help/settings and exit entries. Each game-start handler
 * follows the same sequence: create a Match and store it in game.match, build a Map, call MapInit,
 * add human, computer and monster players, call PlayerInit and SetupNormalGame, then switch to
 * "GameControlMode" (or first to a show screen). Draw pans a large background picture in a random
 * bouncing direction and can fade a logo out after the menu is entered. The nested menus handle
 * character choice for one player, a hot-seat lobby run from one pad, and a local lobby with one
 * slot per connected pad.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace At
{
	/// <summary>
	/// Pos and Dir hold the background pan state. Enter copies them from the StartScreen mode, so
	/// the pan picks up where that screen left it.
	/// </summary>
	public class MainMenu : BaseMenu
	{
		/// <summary>
		/// Pan speed on each moving axis, in texture pixels per second of real time. A diagonal
		/// entry in DirTab moves S on both axes, which is about 85 pixels per second overall.
		/// </summary>
		public const float S = 60.0f; // [pixels/sec]
		/// <summary>
		/// While set, Enter records enter_time and Draw fades the logo. Draw clears it once the
		/// fade reaches zero alpha.
		/// </summary>
		bool fade_in;
		/// <summary>
		/// Real-time seconds at which the menu was entered. This is the start of the 1.5 second
		/// logo fade.
		/// </summary>
		double enter_time;
		/// <summary>
		/// Top-left corner of the visible window inside the background picture's rectangle, in
		/// texture pixels. Draw keeps it within 0..x_range and 0..y_range.
		/// </summary>
		public Vector2 Pos;
		/// <summary>
		/// Index into DirTab, in the range 0 to 7.
		/// </summary>
		public int Dir;
		/// <summary>
		/// Eight velocity vectors: right, left, down and up, then four diagonals. Draw picks a new
		/// random index whenever the current one would step outside the allowed range.
		/// </summary>
		public static Vector2[] DirTab = new Vector2[] {
			new Vector2(S, 0), new Vector2(-S, 0),
			new Vector2(0, S), new Vector2(0, -S),
			new Vector2(S, S), new Vector2(-S, -S),
			new Vector2(-S, S), new Vector2(S, -S)
		};
		/// <summary>
		/// Random source used only to choose a new pan direction in Draw.
		/// </summary>
		public Random Rnd = new Random();
		
		public MainMenu(AtGame g) : base(g, "MainMenu")
		{
			fade_in = false;
		}
			
		public override string GetTitle()
		{
			return game.GetText("MainMenuGameName");
		}

		public override string GetMusicName()
		{
			return "Title";
		}


		public override void Enter(GameTime gameTime)
		{
			base.Enter(gameTime);
			// The fade timer is only started when the fade flag is set; otherwise Draw never reads
			// enter_time.
			if (fade_in)
				enter_time = gameTime.TotalRealTime.TotalSeconds;

			// no controllers then show sign in for first player
			// assumption that at least one will sign in, so no do while loop
			if (AtGame.GamerServiceAvailable && Gamer.SignedInGamers.Count == 0 && !Guide.IsVisible)
			{
				// Opens the sign-in guide with one pane, with the second argument false so that
				// local profiles are also accepted. This happens only when gamer services are
				// running, nobody is signed in, and the guide is not already showing.
				Guide.ShowSignIn(1, false);
			}
			
			// Leaves the menu with no active match. Each start handler then sets a fresh one.
			game.match = null;
			
			// Expects a control mode named "StartScreen" of type StartScreen. If it is missing, ss
			// is null and reading Pos throws.
			StartScreen ss = game.GetControlMode("StartScreen") as StartScreen;
			Pos = ss.Pos;
			Dir = ss.Dir;
		}

		/// <summary>
		/// Starts a single-player game on a randomly created map of the given size. pch holds one
		/// character per pad slot, with -1 meaning no human there. For example, player_index Two
		/// with character 3 gives {-1, -1, 3, -1}.
		/// </summary>
		public void OnSinglePlayerGenerated(PlayerIndex player_index,
			int computer_players, int monsters, int map_w, int map_h, int ai_money,
			int character)
		{
			// create game
			Match match = new Match();
			game.match = match;
			Map map = new Map();
			Map.CreateOptions co = new Map.CreateOptions();
			co.MapWidth = map_w;
			co.MapHeight = map_h;
			co.UseWidthAndHeight = true;
			// The map is created before MapInit binds it to the match, and players are only added
			// afterwards.
			map.Create(game, co);
			match.MapInit(game, map);
			int[] pch = new int[] { -1, -1, -1, -1 };
			pch[(int)player_index] = character;
			map.AddHumanPlayers(pch);
			// pch is passed on, so computer players receive the human slots' characters as well as
			// the money amount.
			map.AddComputerPlayers(computer_players, 1, ai_money, pch);
			map.AddMonsters(monsters);
			
			// PlayerInit runs only after every human, computer and monster entry has been added to
			// the map.
			match.PlayerInit(true);
			GameControlMode gcm = game.GetControlMode("GameControlMode") as GameControlMode;
			gcm.SetupNormalGame();
			game.SwitchControlMode("GameControlMode");
		}

		/// <summary>
		/// Starts a template map, then records which campaign entry this is. BuildMenu passes a map
		/// number from 1 to 3 and a difficulty from 0 to 2, the same pair it gives MapFinished for
		/// the entry's flag. In trial mode the match is limited to 16 turns.
		/// </summary>
		public Match OnSinglePlayer(PlayerIndex player_index, string map_name, int character,
			int win_map, int win_diff)
		{
			Match match = OnSinglePlayer(player_index, map_name, null, character);
			if (AtGame.IsTrialMode())
				match.TrialTurns = 16;
			match.WinSetMap = win_map;
			match.WinSetDiff = win_diff;
			return match;
		}
		/// <summary>
		/// Builds a match from a named map template. Human players are added before
		/// CreateFromTemplateAfterInit, so the template's post-init step sees them. When
		/// show_screen is null or empty the game starts at once; otherwise a ShowScreen is shown
		/// first.
		/// </summary>
		public Match OnSinglePlayer(PlayerIndex player_index, string map_name,
			string show_screen, int character)
		{
			// create game
			Match match = new Match();
			game.match = match;
			Map map = new Map();
			map.CreateFromTemplate(game, map_name);
			match.MapInit(game, map);
			int[] pch = new int[] { -1, -1, -1, -1 };
			pch[(int)player_index] = character;
			map.AddHumanPlayers(pch);
			map.CreateFromTemplateAfterInit(game, map_name);
			// Computer players are added only when the template overrides start positions: one per
			// position minus the human's. For example, 4 positions give 3 computer players. Money
			// is passed as -1 here.
			if (map.OverrideStartPositions != null)
				map.AddComputerPlayers(map.OverrideStartPositions.Count - 1, 1, -1, pch);
			match.PlayerInit(true);

			GameControlMode gcm = game.GetControlMode("GameControlMode") as GameControlMode;
			gcm.SetupNormalGame();            
			if (String.IsNullOrEmpty(show_screen))
				game.SwitchControlMode("GameControlMode");
			else
			{
				// The mode is switched first and the ShowScreen is configured right after. From
				// it, the player can go on to the game or back to this menu.
				game.SwitchControlMode("ShowScreen");
				ShowScreen ss = game.GetControlMode("ShowScreen") as ShowScreen;
				ss.NextControlMode = "GameControlMode";
				ss.PrevControlMode = "MainMenu";
				ss.Screen = show_screen;
			}
			return match;
		}

		public override void Draw(GameTime gameTime)
		{
			int w = game.GraphicsDevice.Viewport.Width;
			int h = game.GraphicsDevice.Viewport.Height;
			SpriteBatch sb = game.spriteBatch;
			AtgFont sf = game.menu_font;

			TimeSpan elapsedTime = gameTime.ElapsedRealTime;
			double Δ = elapsedTime.TotalSeconds;
			// Caps one frame's step at 0.1 s. A 0.5 s stall therefore moves the pan 6 pixels
			// instead of 30.
			Δ = Math.Min(Δ, 100.0 / 1000.0);
			game.SpriteBegin();

			Screen s = game.GetScreen(GetScreenName());
			
			// draw background
			if (s != null)
			{
				BaseRegion rb = s.GetRegion("background");
				if (rb != null)
				{
					// Destination rectangle comes from the screen layout's "background" region.
					// Nothing is drawn when the screen or that region is absent.
					FRectangle screen_rect = rb.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), s);
					
					Icon big_pic = game.GetIcon("main_menu_background");
					Rectangle mbr = big_pic.ComputeRectangle(big_pic.TextureHandle.Width, big_pic.TextureHandle.Height);
					// The visible window is three quarters of the picture's width, with its height
					// matched to the viewport's aspect. For example, a 1600-pixel-wide rectangle
					// on a 1280x720 viewport gives 1200x675, so x_range is 400.
					int bg_view_width = mbr.Width / 2 + mbr.Width / 4;
					int bg_view_height = (int)(((float)bg_view_width * h / w));
					int x_range = mbr.Width - bg_view_width;
					int y_range = mbr.Height - bg_view_height;
					Vector2 npos = Pos + DirTab[Dir] * (float)Δ;
					// Draws random directions until the next step stays inside both ranges. This
					// relies on x_range and y_range being positive, since with a zero or negative
					// range no direction qualifies.
					while (npos.X < 0 || npos.X >= x_range || npos.Y < 0 || npos.Y >= y_range)
					{
						Dir = Rnd.Next(8);
						npos = Pos + DirTab[Dir] * (float)Δ;
					}
					Pos = npos;
					// The source rectangle is given in 0..1 texture coordinates. The pan offset is
					// floored to whole pixels and shifted by the picture's own rectangle origin
					// within the texture.
					FRectangle src = new FRectangle((float)Math.Floor(Pos.X + mbr.X) / big_pic.TextureHandle.Width, (float)Math.Floor(Pos.Y + mbr.Y) / big_pic.TextureHandle.Height, (float)bg_view_width / big_pic.TextureHandle.Width, (float)bg_view_height / big_pic.TextureHandle.Height);
					game.sprite_batch.Add(new AtGame.Sprite(big_pic.TextureHandle, screen_rect, src, Color.White));
				}
			}
			
			game.SpriteEnd();

			// The base menu is drawn after the background so the menu items appear on top of it.
			base.Draw(gameTime);
			
			if (fade_in)
			{
				// x falls linearly from 1 to 0 over 1.5 s after entry. At 0.75 s, x is 0.5 and c
				// is 127. Once c reaches 0 the fade flag is cleared, but that frame still draws
				// with 0.
				double x = 1.0 - Math.Min(1.0, (gameTime.TotalRealTime.TotalSeconds - enter_time) / 1.5);
				byte c = (byte)(x * 255.0);
				if (c == 0)
					fade_in = false;
				game.DrawLogo(c, null);
			}
		}

		/// <summary>
		/// Only acts in trial mode, where the Unlock entry exists. It starts the purchase through
		/// the Upsell mode for the pressing player.
		/// </summary>
		public void OnUnlock(PlayerIndex player_index)
		{
			if (AtGame.IsTrialMode())
			{
				Upsell ctlm = game.GetControlMode("Upsell") as Upsell;
				ctlm.player_index = player_index;
				ctlm.Buy(player_index);
			}
		}

		/// <summary>
		/// In trial mode, exiting goes through the Upsell screen instead. Leaving it quits, and
		/// buying returns to the main menu. In the full game, settings are saved and the game exits
		/// directly.
		/// </summary>
		public void OnExit(PlayerIndex player_index)
		{
			if (AtGame.IsTrialMode())
			{
				Upsell ctlm = game.GetControlMode("Upsell") as Upsell;
				ctlm.player_index = player_index;
				ctlm.LeaveRestore = () => game.Exit();
				ctlm.BuyRestore = () => game.SwitchToMainMenu();
				game.SwitchControlMode("Upsell");
			}
			else
			{
				game.SaveSettings();
				game.Exit();
			}
		}
		
		/// <summary>
		/// Must be called while cur_menu is a lobby whose parent is the parameter menu from
		/// BuildGameParamSetupMenu. The goal index follows goal_ids: 0 is final_monster and 4 is
		/// wealth_high.
		/// </summary>
		public void SetWinningCondition(Match match)
		{
			Menu parent_menu = cur_menu.parent;
			int goal_index = parent_menu.GetEnumIndexById("goal");
			match.SetWinningCondition(goal_index);
		}
		
		/// <summary>
		/// Each size selects twelve values in four groups of three (AI money, width, height,
		/// monsters), ordered easy, medium, hard within each group. The difficulty then picks
		/// offset 0, 1 or 2 within each group. For example, "medium" reads indices 1, 4, 7 and 10.
		/// </summary>
		public void GetGameParamsForDifficulty(string diff, string map_size, out int start_money,
			out int gmw, out int gmh, out int monsters_count)
		{
			int[] x;

			if (map_size == "small")
			{
				x = new int[]
				{
					Global.Settings.GeneratedEasySmallMapAIMoney,
					Global.Settings.GeneratedMediumSmallMapAIMoney,
					Global.Settings.GeneratedHardSmallMapAIMoney,

					Global.Settings.GeneratedEasySmallMapWidth,
					Global.Settings.GeneratedMediumSmallMapWidth,
					Global.Settings.GeneratedHardSmallMapWidth,

					Global.Settings.GeneratedEasySmallMapHeight,
					Global.Settings.GeneratedMediumSmallMapHeight,
					Global.Settings.GeneratedHardSmallMapHeight,

					Global.Settings.GeneratedEasySmallMapMonsters,
					Global.Settings.GeneratedMediumSmallMapMonsters,
					Global.Settings.GeneratedHardSmallMapMonsters
				};
			}
			else if (map_size == "medium")
			{
				x = new int[]
				{
					Global.Settings.GeneratedEasyMediumMapAIMoney,
					Global.Settings.GeneratedMediumMediumMapAIMoney,
					Global.Settings.GeneratedHardMediumMapAIMoney,

					Global.Settings.GeneratedEasyMediumMapWidth,
					Global.Settings.GeneratedMediumMediumMapWidth,
					Global.Settings.GeneratedHardMediumMapWidth,

					Global.Settings.GeneratedEasyMediumMapHeight,
					Global.Settings.GeneratedMediumMediumMapHeight,
					Global.Settings.GeneratedHardMediumMapHeight,
					
					Global.Settings.GeneratedEasyMediumMapMonsters,
					Global.Settings.GeneratedMediumMediumMapMonsters,
					Global.Settings.GeneratedHardMediumMapMonsters
				};
			}
			else
			{
				x = new int[]
				{
					Global.Settings.GeneratedEasyLargeMapAIMoney,
					Global.Settings.GeneratedMediumLargeMapAIMoney,
					Global.Settings.GeneratedHardLargeMapAIMoney,

					Global.Settings.GeneratedEasyLargeMapWidth,
					Global.Settings.GeneratedMediumLargeMapWidth,
					Global.Settings.GeneratedHardLargeMapWidth,

					Global.Settings.GeneratedEasyLargeMapHeight,
					Global.Settings.GeneratedMediumLargeMapHeight,
					Global.Settings.GeneratedHardLargeMapHeight,
					
					Global.Settings.GeneratedEasyLargeMapMonsters,
					Global.Settings.GeneratedMediumLargeMapMonsters,
					Global.Settings.GeneratedHardLargeMapMonsters
				};
			}

			// An unrecognised difficulty falls through to the hard values, just as an unrecognised
			// size falls through to the large table.
			if (diff == "easy")
			{
				start_money = x[0];
				gmw = x[3];
				gmh = x[6];
				monsters_count = x[9];
			}
			else if (diff == "medium")
			{
				start_money = x[1];
				gmw = x[4];
				gmh = x[7];
				monsters_count = x[10];
			}
			else
			{
				start_money = x[2];
				gmw = x[5];
				gmh = x[8];
				monsters_count = x[11];
			}

		}

		/// <summary>
		/// Called from the hot-seat lobby's Update, so cur_menu is that lobby and its parent holds
		/// the chosen parameters. Unlike local multiplayer, a trial match is limited to 16 turns.
		/// </summary>
		public void OnMultiPlayerHotSeat(PlayerIndex player_index)
		{
			MenuHotSeatLobby lobby_menu = cur_menu as MenuHotSeatLobby;
			Menu parent_menu = cur_menu.parent;
			Match match = new Match();
			if (AtGame.IsTrialMode())
				match.TrialTurns = 16;
			SetWinningCondition(match);
			game.match = match;
			string map_size = parent_menu.GetEnumValueById("map_size");
			string map_name = parent_menu.GetEnumValueById("map");
			string diff = parent_menu.GetEnumValueById("difficulty");
			int monsters_count = 0;
			int start_money = -1;
			int gmw, gmh;
			GetGameParamsForDifficulty(diff, map_size, out start_money, out gmw, out gmh,
				out monsters_count);
				
			Map map = new Map();
			// "generated" is the id BuildGameParamSetupMenu appends to the map list. Every other
			// id is a template name.
			if (map_name == "generated")
			{
				Map.CreateOptions co = new Map.CreateOptions();
				co.UseWidthAndHeight = true;
				co.MapWidth = gmw;
				co.MapHeight = gmh;
				map.Create(game, co);
			}
			else
			{
				map.CreateFromTemplate(game, map_name);
			}
			match.MapInit(game, map);
			map.CreateFromTemplateAfterInit(game, map_name);
			// Human players come from the lobby's seat array, where -1 marks an empty seat.
			map.AddHotSeatHumanPlayers(player_index, lobby_menu.characters);
			// Keeps only occupied seats' characters. For example, {0, -1, 2, -1} becomes {0, 2},
			// which is passed to AddComputerPlayers.
			int[] chars = lobby_menu.characters.ToList<int>().FindAll((int i) => i >= 0).ToArray<int>();
			// The "ai" item only offers "0" to "4", so the parse always gets a digit.
			int comp_players = Int32.Parse(parent_menu.GetEnumValueById("ai"));
			map.AddComputerPlayers(comp_players, 4, start_money, chars);
			map.AddMonsters(monsters_count);
			match.PlayerInit(true);
			GameControlMode gcm = game.GetControlMode("GameControlMode") as GameControlMode;
			gcm.SetupNormalGame();			            
			game.SwitchControlMode("GameControlMode");
		}	
		/// <summary>
		/// Same setup as hot seat, but the humans come from the local lobby. There, each slot index
		/// is a connected pad's index, and no trial turn limit is applied.
		/// </summary>
		public void OnMultiPlayerLocalMulti(PlayerIndex player_index)
		{
			MenuLocalLobby lobby_menu = cur_menu as MenuLocalLobby;
			Menu parent_menu = cur_menu.parent;
			Match match = new Match();
			SetWinningCondition(match);
			game.match = match;
			string map_size = parent_menu.GetEnumValueById("map_size");
			string map_name = parent_menu.GetEnumValueById("map");
			string diff = parent_menu.GetEnumValueById("difficulty");
			int monsters_count = 0;
			int start_money = -1;
			int gmw, gmh;
			GetGameParamsForDifficulty(diff, map_size, out start_money, out gmw, out gmh,
				out monsters_count);
				
			Map map = new Map();
			if (map_name == "generated")
			{
				Map.CreateOptions co = new Map.CreateOptions();
				co.UseWidthAndHeight = true;
				co.MapWidth = gmw;
				co.MapHeight = gmh;
				map.Create(game, co);
			}
			else
			{
				map.CreateFromTemplate(game, map_name);
			}
			match.MapInit(game, map);
			map.CreateFromTemplateAfterInit(game, map_name);
			// characters has one entry per pad slot, with -1 for slots whose pad is not connected.
			map.AddHumanPlayers(lobby_menu.characters);
			int[] chars = lobby_menu.characters.ToList<int>().FindAll((int i) => i >= 0).ToArray<int>();
			int comp_players = Int32.Parse(parent_menu.GetEnumValueById("ai"));
			map.AddComputerPlayers(comp_players, 4, start_money, chars);
			map.AddMonsters(monsters_count);
			match.PlayerInit(true);
			GameControlMode gcm = game.GetControlMode("GameControlMode") as GameControlMode;
			gcm.SetupNormalGame();			            
			game.SwitchControlMode("GameControlMode");
		}	
		
		/// <summary>
		/// Hands the starting pad to the Lobby mode and switches to it.
		/// </summary>
		public void OnMultiPlayerStartOnline(PlayerIndex player_index)
		{
			Lobby lobby = game.GetControlMode("Lobby") as Lobby;
			lobby.NetworkPlayerIndex = player_index;
			game.SwitchControlMode("Lobby");
		}
		
		/// <summary>
		/// Opens the Join mode for an online search on behalf of the pressing pad.
		/// </summary>
		public void OnMultiPlayerJoinOnline(PlayerIndex player_index)
		{
			Join j = game.GetControlMode("Join") as Join;
			j.IsOnline = true;
			j.NetworkPlayerIndex = player_index;
			game.SwitchControlMode("Join");
		}
		
		/// <summary>
		/// Builds the parameter page shared by all multiplayer modes. Defaults are medium
		/// difficulty, medium size, final_monster goal and 2 AI players. disabled_params locks
		/// every item except difficulty. create_menu_item is appended last and starts the game.
		/// </summary>
		public Menu BuildGameParamSetupMenu(MenuItem create_menu_item, bool disabled_params)
		{
			Menu m = new Menu();
			
			List<string> map_size_ids = new List<string>()
			{
				"small", "medium", "large"
			};

			List<string> map_sizes = new List<string>()
			{
				game.GetText("MpMenuMapSizeSmall"),
				game.GetText("MpMenuMapSizeMedium"),
				game.GetText("MpMenuMapSizeLarge")
			};

			List<string> ai_opponents = new List<string>()
			{
				"100",
				"200",
				"300",
				"400",
				"500",
				"700",
				"1000",
				"5000",
				"10000",
				"20000"
			};
			
			List<string> ais = new List<string>()
			{
				"0", "1", "2", "3", "4"
			};

			List<string> goal_ids = new List<string>()
			{
				"final_monster", "money_low", "wealth_low", "money_high", "wealth_high"
			};

			List<string> goals = new List<string>()
			{
				game.GetText("GoalFinalMonster"),
				game.GetText("GoalMoneyLow"),
				game.GetText("GoalWealthLow"),
				game.GetText("GoalMoneyHigh"),
				game.GetText("GoalWealthHigh")
			};

			// Filled by the Eval delegate below rather than here. That delegate clears and refills
			// these same lists whenever the map size changes.
			List<string> map_content = new List<string>();
			List<string> map_content_texts = new List<string>();

			List<string> diff = new List<string>()
			{
				"easy", "medium", "hard"
			};

			List<string> diffs = new List<string>()
			{
				game.GetText("MpEasy"),
				game.GetText("MpMedium"),
				game.GetText("MpHard")
			};

			// Each enum item takes an id, a caption, internal values, displayed texts and a
			// starting index. The ids "difficulty", "map_size", "map", "goal" and "ai" are read
			// back by the multiplayer handlers.
			MenuItemWithEnum mie_diff = new MenuItemWithEnum("difficulty", game.GetText("MpMenuDifficulty"), diff, diffs, 1);
			MenuItemWithEnum mie_map_size = new MenuItemWithEnum("map_size", game.GetText("MpMenuMapSize"), map_size_ids, map_sizes, 1);
			mie_map_size.disabled = disabled_params;
			MenuItemWithEnum mie_map = new MenuItemWithEnum("map", game.GetText("MpMenuMap"), map_content, map_content_texts, 0);
			mie_map.disabled = disabled_params;
			m += mie_diff;
			m += mie_map_size;
			m += mie_map;
			MenuItemWithEnum mie_goal = new MenuItemWithEnum("goal", game.GetText("MpMenuGoal"), goal_ids, goals, 0);
			mie_goal.disabled = disabled_params;
			m += mie_goal;
			MenuItemWithEnum mie_ais = new MenuItemWithEnum("ai", game.GetText("MpMenuAiPlayers"), ais, ais, 2);
			mie_ais.disabled = disabled_params;
			m += mie_ais;
			
            m += create_menu_item;
            
			m.Eval = delegate(string id)
			{
				// Runs for "all", used once below, and whenever the map-size item reports a
				// change. Other ids leave the map list untouched.
				if (id == "all" || id == "map_size")
				{
					map_content.Clear();
					map_content_texts.Clear();
					// Reads the internal size id ("small", "medium" or "large") at the size item's
					// current selection.
					string map_size = mie_map_size.content[mie_map_size.cur_index];
					foreach (KeyValuePair<string, MapTemplate> kvp in game.maps_dictionary)
					{
						if (kvp.Value.Size != map_size)
							continue;
						string n = kvp.Value.Name;
						string nt = game.GetText(n);
						// Maps whose localized name begins with '[' are left out of the list.
						if (nt[0] != '[')
						{
							map_content.Add(n);
							map_content_texts.Add(nt);
						}
					}
					// "generated" is always the last entry and becomes the selection. For example,
					// with two small templates, indices 0 and 1 are maps and index 2, "generated",
					// is selected.
					map_content.Add("generated");
					map_content_texts.Add(game.GetText("MpMenuMapGenerated"));
					mie_map.cur_index = map_content.Count - 1;
				}
			};
			// Fills the map list once, so it is populated before the menu is first shown.
			m.Eval("all");
			
			return m;
		}
		
		/// <summary>
		/// After a purchase, the whole tree is rebuilt so that entries disabled for trial mode
		/// become usable.
		/// </summary>
		public override void Upsold()
		{
			BuildMenu();
		}
		
		/// <summary>
		/// Trial mode decides every disabled flag below. Each BuildGameParamSetupMenu call gets its
		/// own item, closures and lists, so the four multiplayer pages do not share state.
		/// </summary>
		public override void BuildMenu()
		{
			bool disabled_params = AtGame.IsTrialMode();
			
			Menu multiplayer_hot_seat_menu_gsp = BuildGameParamSetupMenu(new MenuItemHotSeatLobby(game, new MenuActionHandler(OnMultiPlayerHotSeat), game.GetText("MpMenuCreate")), disabled_params);
			
			Menu multiplayer_lmp_menu_gsp = BuildGameParamSetupMenu(new MenuItemLocalLobby(game, OnMultiPlayerLocalMulti, game.GetText("MpMenuCreate")), disabled_params);
			
			Menu multiplayer_lnp_menu_gsp = BuildGameParamSetupMenu(new MenuItem(game.GetText("MpMenuCreate"), new MenuActionHandler(OnMultiPlayerStartLocal)), disabled_params);
			
			Menu multiplayer_lnp_menu = new Menu();
			multiplayer_lnp_menu += new MenuItem(game.GetText("MpMenuLocalNetGameCreate"), multiplayer_lnp_menu_gsp);
			multiplayer_lnp_menu += new MenuItem(game.GetText("MpMenuLocalNetGameJoin"), new MenuActionHandler(OnMultiPlayerJoinLocal));
			
			Menu multiplayer_onp_menu_gsp = BuildGameParamSetupMenu(new MenuItem(game.GetText("MpMenuCreate"), new MenuActionHandler(OnMultiPlayerStartOnline)), disabled_params);
			
			Menu multiplayer_onp_menu = new Menu();
			multiplayer_onp_menu += new MenuItem(game.GetText("MpMenuOnlineNetGameCreate"), multiplayer_onp_menu_gsp);
			multiplayer_onp_menu += new MenuItem(game.GetText("MpMenuOnlineNetGameJoin"), new MenuActionHandler(OnMultiPlayerJoinOnline));

			Menu multiplayer_menu = new Menu();
			multiplayer_menu += new MenuItem(game.GetText("MpMenuHotSeat"), multiplayer_hot_seat_menu_gsp);
			multiplayer_menu += new MenuItem(game.GetText("MpMenuLocalMulti"), multiplayer_lmp_menu_gsp, disabled_params);
			multiplayer_menu += new MenuItem(game.GetText("MpMenuLocalNetMulti"), multiplayer_lnp_menu, disabled_params);
			multiplayer_menu += new MenuItem(game.GetText("MpMenuOnlineMulti"), multiplayer_onp_menu, disabled_params);

			Menu single_player_menu_gen_easy = new Menu();
			// Easy template maps also set QuestionTutorialMessages on the returned match. The
			// first map is the only single-player entry with no disabled flag. Each entry's check
			// flag comes from MapFinished for that map number and difficulty.
			single_player_menu_gen_easy += new MenuItemCharselect(game, game.CurrentSettings.MapFinished(1, 0), game.GetText("Map1E"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayer(player_index, "Map1E", ch, 1, 0).QuestionTutorialMessages = true; });
			single_player_menu_gen_easy += new MenuItemCharselect(game, game.CurrentSettings.MapFinished(2, 0), game.GetText("Map2E"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayer(player_index, "Map2E", ch, 2, 0).QuestionTutorialMessages = true; }, disabled_params);
			single_player_menu_gen_easy += new MenuItemCharselect(game, game.CurrentSettings.MapFinished(3, 0), game.GetText("Map3E"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayer(player_index, "Map3E", ch, 3, 0).QuestionTutorialMessages = true; }, disabled_params);
			// Generated maps take every parameter, including the AI player count, from the global
			// settings for the same difficulty and size. Their finished flag is always false.
			single_player_menu_gen_easy += new MenuItemCharselect(game, false, game.GetText("MenuGeneratedSmall"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayerGenerated(player_index, Global.Settings.GeneratedEasySmallMapAIPlayers, Global.Settings.GeneratedEasySmallMapMonsters, Global.Settings.GeneratedEasySmallMapWidth, Global.Settings.GeneratedEasySmallMapHeight, Global.Settings.GeneratedEasySmallMapAIMoney, ch); }, disabled_params);
			single_player_menu_gen_easy += new MenuItemCharselect(game, false, game.GetText("MenuGeneratedMedium"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayerGenerated(player_index, Global.Settings.GeneratedEasyMediumMapAIPlayers, Global.Settings.GeneratedEasyMediumMapMonsters, Global.Settings.GeneratedEasyMediumMapWidth, Global.Settings.GeneratedEasyMediumMapHeight, Global.Settings.GeneratedEasyMediumMapAIMoney, ch); }, disabled_params);
			single_player_menu_gen_easy += new MenuItemCharselect(game, false, game.GetText("MenuGeneratedLarge"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayerGenerated(player_index, Global.Settings.GeneratedEasyLargeMapAIPlayers, Global.Settings.GeneratedEasyLargeMapMonsters, Global.Settings.GeneratedEasyLargeMapWidth, Global.Settings.GeneratedEasyLargeMapHeight, Global.Settings.GeneratedEasyLargeMapAIMoney, ch); }, disabled_params);
			Menu single_player_menu_gen_medium = new Menu();
			single_player_menu_gen_medium += new MenuItemCharselect(game, game.CurrentSettings.MapFinished(1, 1), game.GetText("Map1M"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayer(player_index, "Map1M", ch, 1, 1); });
			single_player_menu_gen_medium += new MenuItemCharselect(game, game.CurrentSettings.MapFinished(2, 1), game.GetText("Map2M"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayer(player_index, "Map2M", ch, 2, 1); });
			single_player_menu_gen_medium += new MenuItemCharselect(game, game.CurrentSettings.MapFinished(3, 1), game.GetText("Map3M"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayer(player_index, "Map3M", ch, 3, 1); });
			single_player_menu_gen_medium += new MenuItemCharselect(game, false, game.GetText("MenuGeneratedSmall"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayerGenerated(player_index, Global.Settings.GeneratedMediumSmallMapAIPlayers, Global.Settings.GeneratedMediumSmallMapMonsters, Global.Settings.GeneratedMediumSmallMapWidth, Global.Settings.GeneratedMediumSmallMapHeight, Global.Settings.GeneratedMediumSmallMapAIMoney, ch); }, disabled_params);
			single_player_menu_gen_medium += new MenuItemCharselect(game, false, game.GetText("MenuGeneratedMedium"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayerGenerated(player_index, Global.Settings.GeneratedMediumMediumMapAIPlayers, Global.Settings.GeneratedMediumMediumMapMonsters, Global.Settings.GeneratedMediumMediumMapWidth, Global.Settings.GeneratedMediumMediumMapHeight, Global.Settings.GeneratedMediumMediumMapAIMoney, ch); }, disabled_params);
			single_player_menu_gen_medium += new MenuItemCharselect(game, false, game.GetText("MenuGeneratedLarge"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayerGenerated(player_index, Global.Settings.GeneratedMediumLargeMapAIPlayers, Global.Settings.GeneratedMediumLargeMapMonsters, Global.Settings.GeneratedMediumLargeMapWidth, Global.Settings.GeneratedMediumLargeMapHeight, Global.Settings.GeneratedMediumLargeMapAIMoney, ch); }, disabled_params);

			Menu single_player_menu_gen_hard = new Menu();
			single_player_menu_gen_hard += new MenuItemCharselect(game, game.CurrentSettings.MapFinished(1, 2), game.GetText("Map1H"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayer(player_index, "Map1H", ch, 1, 2); });
			single_player_menu_gen_hard += new MenuItemCharselect(game, game.CurrentSettings.MapFinished(2, 2), game.GetText("Map2H"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayer(player_index, "Map2H", ch, 2, 2); });
			single_player_menu_gen_hard += new MenuItemCharselect(game, game.CurrentSettings.MapFinished(3, 2), game.GetText("Map3H"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayer(player_index, "Map3H", ch, 3, 2); });
			single_player_menu_gen_hard += new MenuItemCharselect(game, false, game.GetText("MenuGeneratedSmall"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayerGenerated(player_index, Global.Settings.GeneratedHardSmallMapAIPlayers, Global.Settings.GeneratedHardSmallMapMonsters, Global.Settings.GeneratedHardSmallMapWidth, Global.Settings.GeneratedHardSmallMapHeight, Global.Settings.GeneratedHardSmallMapAIMoney, ch); }, disabled_params);
			single_player_menu_gen_hard += new MenuItemCharselect(game, false, game.GetText("MenuGeneratedMedium"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayerGenerated(player_index, Global.Settings.GeneratedHardMediumMapAIPlayers, Global.Settings.GeneratedHardMediumMapMonsters, Global.Settings.GeneratedHardMediumMapWidth, Global.Settings.GeneratedHardMediumMapHeight, Global.Settings.GeneratedHardMediumMapAIMoney, ch); }, disabled_params);
			single_player_menu_gen_hard += new MenuItemCharselect(game, false, game.GetText("MenuGeneratedLarge"), delegate(PlayerIndex player_index, int ch) { OnSinglePlayerGenerated(player_index, Global.Settings.GeneratedHardLargeMapAIPlayers, Global.Settings.GeneratedHardLargeMapMonsters, Global.Settings.GeneratedHardLargeMapWidth, Global.Settings.GeneratedHardLargeMapHeight, Global.Settings.GeneratedHardLargeMapAIMoney, ch); }, disabled_params);

			Menu single_player_menu = new Menu();
			single_player_menu += new MenuItem(game.GetText("DifficultyEasy"), single_player_menu_gen_easy);
			
			single_player_menu += new MenuItem(game.GetText("DifficultyMedium"), single_player_menu_gen_medium, disabled_params);
			
			single_player_menu += new MenuItem(game.GetText("DifficultyHard"), single_player_menu_gen_hard, disabled_params);

			Menu settings_menu = new Menu();
			MenuItemPercent mvol_slider = new MenuItemPercent("mvol", game.GetText("SettingsMusicVolume"), 10,
				(int)(game.CurrentSettings.MusicVolume * 50.0f));
			MenuItemPercent svol_slider = new MenuItemPercent("svol", game.GetText("SettingsSoundsVolume"), 10,
				(int)(game.CurrentSettings.SoundVolume * 50.0f));
			MenuItemPercent saturation_slider = new MenuItemPercent("sat", game.GetText("SettingsSaturation"), 5,
				(int)(game.CurrentSettings.Saturation * 50.0f));
			settings_menu += mvol_slider;
			settings_menu += svol_slider;
			settings_menu += saturation_slider;
			// On entering, each slider shows its setting as a percentage. For example, a music
			// volume of 0.8 shows as 80.
			settings_menu.Enter = delegate (string id)
				{
					mvol_slider.SetValue((int)(game.CurrentSettings.MusicVolume * 100.0f));
					svol_slider.SetValue((int)(game.CurrentSettings.SoundVolume * 100.0f));
					saturation_slider.SetValue((int)(game.CurrentSettings.Saturation * 100.0f));
				};
			// On every change, the percentages are turned back into fractions (80 becomes 0.8).
			// The settings are then applied at once and saved.
			settings_menu.Eval = delegate (string id)
				{
					game.CurrentSettings.MusicVolume = mvol_slider.GetValue() * 0.01f;
					game.CurrentSettings.SoundVolume = svol_slider.GetValue() * 0.01f;
					game.CurrentSettings.Saturation = saturation_slider.GetValue() * 0.01f;
					game.ApplySettings();
					game.SaveSettings();
				};

			// Each named screen is one page of the how-to-play help.
			Menu help_how_to_play_menu = new MenuScreen(game,
				"Explore",
				"Trading",
				"Fighting",
				"Quests");
			Menu help_controls_menu = new MenuScreen(game,
				"Controls");
			Menu credits_menu = new ScrollingScreen(game, "Credits", 55.0, "PressBToRetturn");

			Menu help_and_settings_menu = new Menu();
			help_and_settings_menu += new MenuItem(game.GetText("HelpHowToPlay"), help_how_to_play_menu);
			help_and_settings_menu += new MenuItem(game.GetText("HelpControls"), help_controls_menu);
			help_and_settings_menu += new MenuItem(game.GetText("HelpSettings"), settings_menu);
			help_and_settings_menu += new MenuItem(game.GetText("HelpCredits"), credits_menu);

			Menu main_menu = new Menu();
			main_menu += new MenuItem(game.GetText("MainMenuSinglePlayer"), single_player_menu);
			main_menu += new MenuItem(game.GetText("MainMenuMultiPlayer"), multiplayer_menu);
			main_menu += new MenuItem(game.GetText("MainMenuHelpAndOptions"), help_and_settings_menu);
			// The Unlock entry exists only in trial mode and is placed just before Exit.
			if (disabled_params)
				main_menu += new MenuItem(game.GetText("MainMenuUnlock"), new MenuActionHandler(OnUnlock));
			main_menu += new MenuItem(game.GetText("MainMenuExitGame"), new MenuActionHandler(OnExit));

			// Resets the current menu to the new root, so a rebuild returns the player to the top
			// level.
			cur_menu = root_menu = main_menu;
		}
		
		/// <summary>
		/// Same as the online start handler. Whether the lobby is local or online is not set here.
		/// </summary>
		public void OnMultiPlayerStartLocal(PlayerIndex player_index)
		{
			Lobby lobby = game.GetControlMode("Lobby") as Lobby;
			lobby.NetworkPlayerIndex = player_index;
			game.SwitchControlMode("Lobby");
		}
		
		/// <summary>
		/// Opens Join for a local-network search (IsOnline false) on behalf of the pressing pad.
		/// </summary>
		public void OnMultiPlayerJoinLocal(PlayerIndex player_index)
		{
			Join j = game.GetControlMode("Join") as Join;
			j.IsOnline = false;
			j.NetworkPlayerIndex = player_index;
			game.SwitchControlMode("Join");
		}
		
		/// <summary>
		/// A lobby run by one pad that assigns characters to four seats. Seat 0 starts with
		/// character 0 and the others are empty (-1). The pad moves the seat cursor and cycles each
		/// seat's character.
		/// </summary>
		public class MenuHotSeatLobby : Menu
		{
			public int[] characters = new int[]{ 0, -1, -1, -1, };
			/// <summary>
			/// Index of the selected seat, 0 to 3, not a character.
			/// </summary>
			public int cur_character = 0;
			private double start_time;
			private AtGame game;
			private MenuActionHandler action;
			public int editing_name = -1;
			public string editing_string = null;
			AtBaseGamePad gamepad;
			public bool show_tutorial_msg;
			public bool tutorial_msg_shown;
			
			public MenuHotSeatLobby(AtGame g, MenuActionHandler h) : base()
			{
				game = g;
				action = h;
				show_tutorial_msg = true;
			}
			
			/// <summary>
			/// Resets the tutorial skip and binds the pad of the player who opened the lobby.
			/// </summary>
			public override void OnEnter(PlayerIndex player_index)
			{
				base.OnEnter(player_index);
				tutorial_msg_shown = false;
				start_time = game.RealTime;
				gamepad = AtBaseGamePad.Pad(player_index);
			}

			public override void Draw()
			{
				int o = 2;
				
				Screen lobby_screen = game.GetScreen("Lobby");
				if (lobby_screen != null)
				{
					game.DrawScreen(game.GetVirtualScreenRectangle(), lobby_screen);
					for (int i = 0; i < 4; i++)
					{
						// The selected seat is drawn in the normal text colour and the others in
						// grey.
						Color col = cur_character == i ? Global.Settings.NormalTextColor : Global.Settings.GreyTextColor;
						
						if (characters[i] >= 0)
						{
							string reg = String.Format("Player{0}", i);
							// character outfine icon
							game.DrawIconToRegion(lobby_screen,
								String.Format("charsel_0{0}", characters[i] + 1),
								reg,
								Color.White,
								AlignFlags.Fill);
							// player name
							game.DrawTextToRegion(lobby_screen, String.Format(game.GetText("LobbyPlayerName"), i + 1),
								String.Format("Player{0}Name", i), game.game_font,
								o, o, col);
						}
						else
						{
							// say to press to join
							game.DrawTextToRegion(lobby_screen, game.GetText("LobbyUnassigned"),
								String.Format("Player{0}Name", i), game.game_font,
								o, o, cur_character == i ? Global.Settings.NormalTextColor : Global.Settings.GreyTextColor);
						}
					}
				}
			}
			
			public override void Update(GameTime gt)
			{
				if (gamepad != null)
					gamepad.Update();
				
				// When show_tutorial_msg is set, the first Update after each entry only marks the
				// message shown and ignores that frame's input.
				if (show_tutorial_msg && !tutorial_msg_shown)
				{
					tutorial_msg_shown = true;
					return;
				}

				if (gamepad.ButtonReleased(Buttons.A))
				{
					// Starts the game for the pad's player. The handler reads the seats through
					// cur_menu.
					action((PlayerIndex)gamepad.GetPlayerIndex());
				}
				
				if (gamepad.ButtonReleased(Buttons.Y))
				{
					characters[cur_character] = -1;
				}
				
				if (gamepad.DPadLeftPressed || gamepad.LeftThumbStickLeftPressed)
				{
					// Adding 3 mod 4 steps left with wrap-around, so seat 0 goes to seat 3.
					cur_character = (cur_character + 3) % 4;
				}
				if (gamepad.DPadRightPressed || gamepad.LeftThumbStickRightPressed)
				{
					cur_character = (cur_character + 1) % 4;
				}
				if (gamepad.DPadUpPressed || gamepad.LeftThumbStickUpPressed)
				{
					int n = characters[cur_character];
					// Up cycles -1, 0, 1, 2, 3 and back to -1. For example, n = 3 gives (5 % 5) -
					// 1 = -1, emptying the seat.
					n = ((n + 2) % 5) - 1;
					characters[cur_character] = n;
				}
				if (gamepad.DPadDownPressed || gamepad.LeftThumbStickDownPressed)
				{
					int n = characters[cur_character];
					// Down cycles the other way. n = 0 gives -1, and n = -1 gives (4 % 5) - 1 = 3.
					n = ((n + 5) % 5) - 1;
					characters[cur_character] = n;
				}
			}
		}
		
		/// <summary>
		/// Menu entry whose child is a hot-seat lobby that runs h when A is released.
		/// </summary>
		public class MenuItemHotSeatLobby : MenuItem
		{
			public MenuItemHotSeatLobby(AtGame g, MenuActionHandler h, string text) : base(text)
			{
				this.child_menu = new MenuHotSeatLobby(g, h);
			}
		}
		
		/**
		 * Menu screen to chose character for which to start a game
		 */
		
		public class MenuCharselect : Menu
		{
			/// <summary>
			/// Index of the shown character, 0 to 3. It is drawn as icon "charsel_01" to
			/// "charsel_04".
			/// </summary>
			public int cur_character = 0;
			private double start_time;
			public int editing_name = -1;
			public string editing_string;
			AtBaseGamePad gamepad;
			
			public bool show_tutorial_msg;
			public bool tutorial_msg_shown;
			
			AtGame game;
			MenuItemCharselectActionHandler action;
			
			public MenuCharselect(AtGame g, MenuItemCharselectActionHandler h) : base()
			{
				game = g;
				action = h;
				show_tutorial_msg = true;
			}
			
			/// <summary>
			/// The skipped first frame happens only once per saved settings. The first entry ever
			/// sets NameTutorialDisplayed and saves it, so later entries handle input immediately.
			/// </summary>
			public override void OnEnter(PlayerIndex player_index)
			{
				base.OnEnter(player_index);
				if (game.CurrentSettings.NameTutorialDisplayed)
					tutorial_msg_shown = true;
				else
				{
					tutorial_msg_shown = false;
					game.CurrentSettings.NameTutorialDisplayed = true;
					game.SaveSettings();
				}
				start_time = game.RealTime;
				gamepad = AtBaseGamePad.Pad(player_index);
			}

			public override void Draw()
			{
				int o = 2;
				
				Screen lobby_screen = game.GetScreen("Lobby");
				if (lobby_screen != null)
					game.DrawScreen(game.GetVirtualScreenRectangle(), lobby_screen);

				Color col = Global.Settings.NormalTextColor;
				// Only the Player0 region of the lobby layout is used for the single choice.
				int i = 0;
				{
					string reg = String.Format("Player{0}", i);
					// character outfit icon
					game.DrawIconToRegion(lobby_screen,
						String.Format("charsel_0{0}", cur_character + 1),
						reg,
						Color.White,
						AlignFlags.Fill);
					// player name
					game.DrawTextToRegion(lobby_screen, game.GetText("ChooseCharacter"),
						String.Format("Player{0}Name", i), game.game_font,
						o, o, col);
				}
			}
			
			public override void Update(GameTime gt)
			{
				if (gamepad != null)
					gamepad.Update();
				
				if (show_tutorial_msg && !tutorial_msg_shown)
				{
					tutorial_msg_shown = true;
					return;
				}

				if (gamepad.ButtonReleased(Buttons.A))
				{
					// Passes the pad's player and chosen character to the handler BuildMenu
					// supplied, which starts the game.
					action((PlayerIndex)gamepad.GetPlayerIndex(), cur_character);
				}
				
				if (gamepad.DPadDownPressed || gamepad.LeftThumbStickDownPressed)
				{
					// Down steps to the previous character and up to the next, both wrapping
					// within 0 to 3.
					cur_character = (cur_character + 3) % 4;
				}
				if (gamepad.DPadUpPressed || gamepad.LeftThumbStickUpPressed)
				{
					cur_character = (cur_character + 1) % 4;
				}
			}
		}
		
		public delegate void MenuItemCharselectActionHandler(PlayerIndex player_index, int character);
		/// <summary>
		/// flag is set from ch, which BuildMenu passes as MapFinished for that map or false for
		/// generated maps. The five-argument constructor also sets disabled.
		/// </summary>
		public class MenuItemCharselect : MenuItem
		{
			public MenuItemCharselect(AtGame g, bool ch, string text, MenuItemCharselectActionHandler h, bool dis) : base(text)
			{
				this.flag = ch;
				this.disabled = dis;
				this.child_menu = new MenuCharselect(g, h);
			}
			
			public MenuItemCharselect(AtGame g, bool ch, string text, MenuItemCharselectActionHandler h) : base(text)
			{
				this.flag = ch;
				this.child_menu = new MenuCharselect(g, h);
			}
		}
		
		/// <summary>
		/// A lobby with one slot per connected pad. Each player picks a character and presses A to
		/// become ready, and the game starts once every connected pad is ready.
		/// </summary>
		public class MenuLocalLobby : Menu
		{
			public int[] characters = new int[]{ -1, -1, -1, -1, };
			
			AtGame game;
			MenuActionHandler action;
			
			/// <summary>
			/// Bit i is set when pad i is connected. For example, 0b0101 means pads One and Three.
			/// </summary>
			int gp_code = 0;
			AtBaseGamePad[] gamepads;
			bool[] ready;
			
			public MenuLocalLobby(AtGame g, MenuActionHandler h) : base()
			{
				game = g;
				action = h;
				gamepads = new AtBaseGamePad[4];
				ready = new bool[4];
			}
			
			/// <summary>
			/// A connected pad keeps its character, or gets 0 if it had none. A disconnected slot
			/// becomes -1 and loses its pad object.
			/// </summary>
			public void GamepadsChange()
			{
				for (int i = 0; i < characters.Length; i++)
				{
					if ((gp_code & (1 << i)) != 0)
					{
						if (characters[i] < 0)
							characters[i] = 0;
					}
					else
					{
						characters[i] = -1;
					}
					if (characters[i] < 0)
						gamepads[i] = null;
					else
						gamepads[i] = AtBaseGamePad.Pad((PlayerIndex)i);
				}
			}

			public override void Update(GameTime gt)
			{
				// The connection mask is rebuilt every frame, but slots are reset only when it
				// changes, so chosen characters survive.
				int gp = 0;
				for (int p = 0; p < 4; p++)
				{
					GamePadState pad = GamePad.GetState((PlayerIndex)p);
					if (pad.IsConnected)
						gp |= (1 << p);
				}
				if (gp != gp_code)
				{
					gp_code = gp;
					GamepadsChange();
				}
				// With no pad connected, every slot is skipped, all_ready stays true and the
				// action runs.
				bool all_ready = true;
				for (int p = 0; p < gamepads.Length; p++)
				{
					AtBaseGamePad gamepad = gamepads[p];
					if (gamepad == null)
						continue;
					gamepad.Update();
					// A only sets ready. Once a slot is ready its character can no longer change,
					// and nothing here clears ready except the start.
					if (gamepad.ButtonReleased(Buttons.A))
					{
						ready[p] = true;
					}
					if (!ready[p])
					{
						if (gamepad.DPadUpPressed || gamepad.LeftThumbStickUpPressed)
						{
							// Up and down cycle the slot's character through 0 to 3.
							characters[p] = (characters[p] + 1) % 4;
						}
						if (gamepad.DPadDownPressed || gamepad.LeftThumbStickDownPressed)
						{
							characters[p] = (characters[p] + 3) % 4;
						}
					}
					all_ready = all_ready && ready[p];
				}
				if (all_ready)
				{
					// Ready flags are cleared before starting, so returning to this lobby shows
					// every player not ready. The action always receives PlayerIndex.One.
					ready = new bool[4];
					action(PlayerIndex.One);
				}
			}

			public override void Draw()
			{
				int o = 2;
				
				Screen lobby_screen = game.GetScreen("Lobby");
				if (lobby_screen != null)
					game.DrawScreen(game.GetVirtualScreenRectangle(), lobby_screen);
				for (int i = 0; i < 4; i++)
				{
					// A connected slot shows its character icon, a green or red ready status, and
					// the signed-in name for that pad.
					if (characters[i] >= 0)
					{
						String reg = String.Format("Player{0}", i);
						// character outfine icon
						game.DrawIconToRegion(lobby_screen,
							String.Format("charsel_0{0}", characters[i] + 1),
							reg,
							Color.White,
							AlignFlags.Fill);
						// ready/not ready
						game.DrawTextToRegion(lobby_screen, ready[i] ? game.GetText("PlayerReady") : game.GetText("PlayerNotReady"),
							String.Format("Player{0}Status", i), game.game_font,
							o, o, ready[i] ? Color.Green : Color.Red);
						// player name
						game.DrawTextToRegion(lobby_screen, At.Player.GetSignedInPlayerName((PlayerIndex)i),
							String.Format("Player{0}Name", i), game.game_font,
							o, o, Global.Settings.NormalTextColor);
					}
					else
					{
						// say to press to join
						game.DrawTextToRegion(lobby_screen, game.GetText("NotConnected"),
							String.Format("Player{0}Name", i), game.game_font,
							o, o, Global.Settings.NormalTextColor);
					}
				}
			}
		}
		
		/// <summary>
		/// Menu entry whose child is a local lobby that runs h once all connected pads are ready.
		/// </summary>
		public class MenuItemLocalLobby : MenuItem
		{
			public MenuItemLocalLobby(AtGame g, MenuActionHandler h, string text) : base(text)
			{
				this.child_menu = new MenuLocalLobby(g, h);
			}
		}
	}
}
