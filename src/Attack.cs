/*
 * Holds one fight card with its level and type. WriteTo saves only the level and the card's name;
 * ReadFrom reads both in the same order, finds the definition by name and takes the type from it.
 */
using System.IO;

namespace At
{
	/// <summary>
	/// One fight card of a player or monster, with its level.
	/// </summary>
	public class Attack
	{
		public int level;
		public CardDef card;
		public AttackType type;

		public Attack()
		{
		}

		public Attack(int level, CardDef card)
		{
			this.level = level;
			this.card = card;
			if (card != null)
				type = card.Type;
		}

		public static string GetInternalName(AttackType t)
		{
			return t.ToString().ToLower();
		}

		public void WriteTo(BinaryWriter w)
		{
			w.Write(level);
			w.Write(card.Name);
		}

		public void ReadFrom(BinaryReader r)
		{
			level = r.ReadInt32();
			// The name must be a key of CardDefinitionsByName; otherwise the dictionary lookup
			// throws.
			card = AtGame.Instance.CardDefinitionsByName[r.ReadString()];
			type = card.Type;
		}
	}
}
