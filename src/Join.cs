/*
 * Lists the network sessions found by an asynchronous search and joins the one the player picks.
 * Enter starts a system link or online player-match search. FindComplete runs when that search
 * ends and builds a list of hosts sorted by ping. Each frame, Update and Draw read that list to
 * move the selection, show pages of eight entries and, on A, join the chosen session and switch to
 * the lobby client. These steps share find_result, ncol, server_list and ns. Leave disposes the
 * found sessions but keeps the joined session unless the next mode is the main menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace At
{
    public class Join : ControlMode
    {
        public PlayerIndex NetworkPlayerIndex;
        /// <summary>
        /// Sessions found by the last search; ServerRec.ncol_index points into this collection.
        /// </summary>
        Microsoft.Xna.Framework.Net.AvailableNetworkSessionCollection ncol;
        /// <summary>
        /// One list entry: the host name, the average round-trip time in milliseconds, and the
        /// index into ncol, which is kept because sorting reorders the entries.
        /// </summary>
        class ServerRec
        {
            public string name;
            public int ping;
            public int ncol_index;
        }
        System.Collections.Generic.List<ServerRec> server_list;
        /// <summary>
        /// Index of the selected entry, or -1 when nothing is selected.
        /// </summary>
        int cur_server;
        public Microsoft.Xna.Framework.Net.NetworkSession ns;
        public bool IsOnline; // Else, System Link
 
        public Join(AtGame g)
            : base(g, "Join")
        {
            IsOnline = false;
            cur_server = -1;
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // Keeps a joined session updated every frame while this mode is active.
            if (ns != null && !ns.IsDisposed)
            {
                ns.Update();
            }

            if (game.gamepads.ButtonReleased(Buttons.B) || game.gamepads.ButtonReleased(Buttons.Back))
            {
                // Back to Main menu
                game.SwitchControlMode("MainMenu");
                return;
            }

            if (server_list != null)
            {
                // Selects the first entry once results arrive.
                if (cur_server < 0 && server_list.Count > 0)
                {
                    cur_server = 0;
                }

                // Join
                if (ns == null && cur_server >= 0 && cur_server < server_list.Count && game.gamepads.ButtonReleased(Buttons.A))
                {
                    if (ns != null && !ns.IsDisposed)
                    {
                        ns.Dispose();
                    }
                    try
                    {
                        // Uses the stored ncol index, because server_list is sorted by ping and no
                        // longer follows ncol's order.
                        ns = Microsoft.Xna.Framework.Net.NetworkSession.Join(ncol[server_list[cur_server].ncol_index]);
                    }
                    catch (System.Exception)
                    {
                        // The session ended or filled up after the search: stay in the list.
                        return;
                    }
                    LobbyClient lc = game.GetControlMode("LobbyClient") as LobbyClient;
                    // The lobby client receives the same player index before it takes over; ns
                    // stays set, and Leave keeps it because the next mode is not the main menu.
                    lc.NetworkPlayerIndex = NetworkPlayerIndex;
                    game.SwitchControlMode("LobbyClient");
                    return;
                }

                // Moving up/down through the list
                if (server_list.Count > 0 && (game.gamepads.DPadUpReleased || game.gamepads.LeftThumbStickUpReleased))
                {
                    // Adding Count before the modulo keeps the result non-negative, so with 5
                    // entries, moving up from 0 gives (0 - 1 + 5) % 5 = 4, the last entry.
                    cur_server = (cur_server - 1 + server_list.Count) % server_list.Count;
                }
                if (server_list.Count > 0 && (game.gamepads.DPadDownReleased || game.gamepads.LeftThumbStickDownReleased))
                {
                    cur_server = (cur_server + 1) % server_list.Count;
                }

            }
            else
            {
                cur_server = -1;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            GraphicsDevice device = game.GraphicsDevice;
            SpriteBatch spriteBatch = game.spriteBatch;
            AtgFont menuFont = game.menu_font;

            game.SpriteBegin();

            int nl = 2;

            Screen s = game.GetScreen("Join");
            if (s != null)
            {
                game.DrawScreen(game.GetVirtualScreenRectangle(), s);

                // Draw the title
                string str = game.GetText("MainMenuGameName");
                game.DrawTextToRegion(s, str, "GameName", game.menu_font, nl, nl, Global.Settings.NormalTextColor);

                if (server_list != null)
                {
                    if (server_list.Count == 0)
                    {
                        game.DrawTextToRegion(s, game.GetText(IsOnline ? "MpNoOnlineGamesFound" : "MpNoSystemLinkGamesFound"), "Server0", game.game_font, nl, nl, Global.Settings.NormalTextColor);
                    }
                    else
                    {
                        if (cur_server != -1)
                        {
                            // Pages of eight: with cur_server 11 the page starts at 8 and shows
                            // the entries numbered 9 to 16 in regions Server0 to Server7, and the
                            // loop stops early at the end of the list.
                            int first_visible = (cur_server / 8) * 8;
                            for (int i = 0; i < 8; ++i)
                            {
                                int j = i + first_visible;
                                if (j >= server_list.Count)
                                {
                                    break;
                                }
                                game.DrawTextToRegion(s, (j + 1).ToString() + ". " + server_list[j].name + " (" + server_list[j].ping + ")", String.Format("Server{0}", i), game.game_font, nl, nl, j == cur_server ? Global.Settings.NormalTextColor : Global.Settings.GreyTextColor, AlignFlags.Left | AlignFlags.VCenter);
                            }
                        }
                    }

                }
                else
                {
                    // No list and no pending search means the search could not be started or its
                    // result could not be read.
                    if (find_result == null)
                    {
                        game.DrawTextToRegion(s, "Unable to start search", "Server0", game.game_font, nl, nl, Global.Settings.NormalTextColor);
                    }
                    else
                    {
                        game.DrawTextToRegion(s, game.GetText(IsOnline ? "MpOnlineSearch" : "MpSystemLinkSearch"), "Server0", game.game_font, nl, nl, Global.Settings.NormalTextColor);
                    }
                }
            }

            game.SpriteEnd();
        }

        System.IAsyncResult find_result;
        void FindComplete(System.IAsyncResult ar)
        {
            if (ar.IsCompleted == false)
            {
                throw new System.InvalidOperationException();
            }
            
            // Cleanup
            if (ns != null)
            {
                ns.Dispose();
                ns = null;
            }
            if (ncol != null)
            {
                ncol.Dispose();
                ncol = null;
            }

            try
            {
                // Any failure in EndFind or while reading the entries is swallowed, which leaves
                // server_list null as Enter set it, so Draw reports the failure.
                ncol = Microsoft.Xna.Framework.Net.NetworkSession.EndFind(ar);
                // Filled and sorted aside: Update and Draw on the frame thread see only the whole list.
                System.Collections.Generic.List<ServerRec> list = new System.Collections.Generic.List<ServerRec>();
                for (int i = 0; i < ncol.Count; ++i)
                {
                    Microsoft.Xna.Framework.Net.AvailableNetworkSession s = ncol[i];
                    ServerRec r = new ServerRec();
                    r.name = s.HostGamertag;
                    r.ncol_index = i;
                    r.ping = (int)s.QualityOfService.AverageRoundtripTime.TotalMilliseconds;
                    list.Add(r);
                }
                // Lowest ping first: the comparer subtracts pings, so 40 and 120 give -80, which
                // puts the 40 ms host ahead.
                list.Sort(delegate(ServerRec a, ServerRec b) { return a.ping - b.ping; });
                server_list = list;
            }
            catch (System.Exception)
            {
            }

            // Clearing find_result lets the next Enter start a new search.
            find_result = null;
        }


        public override void Enter(GameTime gameTime)
        {
            // A null list makes Draw show the searching text until FindComplete fills it.
            server_list = null;

            Microsoft.Xna.Framework.Net.NetworkSessionProperties searchProperties = new Microsoft.Xna.Framework.Net.NetworkSessionProperties();
            
            // A search that is still running is not restarted, since its callback will fill the
            // list.
            if (find_result != null)
            {
                return;
            }
            try
            {
                // Searches for sessions with one local gamer, and FindComplete runs when the
                // search ends.
                find_result = Microsoft.Xna.Framework.Net.NetworkSession.BeginFind(IsOnline ? Microsoft.Xna.Framework.Net.NetworkSessionType.PlayerMatch : Microsoft.Xna.Framework.Net.NetworkSessionType.SystemLink, 1, searchProperties, FindComplete, null);
            }
            catch (System.Exception)
            {
                find_result = null;
            }
        }

        public override void Leave(GameTime gameTime)
        {
            // Make sure we dispose of any network session created.
            if (ncol != null)
            {
                ncol.Dispose();
                ncol = null;
                server_list = null;
            }

            // The joined session is disposed only when backing out to the main menu; otherwise it
            // is left for the next mode.
            if (game.GetNextControlMode() is MainMenu && ns != null)
            {
                ns.Dispose();
                ns = null;
            }
        }
    }
}
