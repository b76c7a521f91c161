/*
 * Drives a computer-controlled ship on the match host: each turn Control either attacks a
 * reachable human player or moves by its AI mode (Guard or Wander), or just ends its turn. Both
 * modes first call ComputePathBitmap to fill PathBitmap with reachable tiles, then scan it through
 * SearchPathBitmap and send a CommandStartMove or CommandPlayerDone. MovedInThisTurn, reset in
 * TurnStarted, lets only one command go out per turn. After combat, ChooseAttack sets
 * DontAttackTurns, and TurnFinished counts it down, so attacks pause for a few turns. WriteTo and
 * ReadFrom save and load the AI state after the base Player data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace At
{
	/// <summary>
	/// Player based handling (AI) of monster
	/// </summary>
	public class Monster : Player
	{
		/// <summary>
		/// How many turns will monster do nothing
		/// </summary>
		public int WaitTurns;

		/// <summary>
		/// Ignore attack opposition for x turns (work around for MT dedicated server bug)
		/// </summary>
		public int DontAttackTurns;

		/// <summary>
		/// Ai stuff
		/// </summary>
		public enum AiType
		{
			/// <summary>
			/// Stored as a single byte by WriteTo, so the values must stay within 0–255; None makes
			/// Control end the turn at once.
			/// </summary>
			None = 0,
			Wander,
			Guard
		}

		public AiType CurAiType;

		#region Wander
		public int WanderAttackRadius;
		public int WanderDirection;
		public int WanderTurnsCount;
		public int WanderCurTurns;
		#endregion

		#region Guard
		public int GuardX;
		public int GuardY;
		public int GuardRadius;
		public int GuardAttackRadius;
		#endregion

		/// <summary>
		/// Reachable paths indexed [x, y], rebuilt by ComputePathBitmap; null cells are tiles that
		/// cannot be reached.
		/// </summary>
		MapPath[,] PathBitmap;

		/// <summary>
		/// Set desired DisplayLevel
		/// </summary>
		/// <param name="level">Desired level</param>
		public void SetDisplayLevel(int level)
		{
			if (level == DisplayLevel)
				return;

			Random rnd = new Random();

			// Each pass moves one random attack's level by one step toward the target, then checks
			// DisplayLevel again.
			int change = level < DisplayLevel ? -1 : 1;

			do
			{
				int attack_index;

				// find randominzed attack with level to match desired one
				if (change < 0)
				{
					// Only attacks above level 1 may be lowered, so no attack drops below 1; if
					// none qualify, the method returns with DisplayLevel still above the target.
					List<int> valid = new List<int>();

					// build valid attack list
					for (int i = 0; i < Attacks.Count; i++)
						if (Attacks[i].level > 1)
							valid.Add(i);

					// no valid attack -> terminate function
					if (valid.Count == 0)
						return;

					attack_index = valid[rnd.Next(valid.Count)];
				}
				else
				{
					// can tank any random attack
					attack_index = rnd.Next(Attacks.Count);
				}

				// change attack level
				Attacks[attack_index].level += change;

			}
			while (level != DisplayLevel);
		}

		public override void WriteTo(System.IO.BinaryWriter w)
		{
			// ReadFrom must read the same fields in this same order and with the same sizes, or
			// every value that follows shifts.
			base.WriteTo(w);
			w.Write((byte)CurAiType);

			// Both the Wander and the Guard fields are always written, whatever CurAiType is, so
			// the record size stays fixed.
			w.Write(WanderAttackRadius);
			w.Write(WanderDirection);
			w.Write(WanderTurnsCount);
			w.Write(WanderCurTurns);

			w.Write(GuardX);
			w.Write(GuardY);
			w.Write(GuardRadius);
			w.Write(GuardAttackRadius);
		}

		public override void ReadFrom(System.IO.BinaryReader r)
		{
			base.ReadFrom(r);
			CurAiType = (AiType)r.ReadByte();

			WanderAttackRadius = r.ReadInt32();
			WanderDirection = r.ReadInt32();
			WanderTurnsCount = r.ReadInt32();
			WanderCurTurns = r.ReadInt32();

			GuardX = r.ReadInt32();
			GuardY = r.ReadInt32();
			GuardRadius = r.ReadInt32();
			GuardAttackRadius = r.ReadInt32();
		}

		public void Set(int x, int y, string name, string icon, string map_icon, string big_icon)
		{
			ShipX = x;
			ShipY = y;
			Name = name;
			Icon = icon;
			this.MapIcon = map_icon;
			this.BigIcon = big_icon;
		}

		public Monster()
		{
			// Speed 3 lets ComputePathBitmap search up to 4 (Speed + 1).
			Speed = 3;
			Cargo = 0;
			Money = 0;
			this.Goods[(int)MatchGood.Tea] = this.Goods[(int)MatchGood.Spice] = this.Goods[(int)MatchGood.Fruit] = 0;

			WaitTurns = 0;
			DontAttackTurns = 0;
		}

		public void SetAI_Wander(int attack_radius, int wander_turns)
		{
			CurAiType = AiType.Wander;

			WanderAttackRadius = attack_radius;
			WanderDirection = 0;
			WanderTurnsCount = wander_turns;
			// Starting the counter at wander_turns makes the first Control call step it past
			// WanderTurnsCount (e.g. 5 becomes 6 > 5), so a random direction is picked at once.
			WanderCurTurns = wander_turns;
		}

		public void SetAI_Guard(int x, int y, int radius, int attack_radius)
		{
			CurAiType = AiType.Guard;

			GuardX = x;
			GuardY = y;
			GuardRadius = radius;
			GuardAttackRadius = attack_radius;
		}

		/// <summary>
		/// Stops Control from sending a second command within the same turn.
		/// </summary>
		bool MovedInThisTurn;

		public override void TurnStarted()
		{
			MovedInThisTurn = false;
			base.TurnStarted();
		}

		public override void TurnFinished()
		{
			if (DontAttackTurns > 0)
				DontAttackTurns--;
			base.TurnFinished();
		}

		public void SearchPathBitmap(PathSearch ps)
		{
			if (PathBitmap != null)
			{
				// Rows are scanned top to bottom, each from left to right; if ComputePathBitmap
				// has never run, nothing is visited.
				for (int y = 0; y < match.Map.Height; y++)
				{
					for (int x = 0; x < match.Map.Width; x++)
					{
						MapPath mp = PathBitmap[x, y];
						if (mp != null)
							ps(x, y, mp);
					}
				}
			}
		}

		public void ComputePathBitmap()
		{
			// Paths start from the ship's current tile; SearchPathBitmap and AttackEnemyInRange
			// read the stored result, so this must run before them each turn.
			match.ComputePath(
				new MapPathPoint(ShipX, ShipY),
				new MapPathPoint(),
				Speed + 1,
				TileAttributeFlags.Obstacle | TileAttributeFlags.Port | TileAttributeFlags.Pickup,
				TileAttributeFlags.Player,
				out PathBitmap);
		}

		public delegate void PathSearch(int x, int y, MapPath p);

		public bool AttackEnemyInRange(int r)
		{
			List<HumanPlayer> victims = new List<HumanPlayer>();

			ComputePathBitmap();

			// collect victims
			SearchPathBitmap(
			(x, y, mp) =>
			{
				// Only human players in reachable cells that lie within Map.Distance r of the ship
				// count as victims.
				TileAttributeFlags tf = match.TileAttributes[x, y].Flags;

				// at this place traveling is posible
				if ((tf & TileAttributeFlags.Obstacle) == 0 &&
					// but there ship is
					(tf & TileAttributeFlags.Player) != 0)
				{
					Player p = match.GetPlayerAt(x, y, this);
					HumanPlayer hp = p as HumanPlayer;
					if (hp != null)
						if (match.Map.Distance(x, y, ShipX, ShipY) <= r)
							victims.Add(hp);
				}
			}
			);

			if (victims.Count > 0)
			{
				// select random victim
				Player victim = victims[match.Rnd.Next(victims.Count)];
				// The victim's cell was visited during the search, so its path cannot be null
				// here; the exception marks a broken assumption.
				MapPath mp = PathBitmap[victim.ShipX, victim.ShipY];

				if (mp == null)
					throw new InvalidProgramException("path should be valid");

				SignalCommand(new CommandStartMove(mp, false));
				return true;
			}

			return false;
		}

		public override void Control()
		{
			// Only the host decides monster moves; on other machines this does nothing.
			if (!match.Game.IsHost) return;

			if (CurAiType == AiType.Guard)
			{
				// try to find victim to attack
				if (!MovedInThisTurn)
				{
					if (DontAttackTurns == 0)
					{
						if (AttackEnemyInRange(GuardAttackRadius))
							MovedInThisTurn = true;
					}
				}

				// didn't find anybody to attack -> wander around inside sphere
				if (!MovedInThisTurn)
				{
					ComputePathBitmap();

					// A tile counts only when its flags are exactly Nothing and it lies within
					// GuardRadius of (GuardX, GuardY), so the guard stays near its post.
					List<MapPath> free_tiles = new List<MapPath>();

					// collect free tiles
					SearchPathBitmap(
					(x, y, mp) =>
					{
						// free tile
						if (match.TileAttributes[x, y].Flags == TileAttributeFlags.Nothing)
						{
							// and it is in the sphere
							if (match.Map.Distance(x, y, GuardX, GuardY) <= GuardRadius)
								free_tiles.Add(mp);
						}
					}
					);

					if (free_tiles.Count > 0)
					{
						SignalCommand(new CommandStartMove(free_tiles[match.Rnd.Next(free_tiles.Count)], true));
						MovedInThisTurn = true;
					}
					else
					{
						// With nothing to attack and no free tile, the turn still ends so the
						// match can move on.
						SignalCommand(new CommandPlayerDone());
						MovedInThisTurn = true;
					}
				}
			}
			else if (CurAiType == AiType.Wander)
			{
				if (DontAttackTurns == 0)
				{
					// try to find victim to attack
					if (!MovedInThisTurn)
					{
						if (AttackEnemyInRange(WanderAttackRadius))
							MovedInThisTurn = true;
					}
				}

				// didn't find anybody to attack -> move in desired direction
				if (!MovedInThisTurn)
				{
					// Once the counter passes WanderTurnsCount it restarts at 0 and a new heading
					// in whole degrees 0–359 is drawn.
					if (++WanderCurTurns > WanderTurnsCount)
					{
						WanderCurTurns = 0;
						WanderDirection = match.Rnd.Next(360);
					}

					ComputePathBitmap();

					MapPath best_dir_path = null;
					// The direction is a unit vector, so dot is the signed distance of a tile
					// along the heading: farther tiles ahead score higher, and a tile must score
					// above -1 to be chosen at all.
					float best_dir_dot = -1;
					float dir_x = (float)Math.Cos(WanderDirection * Math.PI * 2.0 / 360.0);
					float dir_y = (float)Math.Sin(WanderDirection * Math.PI * 2.0 / 360.0);

					// collect free tiles
					SearchPathBitmap(
					(x, y, mp) =>
					{
						// free tile
						if (match.TileAttributes[x, y].Flags == TileAttributeFlags.Nothing)
						{
							// find free path in desired direction
							float dx = x - ShipX;
							float dy = y - ShipY;
							float dist = dx * dx + dy * dy;
							// Skips the ship's own tile (dx = dy = 0).
							if (dist > 0)
							{
								float dot = dx * dir_x + dy * dir_y;
								if (dot > best_dir_dot)
								{
									best_dir_dot = dot;
									best_dir_path = mp;
								}
							}
						}
					}
					);

					if (best_dir_path != null)
					{
						SignalCommand(new CommandStartMove(best_dir_path, true));
						MovedInThisTurn = true;
					}
					else
					{
						// not found, player is done
						SignalCommand(new CommandPlayerDone());
						MovedInThisTurn = true;
						// Forces a new heading on the next turn, since the current one led
						// nowhere.
						WanderCurTurns = WanderTurnsCount;
					}
				}
			}
			else  // default, bypass!
			{
				SignalCommand(new CommandPlayerDone());
				MovedInThisTurn = true;
			}
		}

		public override void MoveFinished()
		{
			base.MoveFinished();
			// A monster makes one move or attack per turn, so finishing it ends the monster's
			// turn.
			match.PlayerDone(); 
		}

		public override void AttackFinished()
		{
			base.AttackFinished();
			match.PlayerDone(); 
		}

		public override void InPort()
		{
			// A monster reaching a port is treated as an error.
			throw new InvalidProgramException("Monster entered port");
		}

		public override void InAttack()
		{
			base.InAttack();
		}

		public override int ChooseAttack(bool attacker, Combat combat)
		{
			if (!match.Game.IsHost) return -1;

			// work around for MT bug
			DontAttackTurns = 3;

			base.ChooseAttack(attacker, combat);

			// Returns -1 no matter what the base call chose.
			return -1;
		}


		public override void Init(Match m)
		{
			base.Init(m);
		}
	}
}
