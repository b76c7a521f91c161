// Stand-in for the XNA Framework 3.1 Net (System Link replacement on loopback): packets and finding.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// XNA's None (unreliable, unordered) is missing; these values are ignored when sending.
    /// </summary>
    [Flags]
    public enum SendDataOptions
    {
        Reliable = 1,
        InOrder = 2,
        ReliableInOrder = 3,
    }

    // Writes into a readable MemoryStream; SendData takes the bytes and empties it.
    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : this(0) { }
        public PacketWriter(int capacity) : base(new MemoryStream(capacity)) { }

        public int Length { get { return (int)BaseStream.Length; } }

        internal byte[] Take()
        {
            MemoryStream s = (MemoryStream)BaseStream;
            byte[] b = s.ToArray();
            s.SetLength(0);
            return b;
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : this(0) { }
        public PacketReader(int capacity) : base(new MemoryStream(capacity)) { }

        public int Position
        {
            get { return (int)BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        internal void Fill(byte[] b)
        {
            MemoryStream s = (MemoryStream)BaseStream;
            s.SetLength(0);
            s.Write(b, 0, b.Length);
            s.Position = 0;
        }
    }

    public class NetworkSessionProperties { }

    public class QualityOfService
    {
        /// <summary>
        /// The only quality figure in this stub, timed over one query; XNA also reports minimum
        /// round trip, bandwidth and IsAvailable.
        /// </summary>
        public TimeSpan AverageRoundtripTime { get; internal set; }
    }

    public class AvailableNetworkSession
    {
        public string HostGamertag { get; internal set; }
        public QualityOfService QualityOfService { get; internal set; }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list)
            : base(list)
        {
        }

        public void Dispose() { }
    }
}
