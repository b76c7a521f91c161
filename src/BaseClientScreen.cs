/*
 * Decodes a buffer of framed remote operations. Each frame is a begin marker, a ushort op code,
 * op-specific data consumed by ExecuteOp, and an end marker.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace At
{
	public class BaseClientScreen
	{
		protected AtGame game;

		public BaseClientScreen(AtGame g)
		{
			game = g;
		}

		public virtual void Execute(Stream ops)
		{
			ops.Position = 0;
			BinaryReader r = new BinaryReader(ops);
			while (ops.Position<ops.Length)
			{
				uint sstart = r.ReadUInt32();
				if (sstart!=RemoteOps.MagicBegin)
					throw new RemoteOpsBadStreamException();
				ushort op = r.ReadUInt16();
				ExecuteOp(op, r);
				// If ExecuteOp reads more or fewer bytes than its frame holds, this marker check
				// fails and the rest of the buffer is rejected.
				uint send = r.ReadUInt32();
				if (send!=RemoteOps.MagicEnd)
					throw new RemoteOpsBadStreamException();
			}

		}

		public virtual void ExecuteOp(ushort op, BinaryReader r)
		{
		}

		public virtual void Draw(double time, double dt)
		{
		}
	}
}
