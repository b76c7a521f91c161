/*
 * Drives a networked client while it waits in the lobby: each Update pumps the session and drains
 * packets for the first local gamer, branching on a leading uint marker. A prepare marker clears
 * the match and has the game control mode set up a network game, a start marker switches to that
 * mode, and a remote-op marker hands the whole packet to the local client screen. SetupNetworkGame
 * must supply the session before Enter, which subscribes to session events; Leave unsubscribes and
 * disposes the session unless play is moving on to the game mode.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
namespace At
{
	public class NetSyncClient : ControlMode
	{
		public PlayerIndex NetworkPlayerIndex;
		public NetworkSession ns;
		public PacketWriter pw = new PacketWriter(1000);
		public PacketReader pr = new PacketReader(1000);
		public NetSyncClient(AtGame g) : base(g, "NetSyncClient")
		{
			NetworkPlayerIndex = PlayerIndex.Four;
		}
		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);
			if (ns != null && !ns.IsDisposed)
			{
				ns.Update();
				if (ns.LocalGamers.Count > 0)
				{
					GameControlMode gameControlMode = game.GetControlMode("GameControlMode") as GameControlMode;
					LocalNetworkGamer localNetworkGamer = ns.LocalGamers[0];
					bool keep_reading = true;
					// After GAME_START, keep_reading ends the loop, so any later packets stay
					// queued on the gamer instead of being consumed by this lobby mode.
					while (localNetworkGamer.IsDataAvailable && keep_reading)
					{
						localNetworkGamer.ReceiveData(pr, out NetworkGamer sender);
						uint marker = pr.ReadUInt32();
						if (marker == NetSyncServer.GAME_PREPARE)
						{
							game.match = null;
							gameControlMode.SetupNetworkGame(ns, NetworkPlayerIndex);
						}
						else if (marker == NetSyncServer.GAME_START)
						{
							keep_reading = false;
							game.SwitchControlMode("GameControlMode");
						}
						else if (marker == RemoteOps.MagicBegin)
						{
							// Rewinding to zero means Execute reads the packet from its first
							// byte, with the marker included.
							pr.Position = 0;
							gameControlMode.LocalPlayerClientScreen.Execute(pr.BaseStream);
						}
					}
				}
			}
		}
		public override void Draw(GameTime gameTime)
		{
			game.SpriteBegin();
			Screen screen = game.GetScreen("Lobby");
			if (screen != null)
			{
				game.DrawScreen(game.GetVirtualScreenRectangle(), screen);
			}
			game.SpriteEnd();
		}
		public void SetupNetworkGame(NetworkSession n)
		{
			ns = n;
		}
		public override void Enter(GameTime gameTime)
		{
			ns.GamerJoined += GamerJoined;
			ns.GamerLeft += GamerLeft;
			ns.GameStarted += GameStarted;
			ns.GameEnded += GameEnded;
			ns.HostChanged += HostChanged;
			ns.SessionEnded += SessionEnded;
			game.match = null;
		}
		private void GameStarted(object sender, GameStartedEventArgs e)
		{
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
			ns.GamerJoined -= GamerJoined;
			ns.GamerLeft -= GamerLeft;
			ns.GameStarted -= GameStarted;
			ns.GameEnded -= GameEnded;
			ns.HostChanged -= HostChanged;
			ns.SessionEnded -= SessionEnded;
			// When the next mode is GameControlMode, the session is kept open, because that mode
			// was already given ns through SetupNetworkGame.
			if (!(game.GetNextControlMode() is GameControlMode))
			{
				ns.Dispose();
				ns = null;
			}
		}
		private void GamerJoined(object sender, GamerJoinedEventArgs e)
		{
		}
		private void GamerLeft(object sender, GamerLeftEventArgs e)
		{
		}
	}
}
