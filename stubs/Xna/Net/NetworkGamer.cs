// Stand-in for the XNA Framework 3.1 Net (System Link replacement on loopback): gamers and events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkGamer : Gamer
    {
        internal NetworkSession session;
        internal bool ready;

        internal NetworkGamer(NetworkSession s, byte id, string tag, bool host, bool local)
        {
            session = s;
            Id = id;
            Gamertag = tag;
            IsHost = host;
            IsLocal = local;
        }

        public byte Id { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsLocal { get; private set; }

        public bool IsReady
        {
            get { return ready; }
            set
            {
                if (ready != value)
                {
                    ready = value;
                    session.SendReady(this);
                }
            }
        }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        internal Queue<KeyValuePair<NetworkGamer, byte[]>> inbox = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

        internal LocalNetworkGamer(NetworkSession s, byte id, string tag, bool host)
            : base(s, id, tag, host, true)
        {
        }

        public bool IsDataAvailable { get { return inbox.Count > 0; } }

        /// <summary>
        /// options is ignored in this stub and every packet goes over TCP, so it arrives reliably
        /// and in order whatever was asked, unlike XNA, where unreliable sends may be lost or
        /// reordered.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            session.Send(this, data.Take(), null);
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            session.Send(this, data.Take(), recipient);
        }

        public void SendData(byte[] data, SendDataOptions options, NetworkGamer recipient)
        {
            session.Send(this, data, recipient);
        }

        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            KeyValuePair<NetworkGamer, byte[]> p = inbox.Dequeue();
            sender = p.Key;
            data.Fill(p.Value);
            return p.Value.Length;
        }
    }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        internal GamerCollection(IList<T> list)
            : base(list)
        {
        }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        internal GamerJoinedEventArgs(NetworkGamer g) { Gamer = g; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        internal GamerLeftEventArgs(NetworkGamer g) { Gamer = g; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GameStartedEventArgs : EventArgs { }
    public class GameEndedEventArgs : EventArgs { }
    public class HostChangedEventArgs : EventArgs { }
    public class NetworkSessionEndedEventArgs : EventArgs { }
}
