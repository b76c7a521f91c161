/*
 * A "pickup_5" item that sends an extra-speed command carrying its Id when a human player takes
 * it; any other player gets nothing.
 */
using Microsoft.Xna.Framework;
namespace At
{
	public class PickupExtraSpeed : Pickup
	{
		public PickupExtraSpeed() : base(0, 0, "pickup_5")
		{
		}
		public PickupExtraSpeed(int x, int y) : base(x, y, "pickup_5")
		{
		}
		public override void Taken(Player p)
		{
			HumanPlayer hp = p as HumanPlayer;
			if (hp != null)
			{
				hp.SignalCommand(new Player.CommandPickupExtraSpeed(Id));
			}
		}
	}
}
