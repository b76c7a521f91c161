/*
 * Byte codes for network commands: map info and lobby class changes.
 */
using System.Net.Sockets;

namespace At
{
	public enum NetworkCommand : byte
	{
		MAP_INFO = 100,
		LOBBY_PLAYER_CLASS_CHANGE = 101,
	}

}
