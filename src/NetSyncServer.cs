/*
 * Runs the host side of starting a network match. Entering it builds the match from the main
 * menu's current choices and the lobby's characters. It then sends each remote gamer a prepare
 * marker, every gamer's screen data and a start marker, all reliable and in order, and starts the
 * match locally. The next Update hands the session to GameControlMode with pad Four and switches
 * to it. Leave unhooks the session events and keeps the session only when GameControlMode is next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using Microsoft.Xna.Framework.Net;

namespace At
{
  #region NetSyncServer


  public class NetSyncServer : ControlMode
  {
    public NetworkSession ns = null;
    /// <summary>
    /// Sent as four-byte markers, each alone in its own packet, before and after the screen data.
    /// </summary>
    public const uint GAME_PREPARE = 0xE407301F;
    public const uint GAME_START = 0x72BE4E13;

    public PacketWriter pw = new PacketWriter(1000);
    public PacketReader pr = new PacketReader(1000);


    public NetSyncServer(AtGame g)
      : base(g, "NetSyncServer")
    {
    }


    public override void Update(GameTime gameTime)
    {
      double time = gameTime.TotalRealTime.TotalSeconds;
      base.Update(gameTime);
      if (ns != null && !ns.IsDisposed)
      {
        ns.Update();
      }

      GameControlMode gcm = game.GetControlMode("GameControlMode") as GameControlMode;
      gcm.SetupNetworkGame(ns, PlayerIndex.Four);
      game.SwitchControlMode("GameControlMode");

      LocalNetworkGamer lng = ns.LocalGamers[0];
      
      // The host's screen data was sent in Enter to its own gamer too, since AllGamers includes
      // it, so the local client screen reads it from the session like any client.
      gcm.LocalPlayerClientScreen.ReceiveData(lng);

    }

    public override void Draw(GameTime gameTime)
    {
      GraphicsDevice gd = game.GraphicsDevice;
      SpriteBatch sb = game.spriteBatch;

      AtgFont f = game.menu_font;
      game.SpriteBegin();
      Screen s = game.GetScreen("Lobby");
      if (s != null)
      {
        game.DrawScreen(game.GetVirtualScreenRectangle(), s);
      }
      game.SpriteEnd();
    }

    public void SetupNetworkGame(NetworkSession n)
    {
      ns = n;
    }


    #region state handling
    public override void Enter(GameTime gameTime)
    {
      ns.GamerJoined += new EventHandler<GamerJoinedEventArgs>(GamerJoined);
      ns.GamerLeft += new EventHandler<GamerLeftEventArgs>(GamerLeft);
      ns.GameStarted += new EventHandler<GameStartedEventArgs>(GameStarted);
      ns.GameEnded += new EventHandler<GameEndedEventArgs>(GameEnded);
      ns.HostChanged += new EventHandler<HostChangedEventArgs>(HostChanged);
      ns.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(SessionEnded);

      // announce game start when the match is generated

      Lobby l = game.GetControlMode("Lobby") as Lobby;
      MainMenu m = game.GetControlMode("MainMenu") as MainMenu;

      Match match = new Match();
      match.IsNetworkGame = true;
      game.match = match;

      Menu cur_menu = m.cur_menu;

      int goal_index = cur_menu.GetEnumIndexById("goal");
      match.SetWinningCondition(goal_index);

      string map_size = cur_menu.GetEnumValueById("map_size");
      string map_name = cur_menu.GetEnumValueById("map");
      Map newmap = new Map();

      // The "generated" entry gives a random map of the chosen size; any other value must be a key
      // of the map templates.
      if (map_name == "generated")
      {
        Map.CreateOptions co = new Map.CreateOptions();
        co.SetSize(map_size);

        newmap.Create(game, co);
      }
      else
      {
        newmap.CreateFromTemplate(game, map_name);
      }

      // Players are added only after MapInit, since placing a ship goes through the match.
      match.MapInit(game, newmap);

      Dictionary<byte, byte> characters = l.characters;

      newmap.AddNetworkHumanPlayers(l.NetworkPlayerIndex, ns, characters);

      // Runs between the human and the computer ships. It reseeds match.Rnd from the template and
      // flushes the template's monsters, quests and pickups, so the computer ships placed next
      // avoid those tiles. On a generated map it does nothing.
      newmap.CreateFromTemplateAfterInit(game, map_name);



      // Holds the characters picked in the lobby. If two gamers picked the same one, the list
      // holds a duplicate, which AddComputerPlayers tolerates because it only tests membership.
      List<int> char_list = new List<int>();
      foreach (KeyValuePair<byte, byte> de in characters)
      {
        char_list.Add(de.Value);
      }


      int ai = int.Parse(cur_menu.GetEnumValueById("ai"));


      
      // Uses level 4 and money -1, which gives the usual starting money. For example, with humans
      // on characters 0 and 2, two computer players take 1 and 3.
      newmap.AddComputerPlayers(ai, 4, -1, char_list.ToArray());

      ns.Update();



      LocalNetworkGamer lng = ns.LocalGamers[0];
      
      // trigger 'game is preparing' screen
      foreach (NetworkGamer remote in ns.RemoteGamers)
      {
        // Each remote gets its own packet over the same reliable in-order channel, so it sees
        // prepare, then its screen data, then start.
        pw.Write(GAME_PREPARE);
        lng.SendData(pw, SendDataOptions.InOrder | SendDataOptions.Reliable, remote);
      }

      // send each player's screen data
      foreach (NetworkGamer gamer in ns.AllGamers)
      {
        // AddNetworkHumanPlayers stored each gamer's ship in its Tag; any other value stops the
        // start with an exception.
        HumanPlayer hp = gamer.Tag as HumanPlayer;
        if (hp == null)
        {
          throw new InvalidProgramException("network gamer is not HumanPlayer");
        }
        hp.sscr.SendTo(lng, gamer);
      }

      // trigger to actually start the game
      foreach (NetworkGamer remote in ns.RemoteGamers)
      {
        pw.Write(GAME_START);
        lng.SendData(pw, SendDataOptions.InOrder | SendDataOptions.Reliable, remote);
      }

      // start it right away as well
      match.PlayerInit(true);
      // The match clock starts at zero after the players are initialised.
      match.t = 0.0;
    }

    void GameStarted(object sender, GameStartedEventArgs e)
    {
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
      ns.GamerJoined -= new EventHandler<GamerJoinedEventArgs>(GamerJoined);
      ns.GamerLeft -= new EventHandler<GamerLeftEventArgs>(GamerLeft);
      ns.GameStarted -= new EventHandler<GameStartedEventArgs>(GameStarted);
      ns.GameEnded -= new EventHandler<GameEndedEventArgs>(GameEnded);
      ns.HostChanged -= new EventHandler<HostChangedEventArgs>(HostChanged);
      ns.SessionEnded -= new EventHandler<NetworkSessionEndedEventArgs>(SessionEnded);

      // GameControlMode received the session in Update, so only this reference is dropped; any
      // other next mode ends the session.
      if (game.GetNextControlMode() is GameControlMode)
      {
        // the session is kept by the game control mode
        ns = null;
      }
      else
      {
        ns.Dispose();
        ns = null;
      }
    }
    #endregion
    #region session event handling
    void GamerJoined(object sender, GamerJoinedEventArgs e)
    {
    }

    void GamerLeft(object sender, GamerLeftEventArgs e)
    {
    }
    #endregion
  }



  #endregion

}
