/*
 * Runs the client side of a network lobby whose session was opened by the Join mode. Each frame it
 * sends the local gamer's changed character pick to the host, at most every half second, and pumps
 * the session. It then reads the host's MAP_INFO packets for the map and every gamer's character,
 * and reads the pad to change the pick, signal ready or go back to the main menu. When the host
 * starts the game, GameStarted hands the session to NetSyncClient; Leave disposes the session only
 * when the next mode is something else.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Microsoft.Xna.Framework.Net;

namespace At
{
  #region lobby client

  public class LobbyClient : ControlMode
  {
    public PlayerIndex NetworkPlayerIndex;

    /// <summary>
    /// Maps a gamer Id to a character index from 0 to 3. The host's MAP_INFO replaces the whole
    /// table, and the local gamer's entry is rewritten from the pad every frame.
    /// </summary>
    public Dictionary<byte, byte> characters;

    public NetworkSession ns = null;

    public Match match = null;

    public PacketWriter pw = new PacketWriter(1000);
    public PacketReader pr = new PacketReader(1000);

    public LobbyMapInfo map_info = new LobbyMapInfo();

    public bool LocalDataChanged = false;
    /// <summary>
    /// Starts far in the past, so the first change is sent at once.
    /// </summary>
    public double LastDataSent = -1000.0;



    public AtBaseGamePad gamepad;

    public LobbyClient(AtGame g)
      : base(g, "LobbyClient")
    {
      LastDataSent = -1000.0;
      NetworkPlayerIndex = PlayerIndex.Four;
    }

    public override void Update(GameTime gameTime)
    {
  

      base.Update(gameTime);
      if (ns != null && !ns.IsDisposed)
      {
        LocalNetworkGamer lng = null;
        if (ns.LocalGamers.Count > 0)
        {
          lng = ns.LocalGamers[0];
        }

        double time = gameTime.TotalRealTime.TotalSeconds;

        // Throttle: with the last send at 10.0 s, a change at 10.2 s goes out on the first frame
        // after 10.5 s. It carries whatever pick is current then, so several presses in between
        // cost one packet.
        if (lng != null && LocalDataChanged && time - LastDataSent > 0.5)
        {
          pw.Write((byte)NetworkCommand.LOBBY_PLAYER_CLASS_CHANGE);
          pw.Write(characters[lng.Id]);

          lng.SendData(pw, SendDataOptions.InOrder | SendDataOptions.Reliable, ns.Host);
          LastDataSent = time;
          LocalDataChanged = false;
        }

        // Pumps the session after the send and before the read loop, so packets that have arrived
        // are delivered to the local gamer below.
        ns.Update();

        

        if (lng != null)
        {
          while (lng.IsDataAvailable)
          {
            NetworkGamer sender;
            lng.ReceiveData(pr, out sender);
            if (sender != ns.Host)
            {
              throw new InvalidOperationException(); // this should never happen
            }
            // Each packet starts with a command byte; commands other than MAP_INFO are read no
            // further.
            NetworkCommand command = (NetworkCommand)pr.ReadByte();
            switch (command)
            {
            case NetworkCommand.MAP_INFO:
              {
                // host sends map (all the static info)
                map_info.ReadFrom(pr);
                // After the map come one count byte and then one character byte per gamer, in the
                // order of AllGamers.
                int count = pr.ReadByte();

                // Characters are matched to gamers by position. A gamer who joined or left while
                // this packet was on its way makes the counts differ: the characters are kept
                // until the host's next MAP_INFO, which it sends on every join and leave.
                if (ns.AllGamers.Count != count)
                {
                  break;
                }

                characters = new Dictionary<byte, byte>();
                for (int i = 0; i < count; i++)
                {
                  NetworkGamer g = ns.AllGamers[i]; // id is now important!
                  byte character = pr.ReadByte();
                  characters[g.Id] = character;
                }

                

              } // case
              break;
            } // switch
          } // while

          
        } // if (lng != null)

        if (gamepad != null)
        {
          gamepad.Update();
          // local gamer does this
          if (lng != null)
          {
            byte charid;
            if (characters != null && characters.ContainsKey(lng.Id))
            {
              charid = characters[lng.Id];
            }
            else
            {
              charid = 0;
            }
            // The +4 keeps the value non-negative: up from 0 gives (0 - 1 + 4) % 4 = 3, and down
            // from 3 gives (3 + 1) % 4 = 0.
            if (gamepad.DPadUpPressed || gamepad.LeftThumbStickUpPressed)
            {
              charid = (byte)( (charid - 1 + 4) % 4);
              LocalDataChanged = true;
            }
            if (gamepad.DPadDownPressed || gamepad.LeftThumbStickDownPressed)
            {
              charid = (byte)( (charid + 1) % 4);
              LocalDataChanged = true;
            }

            // Before the first MAP_INFO there is no table, so one is made for the local pick
            // alone.
            if (characters == null)
            {
              characters = new Dictionary<byte,byte>();
            }

            characters[lng.Id] = charid;

            if (gamepad.ButtonReleased(Buttons.A))
            {
              // Nothing in this mode sets it back to false.
              lng.IsReady = true;
            }

          }


          // Leaving for MainMenu makes Leave dispose the session, because that mode is not
          // NetSyncClient.
          if (
            gamepad.ButtonReleased(Buttons.Back) ||
            gamepad.ButtonReleased(Buttons.B)
            )
          {
            game.SwitchControlMode("MainMenu");
            
          }


        } // if gamepad != null
      } // if ns != null 
    }




    /// <summary>
    /// Draws one row per gamer by position i, into the regions Player{i}, Player{i}Status and
    /// Player{i}Name; character 2 shows icon charsel_03. A gamer with no table entry yet gets only
    /// status and name, with no portrait.
    /// </summary>
    public override void Draw(GameTime gameTime)
    {
      int small_padding = 2;
      GraphicsDevice gd = game.GraphicsDevice;
      SpriteBatch sb = game.spriteBatch;

      AtgFont f = game.menu_font;
      game.SpriteBegin();
      Screen s = game.GetScreen("Lobby");
      if (s != null)
      {
        game.DrawScreen(game.GetVirtualScreenRectangle(), s);

        string game_name = game.GetText("MainMenuGameName");

        if (ns != null && !ns.IsDisposed)
        {
          for (int i = 0; i < ns.AllGamers.Count; i++)
          {
            NetworkGamer ng = ns.AllGamers[i];

            if (characters != null && characters.ContainsKey(ng.Id))
            {
              byte charid = characters[ng.Id];
              game.DrawIconToRegion(s, string.Format("charsel_0{0}", charid + 1),
                string.Format("Player{0}", i), Microsoft.Xna.Framework.Graphics.Color.White, 
                AlignFlags.Fill);
            }
            game.DrawTextToRegion(s, ng.IsReady ? game.GetText("PlayerReady") : game.GetText("PlayerNotReady"), string.Format("Player{0}Status", i),
               game.game_font, small_padding, small_padding, ng.IsReady ? Microsoft.Xna.Framework.Graphics.Color.Green : Microsoft.Xna.Framework.Graphics.Color.Red);
            game.DrawTextToRegion(s, ng.Gamertag, string.Format("Player{0}Name", i),
              game.game_font, small_padding, small_padding, Global.Settings.NormalTextColor);

          }
        }
      }
      game.SpriteEnd();
    }

    #region state handling
    /// <summary>
    /// Needs the Join mode to hold an open session. The session event handlers added here are
    /// removed in GameStarted.
    /// </summary>
    public override void Enter(GameTime gameTime)
    {
      match = null;

      Join jn = game.GetControlMode("Join") as Join;
      ns = jn.ns;

      gamepad = AtBaseGamePad.Pad(NetworkPlayerIndex);

      ns.GameStarted += new EventHandler<GameStartedEventArgs>(GameStarted);
      ns.GameEnded += new EventHandler<GameEndedEventArgs>(GameEnded);
      ns.HostChanged += new EventHandler<HostChangedEventArgs>(HostChanged);
      ns.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(SessionEnded);
    }

    /// <summary>
    /// Removing with new delegate instances works because delegates to the same method on the same
    /// object compare equal. NetSyncClient gets the session and pad index before the switch, and
    /// this mode's Leave, which checks for NetSyncClient as the next mode, then leaves the session
    /// open.
    /// </summary>
    void GameStarted(object sender, GameStartedEventArgs e)
    {
      // here we wait for the map to be received, then start the game
      ns.GameStarted -= new EventHandler<GameStartedEventArgs>(GameStarted);
      ns.GameEnded -= new EventHandler<GameEndedEventArgs>(GameEnded);
      ns.HostChanged -= new EventHandler<HostChangedEventArgs>(HostChanged);
      ns.SessionEnded -= new EventHandler<NetworkSessionEndedEventArgs>(SessionEnded);

      NetSyncClient sync = game.GetControlMode("NetSyncClient") as NetSyncClient;
      sync.SetupNetworkGame(ns);
      sync.NetworkPlayerIndex = NetworkPlayerIndex;

      game.SwitchControlMode("NetSyncClient");
    }

    void GameEnded(object sender, GameEndedEventArgs e)
    {
    }

    void HostChanged(object sender, HostChangedEventArgs e)
    {
    }

    void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
    {
    }

    public override void Leave(GameTime gameTime)
    {
      // only exit the session if we didnt sync
      if (game.GetNextControlMode() is NetSyncClient)
      {
        return;
      }
      if (ns != null)
      {
        ns.Dispose();
        ns = null;
      }
    }
    #endregion
  }


  #endregion


}
