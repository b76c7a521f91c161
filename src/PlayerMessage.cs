/*
 * Data for a message aimed at one human player: text, icon, button count and size flag.
 */
namespace At
{
  public class PlayerMessage
  {
    public HumanPlayer target_player;
    public string msg;
    public string icon;
    public PlayerControlMessageHandler h;
    public int button_count;
    public bool big;
  }
}
