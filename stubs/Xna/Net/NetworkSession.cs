// Stand-in for the XNA Framework 3.1 Net (System Link replacement on loopback): the session.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Only two kinds here, and NeedSystemLink refuses PlayerMatch; XNA also has Local and Ranked.
    /// </summary>
    public enum NetworkSessionType
    {
        SystemLink,
        PlayerMatch,
    }

    /// <summary>
    /// XNA also has Creating and Ended; in this stub the state never goes back from Playing, since
    /// nothing ends a game.
    /// </summary>
    public enum NetworkSessionState
    {
        Lobby,
        Playing,
    }

    // The host listens on TCP 127.0.0.1:AT_SYSTEMLINK_PORT, keeps the gamer list and relays packets;
    // a client holds one connection to it. A message is [int length][kind][body]; one reader thread
    // per connection queues the messages and Update applies them on the game thread.
    public class NetworkSession : IDisposable
    {
        class Conn { public TcpClient t; public NetworkGamer gamer; }
        class Msg { public char kind; public byte[] body; public Conn conn; public NetworkGamer gamer; }

        const string local_gamertag = "Player1"; // the signed-in gamer of PlayerIndex.One
        TcpListener listener;
        List<Conn> conns = new List<Conn>();
        ConcurrentQueue<Msg> queue = new ConcurrentQueue<Msg>();
        List<NetworkGamer> all = new List<NetworkGamer>(), remote = new List<NetworkGamer>();
        List<LocalNetworkGamer> local = new List<LocalNetworkGamer>();
        LocalNetworkGamer me;
        int max_gamers;
        byte next_id = 1;

        NetworkSession(bool host)
        {
            IsHost = host;
            AllGamers = new GamerCollection<NetworkGamer>(all);
            RemoteGamers = new GamerCollection<NetworkGamer>(remote);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(local);
        }

        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public NetworkGamer Host { get { return all.Find(g => g.IsHost); } }
        public bool IsHost { get; private set; }
        public bool IsDisposed { get; private set; }
        public NetworkSessionState SessionState { get; private set; }
        public bool IsEveryoneReady { get { return all.TrueForAll(g => g.IsReady); } }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;
        // Nothing here ends a game (no EndGame) or migrates the host, so these never fire.
        public event EventHandler<GameEndedEventArgs> GameEnded { add { } remove { } }
        public event EventHandler<HostChangedEventArgs> HostChanged { add { } remove { } }

        static int Port
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("AT_SYSTEMLINK_PORT");
                return string.IsNullOrEmpty(p) ? 31416 : int.Parse(p);
            }
        }

        static void NeedSystemLink(NetworkSessionType type)
        {
            if (type != NetworkSessionType.SystemLink)
                throw new NotSupportedException("PlayerMatch sessions need the online service, which is not here.");
        }

        /// <summary>
        /// maxLocalGamers is ignored: the session holds just the one local gamer tagged Player1,
        /// where XNA allows up to four local gamers.
        /// </summary>
        public static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers)
        {
            NeedSystemLink(sessionType);
            NetworkSession s = new NetworkSession(true);
            s.max_gamers = maxGamers;
            s.listener = new TcpListener(IPAddress.Loopback, Port);
            s.listener.Start();
            s.Add(new LocalNetworkGamer(s, 0, local_gamertag, true), true);
            new Thread(s.Accept) { IsBackground = true }.Start();
            return s;
        }

        /// <summary>
        /// availableSession is ignored, so this connects to whatever host listens at the port; a
        /// full or started session gives InvalidOperationException, where XNA throws
        /// NetworkSessionJoinException.
        /// </summary>
        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            TcpClient t = new TcpClient();
            t.Connect(IPAddress.Loopback, Port);
            t.ReceiveTimeout = 5000;
            Write(t, Pack('J', w => w.Write(local_gamertag)));
            Msg m = Recv(t);
            if (m.kind != 'W')
            {
                t.Close();
                throw new InvalidOperationException("The session is full or its game has started.");
            }
            t.ReceiveTimeout = 0;
            NetworkSession s = new NetworkSession(false);
            BinaryReader r = new BinaryReader(new MemoryStream(m.body));
            byte id = r.ReadByte();
            for (int n = r.ReadByte(); n > 0; n--)
            {
                byte gid = r.ReadByte();
                string tag = r.ReadString();
                NetworkGamer g = gid == id ? new LocalNetworkGamer(s, gid, tag, false) : new NetworkGamer(s, gid, tag, gid == 0, false);
                g.ready = r.ReadBoolean();
                s.Add(g, true);
            }
            Conn c = new Conn { t = t };
            s.conns.Add(c);
            new Thread(() => s.Serve(c)) { IsBackground = true }.Start();
            return s;
        }

        /// <summary>
        /// searchProperties and maxLocalGamers are ignored, and at most one session is found, the
        /// one listening on loopback at the port, where System Link in XNA searches the local
        /// subnet.
        /// </summary>
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            NeedSystemLink(sessionType);
            Task<AvailableNetworkSessionCollection> task = Task.Factory.StartNew(state => Find(), asyncState);
            if (callback != null)
                task.ContinueWith(done => callback(done));
            return task;
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return ((Task<AvailableNetworkSessionCollection>)result).Result;
        }

        static AvailableNetworkSessionCollection Find()
        {
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            try
            {
                using (TcpClient t = new TcpClient())
                {
                    t.Connect(IPAddress.Loopback, Port);
                    t.ReceiveTimeout = 2000;
                    Stopwatch sw = Stopwatch.StartNew();
                    Write(t, Pack('Q', null));
                    BinaryReader r = new BinaryReader(new MemoryStream(Recv(t).body));
                    QualityOfService q = new QualityOfService { AverageRoundtripTime = sw.Elapsed };
                    string tag = r.ReadString();
                    if (r.ReadBoolean())
                        found.Add(new AvailableNetworkSession { HostGamertag = tag, QualityOfService = q });
                }
            }
            catch (Exception)
            {
                // no session at the port
            }
            return new AvailableNetworkSessionCollection(found);
        }

        void Add(NetworkGamer g, bool announce)
        {
            all.Add(g);
            if (g.IsLocal)
                local.Add(me = (LocalNetworkGamer)g);
            else
                remote.Add(g);
            if (announce)
                queue.Enqueue(new Msg { kind = 'A', gamer = g });
        }

        NetworkGamer Find(byte id)
        {
            return all.Find(g => g.Id == id);
        }

        // Stops after an event, and before a change of the gamer list once packets were delivered,
        // so the game reads each packet with the gamer list and mode it was sent for.
        public void Update()
        {
            bool data = false;
            Msg m;
            while (!IsDisposed && queue.TryPeek(out m) && !(data && m.kind != 'D'))
            {
                queue.TryDequeue(out m);
                if (Apply(m))
                    return;
                data |= m.kind == 'D';
            }
        }

        bool Apply(Msg m)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(m.body ?? new byte[0]));
            NetworkGamer g = m.gamer;
            switch (m.kind)
            {
                case 'J': // a client asks to join (host)
                    if (SessionState != NetworkSessionState.Lobby || all.Count >= max_gamers)
                    {
                        Write(m.conn.t, Pack('E', null));
                        m.conn.t.Close();
                        return false;
                    }
                    // Copies of the program on one machine sign in the same gamertag; the
                    // joining one is renamed after its Id.
                    string tag = r.ReadString();
                    if (all.Exists(a => a.Gamertag == tag))
                        tag = "Player" + (next_id + 1);
                    g = new NetworkGamer(this, next_id++, tag, false, false);
                    Broadcast(Pack('j', w => { w.Write(g.Id); w.Write(g.Gamertag); }));
                    m.conn.gamer = g;
                    conns.Add(m.conn);
                    Add(g, false);
                    Write(m.conn.t, Pack('W', w =>
                    {
                        w.Write(g.Id);
                        w.Write((byte)all.Count);
                        foreach (NetworkGamer a in all)
                        {
                            w.Write(a.Id);
                            w.Write(a.Gamertag);
                            w.Write(a.IsReady);
                        }
                    }));
                    break;
                case 'j': // another gamer joined (client)
                    Add(g = new NetworkGamer(this, r.ReadByte(), r.ReadString(), false, false), false);
                    break;
                case 'A': // a gamer that was there when this session was made
                    break;
                case 'L': // a connection closed (host)
                    if ((g = m.conn.gamer) == null)
                        return false;
                    conns.Remove(m.conn);
                    Broadcast(Pack('l', w => w.Write(g.Id)));
                    goto case 'l';
                case 'l':
                    g = g ?? Find(r.ReadByte());
                    all.Remove(g);
                    remote.Remove(g);
                    if (GamerLeft != null)
                        GamerLeft(this, new GamerLeftEventArgs(g));
                    return true;
                case 'R':
                    g = Find(r.ReadByte());
                    bool ready = r.ReadBoolean();
                    if (g != null)
                    {
                        g.ready = ready;
                        if (IsHost)
                            SendReady(g);
                    }
                    return false;
                case 'D': // [sender id][recipient id, 255 for all][bytes]
                    g = Find(m.body[0]);
                    byte to = m.body[1];
                    if (g == null)
                        return false;
                    if (to == 255 || to == me.Id)
                        me.inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(g, m.body[2..]));
                    if (IsHost)
                    {
                        byte[] p = Pack('D', w => w.Write(m.body));
                        foreach (Conn c in conns)
                            if (c != m.conn && (to == 255 || c.gamer.Id == to))
                                Write(c.t, p);
                    }
                    return false;
                case 'S':
                    SessionState = NetworkSessionState.Playing;
                    if (GameStarted != null)
                        GameStarted(this, new GameStartedEventArgs());
                    return true;
                case 'E': // the host ended the session or its connection was lost (client)
                    if (all.Count == 0)
                        return false;
                    all.Clear();
                    local.Clear();
                    remote.Clear();
                    if (SessionEnded != null)
                        SessionEnded(this, new NetworkSessionEndedEventArgs());
                    return true;
                default:
                    return false;
            }
            if (GamerJoined != null)
                GamerJoined(this, new GamerJoinedEventArgs(g));
            return true;
        }

        internal void Send(LocalNetworkGamer from, byte[] data, NetworkGamer to)
        {
            if (to == null || to.IsLocal)
                me.inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(from, data));
            if (to != null && to.IsLocal)
                return;
            byte[] p = Pack('D', w => { w.Write(from.Id); w.Write(to == null ? (byte)255 : to.Id); w.Write(data); });
            foreach (Conn c in conns)
                if (to == null || !IsHost || c.gamer == to)
                    Write(c.t, p);
        }

        internal void SendReady(NetworkGamer g)
        {
            Broadcast(Pack('R', w => { w.Write(g.Id); w.Write(g.IsReady); }));
        }

        /// <summary>
        /// Unlike XNA, which lets only the host start a game from the lobby, nothing here checks
        /// the caller or the state.
        /// </summary>
        public void StartGame()
        {
            SessionState = NetworkSessionState.Playing;
            Broadcast(Pack('S', null));
            queue.Enqueue(new Msg { kind = 'S' });
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            if (IsHost)
            {
                Broadcast(Pack('E', null));
                listener.Stop();
            }
            foreach (Conn c in conns)
                c.t.Close();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    Conn c = new Conn { t = listener.AcceptTcpClient() };
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        // Reader thread of one connection; a find's query is answered here at once.
        void Serve(Conn c)
        {
            try
            {
                while (true)
                {
                    Msg m = Recv(c.t);
                    m.conn = c;
                    if (m.kind == 'Q')
                        Write(c.t, Pack('I', w => { w.Write(me.Gamertag); w.Write(SessionState == NetworkSessionState.Lobby && all.Count < max_gamers); }));
                    else
                        queue.Enqueue(m);
                }
            }
            catch (Exception)
            {
                queue.Enqueue(new Msg { kind = IsHost ? 'L' : 'E', conn = c });
            }
        }

        void Broadcast(byte[] p)
        {
            foreach (Conn c in conns)
                Write(c.t, p);
        }

        static byte[] Pack(char kind, Action<BinaryWriter> body)
        {
            MemoryStream s = new MemoryStream();
            BinaryWriter w = new BinaryWriter(s);
            w.Write(0);
            w.Write((byte)kind);
            if (body != null)
                body(w);
            w.Seek(0, SeekOrigin.Begin);
            w.Write((int)s.Length - 4);
            return s.ToArray();
        }

        static Msg Recv(TcpClient t)
        {
            NetworkStream s = t.GetStream();
            byte[] n = new byte[4];
            s.ReadExactly(n);
            byte[] b = new byte[BitConverter.ToInt32(n, 0)];
            s.ReadExactly(b);
            return new Msg { kind = (char)b[0], body = b[1..] };
        }

        static void Write(TcpClient t, byte[] p)
        {
            try
            {
                t.GetStream().Write(p, 0, p.Length);
            }
            catch (Exception)
            {
                // a lost peer is reported by its reader thread
            }
        }
    }
}
