/*
 * Constants for the remote protocol: a header value, begin and end magic numbers, and ushort
 * operation codes numbered 0 to 17, one per kind of update such as map setup, cursor moves, target
 * tiles, player changes, messages, port and fight states, sound cues and game over. Sender and
 * receiver must agree on every value.
 */
using System.Net.Sockets;
using System.Xml.Serialization;

using TcpClient = System.Net.Sockets.TcpClient;
using TcpListener = System.Net.Sockets.TcpListener;

using Microsoft.Xna.Framework;

namespace At
{
// Protocol constnats
public static class RemoteOps
{
	public const uint Header = 41446;
	public const uint MagicBegin = 4011067823;
	public const uint MagicEnd = 2948625713;
	public const ushort InitMap = 0;
	public const ushort CursorMoved = 1;
	public const ushort SetTargetTiles = 2;
	public const ushort SetVisitedPorts = 3;
	public const ushort AddTileAnimation = 4;
	public const ushort PlayersChanged = 5;
	public const ushort GameScreenChanged = 6;
  public const ushort AddVisibleTile = 7;
  public const ushort PlayerStartMove = 8;
  public const ushort AddMessage = 9;
  public const ushort RemoveMessage = 10;
  public const ushort SetCurrentPlayer = 11;
  public const ushort ShowPlayerInfo = 12;
  public const ushort PlayerInPort = 13;
  public const ushort PlayerInFight = 14;
  public const ushort PlayerGamepad = 15;
  public const ushort PlaySoundCue = 16;
  public const ushort GameOver = 17;
}

}
