/*
 * Base of the match actions: WriteTo puts the one-byte id into a packet, ReadFrom takes it back,
 * and Execute does nothing. Any override that adds fields has to read them in the same order that
 * it writes them.
 */
using Microsoft.Xna.Framework.Net;

namespace At.Net
{
	/// <summary>
	/// A match action, signalled by the host and executed by every side in the same order.
	/// </summary>
	public class Command
	{
		public enum Id : byte
		{
			PlayerOp,
			SetPlayerPosition,
			PickupMoney,
			PickupCargo,
			PickupMap,
			PickupWhirpool,
			PickupExtraSpeed,
			GiveMoney,
			RevealMap,
			GiveGood,
			HumanCursorMove,
			HumanTurnFinished,
			HumanMove,
			HumanMoveTowards,
			ChooseAttack,
			Fight,
			StartFight,
			EndMove,
			StartMove,
			PlayerDone,
			HumanSell,
			HumanBuy,
			HumanAcceptQuest,
			HumanUpgrade,
			NewTurn,
			GameOver,
			SpawnPickup,
			SpawnMonster,
			KillPlayer,
			AllArtefactsFound,
			FightQuest,
			ExploreQuest,
			FightQuestFinished,
			ExploreQuestFinished,
		}

		public int id;

		public virtual void WriteTo(PacketWriter pw)
		{
			pw.Write((byte)id);
		}

		public virtual void ReadFrom(PacketReader pr)
		{
			id = pr.ReadByte();
		}

		public virtual void Execute(AtGame game, Player player)
		{
		}
	}
}
