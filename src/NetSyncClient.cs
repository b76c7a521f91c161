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
			_ = gameTime.TotalRealTime.TotalSeconds;
			base.Update(gameTime);
			if (ns != null && !ns.IsDisposed)
			{
				ns.Update();
				if (ns.LocalGamers.Count > 0)
				{
					GameControlMode gameControlMode = game.GetControlMode("GameControlMode") as GameControlMode;
					// Only the first local gamer's incoming data is read.
					LocalNetworkGamer localNetworkGamer = ns.LocalGamers[0];
					bool flag = true;
					// The loop stops right after the switch message, leaving later packets queued
					// for the next mode to read.
					while (localNetworkGamer.IsDataAvailable && flag)
					{
						localNetworkGamer.ReceiveData(pr, out NetworkGamer sender);
						uint num = pr.ReadUInt32();
						if (num == NetSyncServer.GAME_PREPARE)
						{
							game.match = null;
							gameControlMode.SetupNetworkGame(ns, NetworkPlayerIndex);
						}
						else if (num == NetSyncServer.GAME_START)
						{
							flag = false;
							game.SwitchControlMode("GameControlMode");
						}
						else if (num == 4011067823u)
						{
							// Rewinds so Execute sees the whole packet, including the leading
							// message id just read.
							pr.Position = 0;
							gameControlMode.LocalPlayerClientScreen.Execute(pr.BaseStream);
						}
					}
				}
			}
		}
		public override void Draw(GameTime gameTime)
		{
			_ = game.GraphicsDevice;
			_ = game.spriteBatch;
			_ = game.menu_font;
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
		/// <summary>
		/// Requires SetupNetworkGame to have set ns first. Leave removes these same handlers, so
		/// re-entering never subscribes twice.
		/// </summary>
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
			// The session survives only a handover to GameControlMode; leaving for any other mode
			// disposes and clears it.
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
