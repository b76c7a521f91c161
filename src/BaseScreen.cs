/*
 * Defines the errors for malformed operation streams and a server-side base that collects encoded
 * operations for one human player in a memory buffer, which Read hands over and replaces.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace At
{
	public class RemoteOpsBadStreamException : Exception
	{
		public RemoteOpsBadStreamException()
			: base("Bad stream data")
		{
		}
	}

	public class RemoteOpsBadHandlerException : Exception
	{
		public RemoteOpsBadHandlerException()
			: base("Bad handler for data")
		{
		}
	}

	public class BaseServerScreen
	{
		public AtGame game;
		public HumanPlayer human_player;
		private MemoryStream data_stream;
		protected BinaryWriter data_writer;

		public BaseServerScreen(AtGame g, HumanPlayer hp)
		{
			game = g;
			human_player = hp;
			data_stream = new MemoryStream();
			data_writer = new BinaryWriter(data_stream);
		}

		/// <summary>
		/// Returns null when nothing was written since the last call. Otherwise the caller takes
		/// the filled stream, still positioned at its end, and later writes go to a fresh buffer.
		/// </summary>
		public virtual Stream Read()
		{
			if (data_stream.Length==0)
				return null;
			Stream res = data_stream;
			data_stream = new MemoryStream();
			data_writer = new BinaryWriter(data_stream);
			return res;
		}
	}
}
