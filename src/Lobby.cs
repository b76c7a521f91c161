/*
 * Runs the pre-game lobby for a networked match. Enter creates a PlayerMatch or SystemLink session
 * for one local gamer and up to four in total, sets every gamer's character choice to 0 and hooks
 * session events. Each Update pumps the session, applies character changes received from peers,
 * lets the local pad cycle through four characters and mark ready, and rebroadcasts map settings
 * plus every gamer's character at most twice a second when something changed. Once all gamers are
 * ready the session starts, GameStarted unhooks the lobby and hands the same session to
 * NetSyncServer, and Leave keeps it alive; any other exit disposes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace At
{
    public class Lobby : ControlMode
    {
        public PlayerIndex NetworkPlayerIndex;
        /// <summary>
        /// Null when session creation fails in Enter; Leave disposes and clears it except when the
        /// next mode is NetSyncServer.
        /// </summary>
        public NetworkSession ns;
        public PacketWriter pw = new PacketWriter(1000);
        /// <summary>
        /// Refilled by each ReceiveData call in Update before its command byte is read.
        /// </summary>
        public PacketReader pr = new PacketReader(1000);
        public Match match;
        /// <summary>
        /// Character choice (0 to 3) per gamer, keyed by NetworkGamer.Id; filled for existing
        /// gamers in Enter and for remote joiners in GamerJoined, and read through the indexer,
        /// which throws KeyNotFoundException for an id never added.
        /// </summary>
        public Dictionary<byte, byte> characters;
        public AtBaseGamePad gamepad;
        /// <summary>
        /// Set whenever the roster or a character changes; Update sends map info when this is set
        /// and more than half a second has passed since LastMapInfoSent, then clears it.
        /// </summary>
        public bool MapInfoChanged = false;
        public double LastMapInfoSent = 0;
        /// <summary>
        /// Map name and AI count taken from the main menu in Enter and serialized at the head of
        /// each MAP_INFO packet.
        /// </summary>
        public LobbyMapInfo map_info = null;

        /// <summary>
        /// True only while a session exists and has not been disposed; guards the session use in
        /// Update and Draw.
        /// </summary>
        public bool NetIsOk
        {
            get
            {
                if (ns == null)
                    return false;
                else
                    return !ns.IsDisposed;
            }
        }

        public Lobby(AtGame g)
            : base(g, "Lobby")
        {
        }

        public override void Update(GameTime gameTime)
        {
            // Real time in seconds, compared with LastMapInfoSent to throttle broadcasts.
            double t = gameTime.TotalRealTime.TotalSeconds;

            base.Update(gameTime);

            if (gamepad != null)
                gamepad.Update();

            if (NetIsOk)
            {
                // Throttle example: a change at t = 10.2 after a send at 10.0 waits, because 0.2
                // is not above 0.5; it goes out on the first frame after 10.5 and carries every
                // change made in between.
                if (MapInfoChanged && t - LastMapInfoSent > 0.50)
                {
                    BroadcastMapInfo();
                    MapInfoChanged = false;
                    LastMapInfoSent = t;
                }

                /* update packet from host. */
                ns.Update();

                // With no local gamer left there is nobody to receive packets for, so the lobby
                // falls back to the main menu.
                if (ns.LocalGamers.Count == 0)
                {
                    game.SwitchControlMode("MainMenu");
                    return;
                }
                /* local "player" */
                LocalNetworkGamer g = ns.LocalGamers[0];

                /* recieve loop */
                while (g.IsDataAvailable)
                {
                    NetworkGamer sender;

                    // Each packet starts with one NetworkCommand byte; only
                    // LOBBY_PLAYER_CLASS_CHANGE is acted on here, and its single payload byte
                    // becomes the sender's character.
                    g.ReceiveData(pr, out sender);
                    NetworkCommand cmd = (NetworkCommand)pr.ReadByte();

                    switch (cmd)
                    {
                        case NetworkCommand.LOBBY_PLAYER_CLASS_CHANGE:
                            characters[sender.Id] = pr.ReadByte();
                            // Flags a rebroadcast so every peer sees the sender's new choice.
                            MapInfoChanged = true;
                            break;
                    }
                }

                if (gamepad != null)
                {
                    if (gamepad.ButtonReleased(Buttons.A))
                    {
                        // Ready stays set; nothing in this mode sets it back to false.
                        g.IsReady = true;
                    }

                    byte character = characters[g.Id];

                    if (gamepad.DPadUpReleased || gamepad.LeftThumbStickUpReleased)
                    {
                        // Wraps within 0 to 3 using byte arithmetic: from 0 the decrement gives
                        // 255, and (255 + 4) % 4 = 3.
                        character--;
                        character = (byte)((character + 4) % 4);
                        MapInfoChanged = true;
                    }

                    if (gamepad.DPadDownReleased || gamepad.LeftThumbStickDownReleased)
                    {
                        // Moving down from 3 gives 4, and (4 + 4) % 4 = 0, so the choice wraps to
                        // the first character.
                        character++;
                        character = (byte)((character + 4) % 4);
                        MapInfoChanged = true;
                    }

                    // The new choice is only stored locally; peers learn it from the next map info
                    // broadcast.
                    characters[g.Id] = character;

                    // Only checked while a pad exists, so a lobby without a pad never starts the
                    // game from here.
                    if (ns.SessionState == NetworkSessionState.Lobby && ns.IsEveryoneReady)
                    {
                        ns.StartGame();
                        return;
                    }
                }
            }

            // Back or B leaves even when there is no working session, since this check sits
            // outside the NetIsOk block.
            if (gamepad != null && (gamepad.ButtonReleased(Buttons.Back) || gamepad.ButtonReleased(Buttons.B)))
            {
                game.SwitchControlMode("MainMenu");
            }
        }

        public override void Draw(GameTime gameTime)
        {
            int spacing = 2;

            game.SpriteBegin();

            /* draw menu */
            Screen menu_window = game.GetScreen("Lobby");
            if (menu_window != null)
            {
                game.DrawScreen(game.GetVirtualScreenRectangle(), menu_window);

                if (NetIsOk)
                {
                    // Slot i on the Lobby screen follows AllGamers order and uses the regions
                    // Player{i}, Player{i}Status and Player{i}Name.
                    for (int i = 0; i < ns.AllGamers.Count; i++)
                    {
                        NetworkGamer gamer = ns.AllGamers[i];
                        byte character_id = characters[gamer.Id];

                        // Character 0 to 3 selects icon charsel_01 to charsel_04.
                        game.DrawIconToRegion(menu_window, string.Format("charsel_0{0}", character_id + 1),
                            string.Format("Player{0}", i), Color.White, AlignFlags.Fill);
                        game.DrawTextToRegion(menu_window, gamer.IsReady ? game.GetText("PlayerReady") : game.GetText("PlayerNotReady"),
                            string.Format("Player{0}Status", i), game.game_font, spacing, spacing,
                            gamer.IsReady ? Color.Green : Color.Red);
                        game.DrawTextToRegion(menu_window, gamer.Gamertag, string.Format("Player{0}Name", i),
                            game.game_font, spacing, spacing, Global.Settings.NormalTextColor);
                    }
                }
                else
                {
                    // Shown when Enter could not create a session.
                    game.DrawTextToRegion(menu_window, game.GetText("LiveNotAvailable"), "GameName",
                        game.menu_font, spacing, spacing, Global.Settings.NormalTextColor);
                }
            }

            game.SpriteEnd();
        }

        public override void Enter(GameTime gameTime)
        {
            // Disposes a session left from an earlier visit before a new one replaces it below.
            if (NetIsOk)
            {
                ns.Dispose();
            }

            MainMenu mm = game.GetControlMode("MainMenu") as MainMenu;
            Menu m = mm.cur_menu;
            Menu pm = m.parent;

            // Online play is chosen when the parent menu's active item shows the localized
            // create-online-game text; any other entry gives a SystemLink session.
            bool online = pm.menu_items[pm.active_menu_item].text == game.GetText("MpMenuOnlineNetGameCreate");
            match = null;

            map_info = new LobbyMapInfo();
            map_info.map_name = m.GetEnumValueById("map");
            // byte.Parse runs outside the try block, so a non-numeric or out-of-range AI value
            // throws from Enter.
            map_info.ai_count = byte.Parse(m.GetEnumValueById("ai"));

            // Made first, so B leaves even when no session could be created.
            gamepad = AtBaseGamePad.Pad(NetworkPlayerIndex);

            try
            {
                if (online)
                {
                    // One local gamer, at most four gamers in total.
                    ns = NetworkSession.Create(NetworkSessionType.PlayerMatch, 1, 4);
                }
                else
                {
                    ns = NetworkSession.Create(NetworkSessionType.SystemLink, 1, 4);
                }

                ns.GamerJoined += GamerJoined;
                ns.GamerLeft += GamerLeft;
                ns.GameStarted += GameStarted;
                ns.GameEnded += GameEnded;
                ns.HostChanged += HostChanged;
                ns.SessionEnded += SessionEnded;

                // Every gamer already in the new session starts on character 0; later remote
                // joiners are added by GamerJoined.
                characters = new Dictionary<byte, byte>();

                foreach (var g in ns.AllGamers)
                {
                    this.characters[g.Id] = 0;
                }
            }
            catch (Exception)
            {
                // A creation failure leaves ns null, so NetIsOk is false, Update skips networking
                // and Draw shows the unavailable message.
                ns = null;
            }
        }

        private void GameStarted(object sender, GameStartedEventArgs e)
        {
            // Detaching every lobby handler lets NetSyncServer take over the same session without
            // this mode reacting to its events.
            ns.GamerJoined -= GamerJoined;
            ns.GamerLeft -= GamerLeft;
            ns.GameStarted -= GameStarted;
            ns.GameEnded -= GameEnded;
            ns.HostChanged -= HostChanged;
            ns.SessionEnded -= SessionEnded;

            NetSyncServer server = game.GetControlMode("NetSyncServer") as NetSyncServer;

            // The session is passed on before switching; Leave then sees NetSyncServer as the next
            // mode and does not dispose it.
            server.SetupNetworkGame(this.ns);

            game.SwitchControlMode("NetSyncServer");
        }

        private void GameEnded(object sender, GameEndedEventArgs e)
        {

        }

        private void HostChanged(object sender, HostChangedEventArgs e)
        {

        }

        private void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {

        }

        public override void Leave(GameTime gameTime)
        {
            // Keeps alive the session that GameStarted handed to NetSyncServer.
            if (game.GetNextControlMode() is NetSyncServer)
                return;

            if (NetIsOk)
            {
                ns.Dispose();
                ns = null;
            }
        }

        private void GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            // Local gamers already got an entry in Enter.
            if (e.Gamer.IsLocal)
                return;

            characters[e.Gamer.Id] = 0;

            MapInfoChanged = true;
        }

        private void GamerLeft(object sender, GamerLeftEventArgs e)
        {
            // The leaver's entry stays in characters; the broadcast rebuilds the count and list
            // from AllGamers.
            MapInfoChanged = true;
        }

        private void BroadcastMapInfo()
        {
            // Packet layout: the MAP_INFO byte, the map info, the gamer count as one byte, then
            // one character byte per gamer in AllGamers order; for three gamers choosing 2, 0 and
            // 1 the tail is 3, 2, 0, 1.
            PacketWriter p = new PacketWriter(1000);

            p.Write((byte)NetworkCommand.MAP_INFO);
            map_info.WriteTo(p);

            p.Write((byte)ns.AllGamers.Count);

            for (int i = 0; i < ns.AllGamers.Count; i++)
            {
                NetworkGamer g = ns.AllGamers[i];
                byte cpos = characters[g.Id];
                p.Write(cpos);
            }

            // Sent from the first local gamer, reliably and in order, so receivers apply updates
            // in the order they were made.
            ns.LocalGamers[0].SendData(p, SendDataOptions.ReliableInOrder);
        }
    }
}
