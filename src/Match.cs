using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace At
{
	// Match. Part of game data which are common to server and to client
	// Match data is synchronized between server and all clients at the time when new player is added and all other players were ready
	// and when new commands are added to Match.match_commands at the server and this
	// list is sent to the client every time as part of WorldState
	// after this packet is received every client executes all match_commands, clears Match.match_commands
	// client network engine clears match_commands. So client just start to record new commands to this list until next packet from
	// server arrives and match_commands will be executed.
	// Essentialy all over the game client side mostly works with global Random class and will surely desynchronise.
	// To use only match related stuf important to gameplay client side game should use Match.Rnd randomizer source.
	public class Match
    {
		public const int MapBorder = 1; // port, just blank space border around the map, in tiles

		public Match()
		{
			IsNetworkGame = false;
			TrialTurns = -1;
			ArtefactPurchases[0] = ArtefactPurchases[1] = ArtefactPurchases[2] = 0;
			GameOver = false;
			WinnerId = uint.MaxValue;

			// default map width and height
			MapWidth = 8;
			MapHeight = 8;

			TurnLastPickupSpawned = 0;	// last turn number when we generated random treasures, so we would be aware of how many turns passed since that
										// so we would be able to lower the probability of generating too many too fast
			TurnLastMonsterSpawned = 0;		// same as two sbove
			TurnLastQuestSpawned = 0;		// when we did last port quests generation
			PickupMaxCount = 10;			// how many pickups should be generated at once
			MonsterMaxCount = 15;			// how many monsters should be generated at once
			QuestMaxCount = 20;				// how many quests max could be assigned at the one time
			PlayerMessages = new List<PlayerMessage>();

			WinCondition = new FinalMonsterWinningCondition(this);
			TotalQuests = -1;
			WinSetMap = -1;
			WinSetDiff = -1;
		}

		public Random Rnd = new Random();

		public bool IsNetworkGame;
 		public Combat combat;
 		
 		public int TurnLastPickupSpawned;	// last turn number when we generated random treasures, so we would be aware of how many turns passed since that
 											// so we would be able to lower the probability of generating too many too fast
 		public int PickupMaxCount;			// how many pickups should be generated at once
 
 		public int TurnLastMonsterSpawned;	// same as two sbove
 		public int MonsterMaxCount;			// how many monsters should be generated at once
 
 		public int TurnLastQuestSpawned;	// when we did last port quests generation
 		public int QuestMaxCount;			// how many quests max could be assigned at the one time

 		public WinningCondition WinCondition;

		public TileAttribute[,] TileAttributes;     // tile attrible field provides fast tile search capability

		// immutable after Init
		public int MapWidth, MapHeight;
		public const int TILE_SIZE = 128;
	
		public int WinSetMap;
		public int WinSetDiff;

		public int Turn;                // Current turn number starting from 1
		public double TurnTime;         // Time current player is staying in this turn
		public int TrialTurns;          // How many turns it is allowed to play, -1 disables trial time
		// Match statistics
		public int[] ArtefactPurchases = new int[3]; // Who was the first to grab the artefact. 0 - nobody, 1+ - player number + 1

		// used internally by match engine
		public uint LastUsedPlayerId;  // used only for network game
		public bool IslandsDirty;               // used internally. if set, islands in this match must be regenerated

		// match-wide commands. this list is synchronized bwtween server and all the clients, via network if game is network game.
		public List<Net.Command> match_commands = new List<Net.Command>();

		public List<Player> PlayersInTurn = new List<Player>();
		// Server or single-player side: players that are alive and each turn they all will be able to move until
		// all of them exhaust their's turn move resource
		public Dictionary<uint, Player> Players = new Dictionary<uint, Player>();

		public enum State : byte
		{ 
			PlayerControl, 
			PlayerShipMovement, 
			PlayerInPort, 
			PlayerAttack
		}
		public State state;		// Current match finite state machine state

		// used internally during Update() time
		public double dt;		 // deltatime for current update - frame render time as fraction of second
		public double t;		// total match time in seconds

		public bool GameOver;      // is set only and onle when we are zero time. Game is over when it is true
		public double GameOverStartTime;
		public uint WinnerId;

		public double ShowInfoStartTime;           // when ship info screen was opened
		public double ShowAttackScreenStartTime;   // used on attack screen
		public double ShowInPortStartTime;         // used to animate visual uiSelectCaravan item of port screen after some time of play
		public bool QuestionTutorialMessages;
		public bool TutorialMessagesActive;
		public bool TutorialMessageShownPort;
		public bool TutorialMessageShownUpgrade;
		public bool TutorialMessageShownQuest;
		public bool TutorialMessageShownFight;
		public bool TutorialMessageShownMoney;
		public bool TutorialMessageShownCargo;
		public bool TutorialMessageShownSpeed;
		public bool TutorialMessageShownWhirpool;
		public bool TutorialMessageShownArtefact;
		public bool TutorialMessageShownAllArtefacts;
		public bool TutorialMessageShownWin;

		public List<PlayerMessage> PlayerMessages;
		public double PlayerMessageStartTime; // if PlayerMessages are set, this is when first one message display started. after that is elapsed messages could be switched

		public AtGame Game;
		public Map Map;

		// min and max goods prices currently available in game
		public int MinPrice;
		public int MaxPrice;
		public int MaxCount;
		// If there is some human player make the reference to him/her by this var (so this ref could be used at many places)
		// mark the player index for win403 achievement, if only one person is there
		// which means only one human player and only one human port to watch artefact time in match.
		public HumanPlayer single_human_player;

		// is set to true when all 3 artefects are found by one or more human players
		// no matter who are winners and who are not, if they are found once they are declared as found.
		public bool AllArtefactsFound;
		// this is where FinalMonster will appear
		public MapPathPoint FinalMonsterPosition;

		public List<Net.Command> local_match_commands = new List<Net.Command>();

		// just how many quests ALl players have at the moment
		// this is half server side metrics, half client side just to inform player and track total amount of quests
		public int TotalQuests;

		// Allocates a new unique player id
		public uint AllocPlayerId()
		{
			// The id is handed out before the counter moves on, so ids go 0, 1, 2 ...; the
			// duplicate check catches an id already in use after LastUsedPlayerId was loaded or
			// reset.
			uint r = LastUsedPlayerId++;
			if (Players.ContainsKey(r))
				throw new InvalidOperationException("Wow!");
			return r;
		}
		
		public Player GetPlayerById(uint id)
		{
			return Players.ContainsKey(id) ? Players[id] : null;
		}

		public static bool IsFinalMonster(Player p)
		{
			return p.BigIcon == "monster_9_big";
		}

		// computes free position and writes in to the observer
		// it tries to do that in a number of tries
		// Actively used by artefacts and pickup
		public delegate bool TileEval(int tx, int ty, TileAttributeFlags flags);
		public delegate bool PlayerSelect(Player p);
		public int FindFreePosition(out int x, out int y, Random rnd,
			int num_probes, TileEval tile_eval,
			PlayerSelect select_player)
		{
			// find all players using predicate
			List<Player> players = new List<Player>();
			foreach (var p in new ValidPlayers(Players))
				if (select_player(p))
					players.Add(p);

			//finds free position by scanning all tiles satisfying given conditions
			//collect all space tiles to list, randomly pick some of them, and return the most distant from any other position

			List<MapPathPoint> tile_list = new List<MapPathPoint>();
			for (int ty = 0; ty < Map.Height; ty++)
				for (int tx = 0; tx < Map.Width; tx++)
					if (tile_eval(tx, ty, TileAttributes[tx, ty].Flags))
						tile_list.Add(new MapPathPoint(tx, ty));

			if (tile_list.Count == 0)
				//there is no room in this universe for this object
				throw new InvalidProgramException("Unable to find free tile");

			// Each probe removes its tile, so probes are capped at the candidate count; a tile is
			// never probed twice.
			num_probes = Math.Min(num_probes, tile_list.Count); // just prevent forever looping

			MapPathPoint result = null;
			int max_dist = 0;
			for (int iProbes = 0; iProbes < num_probes; iProbes++)
			{
				int index = rnd.Next(tile_list.Count);
				MapPathPoint t = tile_list[index];

				//remove from list
				tile_list.RemoveAt(index);

				//compute distance from position to most si the one of the players
				int d = int.MaxValue;
				foreach (Player p in players)
					d = Math.Min(d, p.DistanceTo(t.x, t.y));

				// Strictly greater: a tile right on a player (d = 0) never becomes the result, and
				// if every probe has d = 0 the position falls back to (0, 0).
				if (d > max_dist)
				{
					max_dist = d;
					result = t;
				}
			}

			if (result != null)
			{
				x = result.x;
				y = result.y;
			}
			else
			{
				x = y = 0;
			}

			// Always returns 0; the no-tile case throws instead of returning an error code.
			return 0;
		}

        //Finds free position by scanning space tiles randomly
        //method to generate pickups and monsters
        public int FindFreePosition(out int x, out int y, Random rnd)
		{
			// place randomly
			const int maxattempts = 1000;

			// A null rnd falls back to the match-wide Rnd so results follow the synchronized
			// source.
			if (rnd == null)
				rnd = Rnd;

			for (int i = 0; i < maxattempts; i++)
			{
				x = rnd.Next(MapWidth);
				y = rnd.Next(MapHeight);
				// Only tiles with no flags at all count as free; after 1000 misses this returns -1
				// with (0, 0).
				if (TileAttributes[x, y].Flags == TileAttributeFlags.Nothing)
				{
					return 0;
				}
			}

			x = y = 0;

			//no room in this universe for this object
			return -1;
		}

		public Port GetPortNear(uint target_id)
		{
			Player p = GetPlayerById(target_id);
			if (p == null)
				return null;

			//scanning all ports to find the one that is nearest to position of the player
			Port found_port = null;
			int min_dist = int.MaxValue;
			foreach (Port port in Map.Ports)
			{
				int x = port.X - p.ShipX;
				int y = port.Y - p.ShipY;
				// Squared distance is enough for picking the nearest port and avoids a square
				// root; with no ports the result is null.
				int cur_dist = x * x + y * y;
				if (cur_dist < min_dist)
				{
					min_dist = cur_dist;
					found_port = port;
				}
			}

			return found_port;
		}

		public Port GetPortAt(int x, int y)
		{
			//scanning all ports to find the one at the given position
			foreach (Port port in Map.Ports)
				if (port.X == x && port.Y == y)
					return port;

			return null;
		}

		public Player GetPlayerAt(int x, int y, Player ignore_player)
		{
			//scanning all players to find the one at the given position
			foreach (Player player in new ValidPlayers(Players))
				if (player != ignore_player && player.ShipX == x && player.ShipY == y)
					return player;

			return null;
		}

		public HumanPlayer GetCurrentHumanPlayer()
		{
			// The player in turn is always at index 0 of PlayersInTurn; PlayerDone removes index 0
			// to pass the turn on.
			return PlayersInTurn.Count <= 0 ? null : PlayersInTurn[0] as HumanPlayer;
		}

		public Player GetCurrentPlayer()
		{
			return PlayersInTurn.Count <= 0 ? null : PlayersInTurn[0];
		}

		// Execute all match commands on client side, clear them. This function is called from server side Simulate, AFTER all commands
		// were flushed and sent to all players, so player could generate more commands for the next call to ServerSimulationTick without
		// any problems.
		// after this call server side Update could check what objects are dead at client side.
		// returns how many commands has been executed
		public int FlushLocalCommands()
		{
			// The list is swapped out before running, so commands signalled while executing go to
			// the new list and run on the next flush instead of changing the list being iterated.
			int total = local_match_commands.Count;
			List<Net.Command> cmds = local_match_commands;
			local_match_commands = new List<Net.Command>();
			foreach (Net.Command cmd in cmds)
				cmd.Execute(Game, null);

			cmds = null; // to GC

			return total;
		}

		// Saves command to the list of match commands to be sent to all non-local players
		public void SignalCommand(Net.Command cmd)
		{
			Log.Out("   Match SignalCommand: {0}\n", (Net.Command.Id)cmd.id);
			this.match_commands.Add(cmd);
			// Every match command is also queued locally, so the sender executes it through the
			// same path as the other players.
			local_match_commands.Add(cmd);
		}

		/// <summary>
		/// Saves command to the list of local only commands
		/// </summary>
		public void SignalLocalCommand(Net.Command cmd)
		{
			Log.Out("   Match SignalLocalCommand: {0}\n", (Net.Command.Id)cmd.id);
			local_match_commands.Add(cmd);
		}

		// Tutorial is active only for the human player in turn
		public bool IsTutorialActive()
		{
			return IsHumanPlayer(GetCurrentPlayer()) && TutorialMessagesActive;
		}

		// Turns tutorial messages on or off; turning them on makes all of them be shown again
		public void ActivateTutorialMessages(bool active)
		{
			TutorialMessagesActive = active;
			if (TutorialMessagesActive)
			{
				TutorialMessageShownPort = false;
				TutorialMessageShownUpgrade = false;
				TutorialMessageShownQuest = false;
				TutorialMessageShownFight = false;
				TutorialMessageShownMoney = false;
				TutorialMessageShownCargo = false;
				TutorialMessageShownSpeed = false;
				TutorialMessageShownWhirpool = false;
				TutorialMessageShownArtefact = false;
				TutorialMessageShownAllArtefacts = false;
				TutorialMessageShownWin = false;
			}
		}

		public void ShowPlayerMessage(string msg, PlayerControlMessageHandler h, Player target_player)
		{
			ShowPlayerMessage(msg, h, target_player, 1, false, false, false);
		}

		public void ShowPlayerMessage(string msg, PlayerControlMessageHandler h, Player target_player, int button_count,
			bool big, bool first, bool force_display)
		{
			Log.Out("ShowPlayerMessage: player={0}, msg={1}\n", target_player.Id, msg);

			// add message. This would schedule this message~
			PlayerMessage pm = new PlayerMessage();
			pm.big = big;
			pm.msg = msg;
			pm.h = h;
			pm.button_count = button_count;

			// Messages for non-human players are not shown; the handler is called at once with
			// button 0 so game flow that waits on the answer keeps going.
			if (force_display == false && !IsHumanPlayer(target_player))
			{
				Log.Out("ShowPlayerMessage: silent because it's not human player\n");
				// non human player - message is for nobody, immediately execute callback IF exists
				if (h != null)
					h(0);
				return;
			}
			//sum Turn 0 of match tutorial messages don't go to ssrc, and this handles it
			HumanPlayer hcp = target_player as HumanPlayer;

			if (hcp != null && hcp.sscr != null)
				hcp.sscr.AddMessage(pm, first);

			pm.target_player = hcp;
			pm.icon = target_player.Icon;

			// if we killed non human player then no messages appear at the game to wait and to close
			// so set now ChangeState = Match.State.PlayerControl instead of just trying to exit from PlayerInPort state
			if (state == Match.State.PlayerInPort)
				ChangeState(Match.State.PlayerControl);

			// if there are no messages at the offscreen queue to display
			// we need to acquire inout lock first, otherwise gamepad would immediately wake up and start to scroll text
			// because there are messages there to be processed
			if (PlayerMessages.Count == 0)
			{
				// The delay starts only when the queue was empty; an already showing message keeps
				// its start time.
				PlayerMessageStartTime = Game.RealTime; // and set delay from the NOw time, so text would not start scrolling..
				if (hcp != null)
					hcp.PlaySound("WindowOpens");
			}

			if (first == true)
				PlayerMessages.Insert(1, pm);
			else
				PlayerMessages.Add(pm);
		}

		public void Update(double dt)
		{
			bool session_active = Game.ns != null && !Game.ns.IsDisposed;

			// Host checks if somebody has won or the match has failed
			if (Game.IsHost && GameOver == false)
			{
				WinCondition.Update();
				uint win_id = WinCondition.GetWinnerId();
				bool failed = WinCondition.Failed();
				// uint.MaxValue means no winner yet; a failed match ends with that id.
				if (win_id != uint.MaxValue || failed)
				{
					if (IsTutorialActive() && TutorialMessageShownWin == false)
					{
						HumanPlayer cur_hp = GetCurrentPlayer() as HumanPlayer;
						TutorialMessageShownWin = true;
						// In the tutorial the game-over command is sent only once the win message
						// is confirmed.
						PlayerControlMessageHandler win_handler = delegate(int button) {
							SignalCommand(new CommandGameOver(win_id));
						};
						ShowPlayerMessage(Game.GetText("TutorialWin"), win_handler, cur_hp, 1, true, false, false);
					}
					// Once the tutorial's win message is shown, its handler ends the match.
					else if (TutorialMessageShownWin == false)
						SignalCommand(new CommandGameOver(win_id));
				}
			}
			
			// dt is zeroed after game over, and while the menu is open with no live network
			// session, which freezes timers.
			if (GameOver == true || (Game.GameMenuActive && !session_active))
				dt = 0;
			
			// Trial time ended
			if (TrialTurns >= 0 && Turn > TrialTurns)
			{
				Upsell upsell = (Upsell)Game.GetControlMode("Upsell");
				upsell.LeaveRestore = () => Game.SwitchToMainMenu();
				upsell.BuyRestore = () => Game.SwitchToMainMenu();

				upsell.player_index = PlayerIndex.One;
				foreach (HumanPlayer hp in new ValidHumanPlayers(this))
				{
					if (hp.gamepad != null)
					{
						upsell.player_index = (PlayerIndex)hp.gamepad.GetPlayerIndex();
						break;
					}
				}

				Game.SwitchControlMode("Upsell");
			}

			this.dt = dt;
			this.t += dt;

			TurnTime += dt;

			if (IslandsDirty == true)
				IslandsUpdate();

			// Purge dead players
			// Executed on the server and then at the client commands are executed that causes this player removal
			// as part of random command set, so no need of special commands here
			{
				// Dead players are collected first and removed afterwards, because removing from a
				// Dictionary while enumerating it throws.
				List<Player> deadones = new List<Player>();
				foreach (KeyValuePair<uint, Player> kv in Players)
					if (kv.Value.Alive == false)
						deadones.Add(kv.Value);

				if (deadones.Count > 0)
				{
					foreach (Player p in deadones)
					{
						Players.Remove(p.Id);
						p.Destroyed();
					}

					PlayersInTurn.RemoveAll(delegate(Player p) { return p.Died == true; });
				}
			}

			if (Game.IsHost)
			{
				//Game has not started
				if (PlayersInTurn.Count == 0)
				{
					List<uint> p_ids = new List<uint>();
					//just count ids and requeue them
					foreach (Player p in new ValidPlayers(Players))
						if (p.IsPlaying())
							p_ids.Add(p.Id);

					// An empty turn queue means a new turn is due; the host sends the ids of every
					// playing player with the next turn number.
					SignalCommand(new CommandNewTurn(Turn + 1, p_ids));
				}
			}
			
			//exit if user calls backstage menu 
			if (IsNetworkGame && Game.GameMenuActive && Game.ns.LocalGamers.Count > 0)
			{
				HumanPlayer hp = Game.ns.LocalGamers[0].Tag as HumanPlayer;
				if (hp == GetCurrentHumanPlayer())
					hp.gamepad.Clear();
			}

			// handle special game logic - restart to the demo screen if game has ended
			// check play commands and clear them up
			if (IsNetworkGame || !Game.GameMenuActive)
			{
				if (GameOver == true)
				{
					// if it's network game we might wait for host commands
					bool do_exit = Game.gamepads.ButtonReleased(Buttons.A);
					// A 4-second guard after game over keeps a held A press from skipping the
					// result screen.
					if (Game.RealTime - GameOverStartTime < 4)
						do_exit = false;

					if (do_exit == true)
					{
						MainMenu mm = (MainMenu)Game.GetControlMode("MainMenu");
						//return to main menu
						if (Game.match.WinCondition.IsTutorial == false)
							mm.cur_menu = mm.root_menu;

						Game.SwitchControlMode("MainMenu");

						Game.match.End();
					}
				}
				else
				{
					//is quest is passed/failed change its state
					UpdateQuests();

					Player cur_player = GetCurrentPlayer();
					if (cur_player != null)
					{
						HumanPlayer human_player = cur_player as HumanPlayer;
						if (human_player != null && human_player.GoalMsgDisplayed == false)
						{
							human_player.GoalMsgDisplayed = true;

							if (IsHumanPlayer(human_player) && this.QuestionTutorialMessages == true)
							{
								string msg = Game.GetText("TutorialQuestion");
								PlayerControlMessageHandler pcmh = delegate(int button) {
									if (button == 0)
									{
										ActivateTutorialMessages(true);
										ShowPlayerMessage(Game.GetText("TutorialStart2"), null, human_player, 1, true, true, false);
										ShowPlayerMessage(Game.GetText("TutorialStart"), null, human_player, 1, true, true, false);
									}
								};
								ShowPlayerMessage(msg, pcmh, human_player, 2, false, false, false);
							}
							ShowPlayerMessage(this.WinCondition.GetGameStartMessageText(), null, human_player);
						}

						if (human_player != null && human_player.TurnStartMsgDisplayed == false)
						{
							human_player.TurnStartMsgDisplayed = true;
							if (this.TrialTurns < 0)
								ShowPlayerMessage(string.Format(Game.GetText("TurnStarted"), human_player.Name, Turn), null, human_player);
							else 
								ShowPlayerMessage(string.Format(Game.GetText("TurnStartedTrial"), 
									human_player.Name, Turn, TrialTurns - Turn, TrialTurns), null, human_player);

							human_player.FocusView();
						}

						// Failed quests are drained one by one, each turned into a queued message.
						while (human_player != null && human_player.FailedQuests.Count > 0)
						{
							Quest q = human_player.FailedQuests[0];
							human_player.FailedQuests.RemoveAt(0);

							ShowPlayerMessage(string.Format(Game.GetText("QuestFailed"), q.GetDestination()), null, human_player);
						}

						// process control messages
						if (this.PlayerMessages.Count > 0)
						{
							PlayerMessage message = PlayerMessages[0];
							
							int confirmed = -1;
							HumanPlayer message_target = message.target_player;
							if (message_target != null && message_target.gamepad != null)
							{
								switch (message.button_count)
								{
									case 1:
										if (message_target.gamepad.ButtonReleased(Buttons.A))
											confirmed = 0;
										break;
								
									case 2:
										if (message_target.gamepad.ButtonReleased(Buttons.A))
											confirmed = 0;

										if (message_target.gamepad.ButtonReleased(Buttons.B))
											confirmed = 1;
										break;
								
									case 3:
										if (message_target.gamepad.ButtonReleased(Buttons.A))
											confirmed = 0;

										if (message_target.gamepad.ButtonReleased(Buttons.B))
											confirmed = 1;

										if (message_target.gamepad.ButtonReleased(Buttons.Y))
											confirmed = 2;
										break;
								}
							}
							else
							{											
								switch (message.button_count)
								{
									case 1:
										if (Game.gamepads.ButtonReleased(Buttons.A))
											confirmed = 0;
										break;
								
									case 2:
										if (Game.gamepads.ButtonReleased(Buttons.A))
											confirmed = 0;

										if (Game.gamepads.ButtonReleased(Buttons.B))
											confirmed = 1;
										break;
								
									case 3:
										if (Game.gamepads.ButtonReleased(Buttons.A))
											confirmed = 0;

										if (Game.gamepads.ButtonReleased(Buttons.B))
											confirmed = 1;

										if (Game.gamepads.ButtonReleased(Buttons.Y))
											confirmed = 2;
										break;
								}
							}

							// Only one message is processed per frame; player control waits until
							// the queue is empty.
							if (confirmed >= 0)
							{
								if (message_target != null)
								{
									switch (confirmed)
									{
										case 0: message_target.PlaySound("Confirmation"); break;
										case 1: message_target.PlaySound("Cancelation"); break;
										case 2: message_target.PlaySound("Confirmation"); break;
									}
								}

								PlayerControlMessageHandler h = message.h;
								if (h != null)
									h(confirmed);

								//remove message
								PlayerMessages.RemoveAt(0);

								if (message_target != null && message_target.sscr != null)
									message_target.sscr.RemoveMessage();
								//restart message display timer
								if (message_target != null && PlayerMessages.Count > 0)
								{
									PlayerMessageStartTime = Game.RealTime;
									message_target.PlaySound("WindowOpens");
								}
							}
						}
						else
						{
							switch (state)
							{
								case Match.State.PlayerControl: cur_player.Control(); break;
								case Match.State.PlayerShipMovement: cur_player.Move(); break;
								case Match.State.PlayerInPort: cur_player.InPort(); break;
								case Match.State.PlayerAttack: cur_player.InAttack(); break;
							}
						}
					}
				}
			}

			//Execute all commands on client side BEFORE next command from server be executed
			int commands_executed;
			// Commands can create more commands, so flushing repeats until one pass executes none.
			do
			{
				//Execute all match local commands (generated in addition to commands received from server and these commands)
				commands_executed = FlushLocalCommands();

				// Players are copied into a list first, because their commands can change the
				// Players dictionary.
				List<Player> ps = new List<Player>();
				foreach (Player p in new ValidPlayers(Players))
					ps.Add(p);
				foreach (Player p in ps)
					commands_executed += p.ExecuteLocalCommands();
			} while (commands_executed > 0);

			//clear commands that did not where required
			foreach (Player p in new ValidPlayers(Players))
				p.server_cmds.Clear();
		}

		// Change current Match state FSM state
		public void ChangeState(Match.State s)
		{
			state = s;
			if (s == Match.State.PlayerInPort)
				ShowInPortStartTime = Game.RealTime;
		}

		public void TurnFinished()
		{
			foreach (Player p in new ValidPlayers(Players))
				p.TurnFinished();
			IslandsDirty = true;
		}

		// Called when new player turn is starting
		public void TurnStarted()
		{
			if (Game.IsHost)
			{
				GenerateNewQuests();

				//generates free pickups?
				// Count how many uncollected pickups are there right now
				int num_pickups = 0;
				foreach (Pickup p in new ValidPickups(this))
					num_pickups++;

				//generate pickup only if number of alive treasures at the free tiles is smaller than some predefined number
				//generate new pickup only if certain number of turns has passed this generation on prevents many pickups appear
				//at the start of the game
				if (num_pickups < PickupMaxCount &&
				    Turn - TurnLastPickupSpawned >= Global.Settings.PickupSpawnPause) //additional condition
				{
					int x, y;
					Pickup.Type t;
					Pickup.Generate(this, out x, out y, out t);

					SignalCommand(new CommandSpawnPickup(x, y, t));
					// The spawn is executed right away so ValidPickups and free-tile searches see
					// it before the next spawn.
					FlushLocalCommands();

					TurnLastPickupSpawned = Turn;
				}

				int num_monsters = 0;
				foreach (Monster m in new ValidMonsters(this))
					num_monsters++;

				if (num_monsters < MonsterMaxCount &&
				    Turn - TurnLastMonsterSpawned >= Global.Settings.MonsterSpawnPause)
				{
					Monster m = Map.AddMonster();
					m.match = this;
					SignalCommand(new CommandSpawnMonster(m));
					FlushLocalCommands();
					TurnLastMonsterSpawned = Turn;
				}
			}

			if (Turn == 1 && Game.IsHost)
			{
				//generate spawning places at the start of the game
				//at the first turn generate maxpickupcount/3 pickups
				for (int i = 0; i < PickupMaxCount / 3; i++)
				{
					int x, y;
					Pickup.Type t;
					Pickup.Generate(this, out x, out y, out t);

					SignalCommand(new CommandSpawnPickup(x, y, t));
					FlushLocalCommands();
				}
				// Resetting to 0 starts the spawn pause from the match start, not from the initial
				// batch.
				TurnLastPickupSpawned = 0;
			}

			PlayersInTurn.Clear();
			foreach (Player p in new ValidPlayers(Players))
			{
				p.TurnStarted();
				if (p.IsPlaying())
					PlayersInTurn.Add(p);
			}

			// Sort PlayersInTurn array to make it ordered by players ids
			PlayersInTurn.Sort(PlayerIdCompare);

			Log.Out(string.Format("PlayersInTurn {0}:\n", Turn));
			foreach (Player p in PlayersInTurn)
				Log.Out(string.Format("{0} {1} {2}\n", p.Id, p.Name, p.ToString()));
		}

		public bool IsLooserBonusActive(HumanPlayer hp)
		{
			HumanPlayer max_wealth = GetMaxWealthPlayer();
			if (max_wealth == null)
				return false;

			// Looser bonus is active? (current difference between winner and this guy)
			return (max_wealth.Wealth - hp.Wealth >= Global.Settings.LooserBonusThreshold);
		}

		public List<HumanPlayer> GetWealthSortedHumanPlayers()
		{
			List<HumanPlayer> result = new List<HumanPlayer>();
			foreach (HumanPlayer hp in new ValidHumanPlayers(this))
				result.Add(hp);

			result.Sort(delegate(HumanPlayer p1, HumanPlayer p2) {
				// Sorts by descending wealth; the subtraction assumes the wealth gap fits in an
				// int.
				return p2.Wealth - p1.Wealth;
			});

			return result;
		}

		public HumanPlayer GetMaxWealthPlayer()
		{
			// Starts at 0, so players whose wealth is 0 or below are never chosen and null comes
			// back when nobody has positive wealth.
			int max_wealth = 0;
			HumanPlayer result = null;
			foreach (HumanPlayer hp in new ValidHumanPlayers(this))
			{
				int wealth = hp.Wealth;
			    if (wealth > max_wealth)
				{
					result = hp;
					max_wealth = wealth;
				}
			}

			return result;
		}

		public static int PlayerIdCompare(Player a, Player b)
		{
			// Works as an order only while id differences fit in int; ids are handed out from 0
			// upward.
			return (int)(a.Id - b.Id);
		}

		// Find what monster level is median between all human players and based on that calculate what monster level should
		// be next - weak, moder or strong
		public void GetAttackLevelsForNewMonster(out int a_min, out int a_max)
		{
			int median_level = ComputeMedianAttackLevel();

			// count how many monsters bigger than the max wealth character
			int monster_count = 0;
			int bigger_monster_count = 0;
			foreach (Monster m in new ValidMonsters(this))
			{
				monster_count++;

				if (m.DisplayLevel > median_level)
					bigger_monster_count++;
			}

			// if level is skipped then add to the calculated level some coef
			float coef = monster_count > 0 ? (float)bigger_monster_count / (float)monster_count : 0.0f;
			Log.Out(string.Format("GetAttackLevelsForNewMonster: {0} strong monsters\n", Math.Ceiling(coef * 100)));
			int m_min, m_max;
			// Above the strong-monster share the weak bias is used, otherwise the strong one,
			// keeping the mix balanced.
			if (coef > Global.Settings.StrongMonstersCoef)
			{
				m_min = median_level + Global.Settings.WeakMonstersLevelBiasMin;
				m_max = median_level + Global.Settings.WeakMonstersLevelBiasMax;
			}
			else
			{
				m_min = median_level + Global.Settings.StrongMonstersLevelBiasMin;
				m_max = median_level + Global.Settings.StrongMonstersLevelBiasMax;
			}

			// Levels are clamped to 1..6 and min is kept at or below max, e.g. median 6 with
			// biases +1..+2 gives 6..6.
			m_min = Math.Max(1, m_min);
			m_max = Math.Min(6, m_max);
			m_min = Math.Min(m_min, m_max);

			a_min = m_min;
			a_max = m_max;
		}

		public void PlayerDone()
		{
			if (PlayersInTurn.Count > 0)
			{
				PlayersInTurn.RemoveAt(0);
				TurnTime = 0;
				state = Match.State.PlayerControl;
			}
		}

		// Perform actions which should be done at the both host and client side before the game will be started
		// for example computing statistics counters init, map related calculations and so on.
		public void MapInit(AtGame g, Map m)
		{
			m.match = this;

			t = 0;
			
			MinPrice = Global.Settings.GoodsMinPrice;
			MaxPrice = Global.Settings.GoodsMaxPrice;
			MaxCount = Global.Settings.GoodsMaxCount;

			Game = g;

			Turn = 0;
			TurnTime = 0;
			
			state = Match.State.PlayerControl;

			Map = m;
			MapWidth = Map.Width;
			MapHeight = Map.Height;
			TileAttributes = new TileAttribute[MapWidth, MapHeight];

			// Build tiles table using map metrics
			foreach (Island island in Map.Islands)
				for (int y = 0; y < island.Mask.Height; y++)
					for (int x = 0; x < island.Mask.Width; x++)
						if (island.Mask.IsUsed(x, y) == true)
							TileAttributes[island.X + x, island.Y + y].Flags |= 
								TileAttributeFlags.Obstacle;

			foreach (Port port in Map.Ports)
				TileAttributes[port.X, port.Y].Flags |= 
					TileAttributeFlags.Port;

			IslandsDirty = true;
		}

		// Anyway client side should explicitly call this function from client side to add server side
		// player (and create local equial for it)
		public void AddPlayer(Player p)
		{
			p.Id = AllocPlayerId();  // used mainly for identification for selecting items in ui like player name labels etc. and targeting missiles forexample as well
			Players[p.Id] = p;
			p.Init(this);
			p.SetVisible(0);
		}

		// called just before match is going to start, all the players already are there.
		// do any preinit such as computing statistics, dynamics etc.
		public void PlayerInit(bool net_host)
		{
			// Assuming that if host was able to connect - so we are net host here.
			// If this call is at the client side this parameter might be false if
			// the single player game is selected

			//collect all controlled players 
			// Conveninent reference sometimes is useful to make for human player(s)

			int num_players = 0;
			Game.client_screens = new Dictionary<uint, ClientScreen>();
			foreach (Player p in new ValidPlayers(Players))
			{
				HumanPlayer hp = p as HumanPlayer;
				if (hp != null)
				{
					if (this.IsNetworkGame)
						Game.client_screens[hp.Id] = new ClientScreen(Game);
					// if there is only one human player in single player mode we can use Match.single_human_player reference
					// to address him/her
					if (!(hp is ComputerPlayer))
					{
						// single_human_player is set only when exactly one non-computer human is
						// present; a second one clears it.
						if (num_players == 0)
							this.single_human_player = hp;
						else
							this.single_human_player = null;

						num_players++;
					}
				}
			}

			int map_size = Map.Width * Map.Height;
			// A negative map value means derive from density, e.g. a 40 x 30 map with density 100
			// gives 1200 / 100 = 12 pickups.
			PickupMaxCount = Map.PickupMaxCount >= 0 ? Map.PickupMaxCount : map_size / Global.Settings.PickupDensity;
			MonsterMaxCount = Map.MonsterMaxCount >= 0 ? Map.MonsterMaxCount : map_size / Global.Settings.MonsterDensity; ;
			QuestMaxCount = Map.QuestMaxCount >= 0 ? Map.QuestMaxCount : map_size / Global.Settings.QuestDensity;

			if (this.single_human_player != null && Map.OverridePlayerMoney >= 0)
				this.single_human_player.Money = Map.OverridePlayerMoney;

			Map.ComputeStaticMapData(this);

			// Flush all delayed locally generated commands
			FlushLocalCommands();
		}

		static int ComputePrice(int n, int pmax, int pmin, int nmax)
		{
		    if (n <= 1)
		        return pmax;

		    if (n >= nmax)
		        return pmin;

			// Linear interpolation from pmax at n = 1 to pmin at n = nmax, e.g. n = 3, nmax = 5,
			// pmax = 100, pmin = 60 gives 0.5 * -40 + 100 = 80.
			float ff = (float)(n - 1) / (float)(nmax - 1);
			return (int)Math.Floor(ff * (pmin - pmax)) + pmax;
		}

		// called if map is to be rebuilt. regenerates Match islands and some other map data
		public void IslandsUpdate()
		{
			IslandsDirty = false;
		}

		// Try to find the shortest path between two points using the given restrictions
		// maxlen - path should be not longer than this amount or path point will not be generated
		// avoid_flags - mask of tile attributes to avoid during path search
		// path_stop_flags - mask of tile attributes search should not continue after these titles reached (but the tile itself would be included in result)

		// Known bug: The player in the ship is considered using the same algorithm: ship not always moves in the shortes path to target
		public MapPath ComputePath(MapPathPoint src, MapPathPoint dest, int maxlen, TileAttributeFlags avoid_flags, 
			TileAttributeFlags path_stop_flags, out MapPath[,] o_path_bitmap)
		{
			// Do not compute same position
			if (MapPathPoint.Equals(src, dest) == true)
			{
				o_path_bitmap = null;
				return new MapPath(src);
			}
			//use stack version because it could be called from different threads

			Match match = this;
			// The bitmap is allocated per call and handed back to the caller, so each call keeps
			// its own search state and every reachable tile's shortest path stays available after
			// return; a null entry means the tile was never reached within maxlen.
			MapPath[,] path_bitmap = new MapPath[match.MapWidth, match.MapHeight];
			o_path_bitmap = path_bitmap;

			List<MapPathPoint> list = new List<MapPathPoint>();
			list.Add(src);

			path_bitmap[src.x, src.y] = new MapPath(src);

			// this table allows to avoid IF statements when checking prioritized movement directions
			// it works like this: for each value DIR computed below (which shows camera look from POV of dest point
			// =0 means target point is on the West from source
			// =1 means target point is on the East
			// =2 means target point is on the north
			// =3 means target point is on the south
			int[] dir_table = { 
                                1, 3, 2, 0, 
                                0, 2, 3, 1,
                                3, 0, 1, 2,
		                        2, 1, 0, 3
                              };

			MapPathPoint[] mp_ar = new MapPathPoint[4];
			while (list.Count > 0)
			{
				MapPathPoint mp = list[0];
				list.RemoveAt(0);

				MapPath path = path_bitmap[mp.x, mp.y];
				
				int DIR;
				int dx = dest.x - mp.x;
				int dy = dest.y - mp.y;
				if (Math.Abs(dx) > Math.Abs(dy))
				{
					if (dx < 0)
						DIR = 0;
					else
						DIR = 1;
				}
				else
				{
					if (dy < 0)
						DIR = 2;
					else
						DIR = 3;
				}

				// For each of basic iteration directions (W-E-N-S in that order) check what point is there
				mp_ar[0] = mp.x > 0 && (match.TileAttributes[mp.x - 1, mp.y].Flags & avoid_flags) == 0 ? new MapPathPoint(mp.x - 1, mp.y) : null;
				mp_ar[1] = mp.x < match.MapWidth - 1 && (match.TileAttributes[mp.x + 1, mp.y].Flags & avoid_flags) == 0 ? new MapPathPoint(mp.x + 1, mp.y) : null;
				mp_ar[2] = mp.y > 0 && (match.TileAttributes[mp.x, mp.y - 1].Flags & avoid_flags) == 0 ? new MapPathPoint(mp.x, mp.y - 1) : null;
				mp_ar[3] = mp.y < match.MapHeight - 1 && (match.TileAttributes[mp.x, mp.y + 1].Flags & avoid_flags) == 0 ? new MapPathPoint(mp.x, mp.y + 1) : null;

				// do the same as above but with priority basing on the DIR - direction from source to destination and the order of
				// tiles visiting computed above
				for (int i = 0; i < 4; i++)
				{
					// tread file in specific order
					MapPathPoint mp_current = mp_ar[dir_table[i + DIR * 4]];
					if (mp_current != null)
					{
						MapPath p = path_bitmap[mp_current.x, mp_current.y];
						//use real distance as being computed by CompletePath 
						int old_path_len = p == null ? 100000 : p.GetLength();

						int new_path_len = path.GetLength() + 1;

						// A tile is replaced only by a strictly shorter path, so among
						// equal-length routes the first one found wins; 100000 stands in for "not
						// reached yet" and has to stay above any maxlen used.
						if (new_path_len < old_path_len && new_path_len <= maxlen)
						{
							path_bitmap[mp_current.x, mp_current.y] = path.CloneAndAddPoint(mp_current);

							//destreached if previos "if" returns true for destination point
							if (MapPathPoint.Equals(mp_current, dest) == false &&
								(match.TileAttributes[mp_current.x, mp_current.y].Flags & path_stop_flags) == 0)
								list.Add(mp_current);
						}
					}
				}
			}

			if (dest.x == Int32.MaxValue && dest.y == Int32.MaxValue)
				return null;

			// Throws if dest lies outside the map; returns null when dest was not reached within
			// maxlen.
			return (path_bitmap[dest.x, dest.y]);
		}

		public delegate bool FindPlayerPredicate(Player p);
		public void FindPlayersInRange(int start_x, int start_y, int r, List<Player> out_players, FindPlayerPredicate fpp)
		{
			int r_squared = r * r;
			foreach (Player p in new ValidPlayers(Players))
			{
				//compute distance from position to most si the one of the players
				int x = p.ShipX - start_x;
				int y = p.ShipY - start_y;

				if (x * x + y * y < r_squared)
					if (fpp(p) == true) 
						out_players.Add(p);
			}
		}

		public bool IsValidTilePos(int x, int y)
		{
			return (x >= 0 && x < TileAttributes.GetLength(0) && y >= 0 && y < TileAttributes.GetLength(1));
		}

		// examine [cx, cy] - centerpoint
		// avoid_flags - what should not be at the tile
		// out_tile - will receave
		public bool FindFreeTileInRadius(int cx, int cy, int max_r, TileAttributeFlags avoid_flags, 
			out int res_x, out int res_y)
		{
			int tac0 = TileAttributes.GetLength(0);
			int tac1 = TileAttributes.GetLength(1);

			// Avoid infinite cycles
			//radius is less than  MaxRadius, return center spot sometimes..
			int [] stX = new int[4];
			int [] stY = new int[4];
			// The centre itself is returned right away when it is on the map and free, before any
			// ring is scanned.
			if (cx >= 0 &&
				cx < tac0 &&
				cy >= 0 &&
				cy < tac1 &&
				(TileAttributes[cx, cy].Flags & avoid_flags) == 0)
			{
				res_x = cx;
				res_y = cy;
				return true;
			}

			// The seed comes only from the centre, so the same centre always scans ring tiles in
			// the same order and gets the same result, e.g. centre (2, 3) seeds 2 + 3 * 137 = 413.
			Random rnd = new Random(cx + cy * 137);
			for (int r = 1; r <= max_r; r++)
			{
				// Ring r has side 2r + 1; with i from 0 to 2r - 1 each of the four points walks
				// one side without its end corner, so the four sides together cover the 8r ring
				// tiles, e.g. 8 tiles for r = 1.
				for (int i = 0; i < r * 2; i++)
				{
					//four quad
                    //
                    //(0) +++++++ (1)
                    //++++
                    //+xx+
                    //+x+x
                    //+x++
                    //+x+++
				    //(2)+++++++++(3)
					
					//set some positions
					stX[0] = cx - r; stY[0] = cy - r + i;
					stX[1] = cx + r - i; stY[1] = cy - r;
					stX[2] = cx - r + i; stY[2] = cy + r;
					stX[3] = cx + r; stY[3] = cy + r - i;
					for (int k = 0; k < 5; k++)
					{
						// Five random pair swaps shuffle the four ring points; if swap_a and swap_b
						// match twice the swap does nothing for that round, which is harmless.
						int swap_a = rnd.Next(4);
						int swap_b = rnd.Next(4);
						if (swap_a == swap_b)
							swap_b = rnd.Next(4);
						int temp = stX[swap_a];
						stX[swap_a] = stX[swap_b];
						stX[swap_b] = temp;
						temp = stY[swap_a];
						stY[swap_a] = stY[swap_b];
						stY[swap_b] = temp;
					}

					//iterate through all edges in random order now, instead of clockwose
					for (int k = 0; k < 4; k++)
					{
						int x = stX[k];
						int y = stY[k];
						
						//not use distance check
						if (x >= 0 &&
							x < tac0 &&
							y >= 0 &&
							y < tac1 &&
							(TileAttributes[x, y].Flags & avoid_flags) == 0)
						{
							res_x = x;
							res_y = y;

							return true;
						}
					}
				}
			}

			// When no free tile is found within max_r the centre is reported anyway; callers must
			// check the returned false.
			res_x = cx;
			res_y = cy;
			return false;
		}

		public void WriteTo(System.IO.BinaryWriter p)
		{
			p.Write(Turn);
			p.Write(TurnTime);

			p.Write(LastUsedPlayerId);

			p.Write((Byte)state);

			p.Write(MinPrice);
			p.Write(MaxPrice);
			p.Write(MaxCount);

			// write map dimentions
			p.Write(MapWidth);
			p.Write(MapHeight);

			for (int y = 0; y < MapHeight; y++)
				for (int x = 0; x < MapWidth; x++)
					p.Write(((Byte)TileAttributes[x, y].Flags));

			// Map metrics
			Map.WriteTo(p);

			// The count is Players.Count but the loop writes only ValidPlayers; ReadFrom reads
			// exactly this count, so the two must agree or loading goes out of step.
			p.Write(Players.Count);
			foreach (Player player in new ValidPlayers(Players))
			{
				p.Write(player.GetType().FullName);
				player.WriteTo(p);
			}
		}

		public void ReadFrom(System.IO.BinaryReader p)
		{
			Turn = p.ReadInt32();
			TurnTime = p.ReadDouble();

			LastUsedPlayerId = p.ReadUInt32();

			state = (Match.State)p.ReadByte();

			MinPrice = p.ReadInt32();
			MaxPrice = p.ReadInt32();
			MaxCount = p.ReadInt32();

			// map dimentions
			MapWidth = p.ReadInt32();
			MapHeight = p.ReadInt32();

			// every tile takes one byte in the stream, so the dimensions can not describe more tiles than there are bytes left
			if (MapWidth < 0 || MapHeight < 0 ||
				(p.BaseStream.CanSeek && (long)MapWidth * MapHeight > p.BaseStream.Length - p.BaseStream.Position))
				throw new System.IO.InvalidDataException("Invalid map dimensions");

			TileAttributes = new TileAttribute[MapWidth, MapHeight];
			for (int y = 0; y < MapHeight; y++)
				for (int x = 0; x < MapWidth; x++)
				{
					TileAttribute tileAttribute = new TileAttribute();
					tileAttribute.Flags = (TileAttributeFlags)p.ReadByte();

					TileAttributes[x, y] = tileAttribute;
				}

			Map = new Map();
			Map.ReadFrom(p);
			// The map read from the stream overrides the dimensions written above; TileAttributes
			// keeps the size read first, so the two are expected to agree.
			MapWidth = Map.Width;
			MapHeight = Map.Height;

			Players = new Dictionary<uint, Player>();
			int player_count = p.ReadInt32();
			for (int i = 0; i < player_count; i++)
			{
				string full_type_name = p.ReadString();

				// Only non-abstract types derived from Player are created from the stored name,
				// matching WriteTo, which writes each player's full type name before its data.
				Type t = Type.GetType(full_type_name);
				if (t == null || t.IsAbstract || !typeof(Player).IsAssignableFrom(t))
					throw new System.IO.InvalidDataException("Unknown player type: " + full_type_name);
				Player player = Activator.CreateInstance(t) as Player;
				player.ReadFrom(p);
				// Players are keyed by the id restored from the stream; a duplicate id replaces
				// the earlier entry.
				Players[player.Id] = player;
			}

			IslandsDirty = true;

			dt = 0;		 // deltatime for current update - frame render time as fraction of second
		}

		public int ComputeMedianAttackLevel()
		{
			// Compute median attack level
			List<int> attack_levels = new List<int>();
			foreach (HumanPlayer p in new ValidHumanPlayers(this))
				if (IsHumanPlayer(p))
					foreach (Attack attack in p.Attacks)
						attack_levels.Add(attack.level);

			if (attack_levels.Count == 0)
				return 3;

			attack_levels.Sort(delegate (int a, int b) { return a - b; });

			// Upper median: for an even count the upper of the middle two is used, and 3 is the
			// default when no humans have attacks.
			return attack_levels[attack_levels.Count / 2];
		}

		public void GenerateNewQuests()
		{
			// Server side only quest generation
			if (!Game.IsHost)
				return;

			// The quest timer moves on even when the quest limit stops generation.
			if (Turn - TurnLastQuestSpawned < Global.Settings.QuestSpawnPause)
				return;

			TurnLastQuestSpawned = Turn;

			//generate quests
			int quests_count = (from port in Map.Ports
							select port.Quests.Count).Sum();
			if (quests_count >= QuestMaxCount)
				return;

			int level_median = ComputeMedianAttackLevel();
			int level_bias_min = Global.Settings.QuestMonstersLevelBiasMin;
			int level_bias_max = Global.Settings.QuestMonstersLevelBiasMax;

			//bild list and remove each from the list
			var lst = new List<Port>(Map.Ports);
			//generate port indces table
			for (int i = 0; i < Map.Ports.Count; i++)
			{
				// Moves random ports to the end a number of times, a light shuffle before random
				// picks.
				int j = Rnd.Next(lst.Count);
				Port p = lst[j];
				lst.RemoveAt(j);
				lst.Add(p);
			}
			
			while (lst.Count > 0)
			{
				int ind = Rnd.Next(lst.Count);
				Port port = lst[ind];
				lst.RemoveAt(ind);

				// At most one new quest per call, and only for a port with no quests.
				if (port.Quests.Count < 1)
				{
					//check what kind of quest to generate
					//50% - fight quest
					//50% - explore quest
					if (Rnd.NextDouble() < 0.5f)
					{
						//fight quest tries create
						//generate some fight quests
						SignalCommand(new CommandFightQuest(this, port, Rnd.Next(level_median + level_bias_min, 
							level_median + level_bias_max + 1)));
					}
					else
					{
						//explore quest tries create
						//generate some explore quests
						SignalCommand(new CommandExploreQuest(this, port));
					}
					FlushLocalCommands();
					return;
				}
			}
		}

		//update quest state
		public void UpdateQuests()
		{
			TotalQuests = 0;
			foreach (Port port in Map.Ports)
			{
				foreach (Quest quest in port.Quests)
				{
					quest.Update();
					TotalQuests++;
				}
				// Finished quests are counted in TotalQuests for this pass before being removed.
				port.Quests.RemoveAll(delegate(Quest q) { return q.CurState == Quest.State.Finished; });
			}

			foreach (HumanPlayer player in new ValidHumanPlayers(this))
				player.Quests.RemoveAll(delegate(Quest q) { return q.CurState == Quest.State.Finished; });
		}

		//PlayerKill effects quest state
		public void OnKill(Player winner, Player looser)
		{
			WinCondition.PlayerKill(winner, looser);

			Map.Ports.ForEach(delegate(Port p) {
				p.Quests.ForEach(delegate(Quest q) {
					q.OnKill(winner, looser);
				});
			});
		}

		//compute price for 1th port static good
		public int ComputePrice(int good, Port port)
		{
			return port.StaticGoodsPrices[good];
		}

		public static bool IsHumanPlayer(Player p)
		{
			return (p is HumanPlayer) && (p is ComputerPlayer) == false;
		}

		public void End()
		{
			Game.audio_engine.GetCategory("Sounds").Stop(AudioStopOptions.AsAuthored);
		}

		public void SetWinningCondition(int goal)
		{
			switch (goal)
			{
				case 0: WinCondition = new FinalMonsterWinningCondition(this); break;
				case 1: WinCondition = new MoneyWinnningCondition(this, 30); break;
				case 2: WinCondition = new WealthWinnningCondition(this, 1000); break;
				case 3: WinCondition = new MoneyWinnningCondition(this, 45); break;
				case 4: WinCondition = new WealthWinnningCondition(this, 1500); break;
			}
		}
	}
}
