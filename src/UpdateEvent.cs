/*
 * Callback types for frame updates, menu actions and item changes, player filtering and message
 * button presses.
 */
using Microsoft.Xna.Framework;

namespace At
{
public delegate void UpdateEvent(GameTime gt);

public delegate void MenuActionHandler(PlayerIndex player_index);
public delegate void MenuEvent(string changed_item_id);
public delegate bool PlayerAcceptable(Player p);
public delegate void PlayerControlMessageHandler(int button);
}
