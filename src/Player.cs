/*
 * Models one ship taking part in a match, with its stats, position, fog-of-war bitmap, attack
 * cards and fight logic, plus the network commands that change it. Changes go through commands:
 * SignalCommand queues a command on both the local list and the server list, and
 * ExecuteLocalCommands later runs the local queue against this player. Only the host issues
 * outcome commands such as ending a move, starting a fight or a fight result, so every peer
 * applies the same result when it executes them. A move runs as StartMove, then Move once per
 * frame, then CommandEndMove, then MoveEnd, which sends the ship into a port, a pickup or a fight.
 * Fights run through InAttack, which steps the match's Combat object from choosing attacks to
 * paying out rewards. WriteTo and ReadFrom save the ship's data, and OnDeserialization then
 * rebuilds the runtime state from the current match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace At
{
	[Serializable]
	public class Player
	{
		#region member_variables

		/// <summary>
		/// Counts of commands queued through SignalCommand (server and local) and
		/// SignalLocalCommand (local only); nothing in this class resets them.
		/// </summary>
		public int stat_server_cmds;
		public int stat_packet_max;
		public int stat_packet_avg;
		public int stat_local_cmds;

		/// <summary>
		/// Commands waiting for ExecuteLocalCommands, which runs them in queue order against this
		/// player.
		/// </summary>
		public List<Net.Command> local_cmds;
		/// <summary>
		/// Commands queued alongside the local ones and emptied only by ClearServerCommands; this
		/// class never reads them.
		/// </summary>
		public List<Net.Command> server_cmds;

		public uint Id;
		public string Name;
		public string Icon, BigIcon;
		public string MapIcon;
		public string MapIconMask;
		public Microsoft.Xna.Framework.Graphics.Color MapIconMaskColor = Microsoft.Xna.Framework.Graphics.Color.White;

		public int Speed;

		/// <summary>
		/// Turn numbers compared with match.Turn in GetSpeed; with the value -1 the effect does not
		/// apply, as long as Turn never equals -1.
		/// </summary>
		public int ExtraSpeedTurn = -1;
		public int SlowdownTurn = -1;

		/// <summary>
		/// Money waiting to be paid out when a fight ends; a human loser can hold a negative amount
		/// here until InAttack adds it to Money.
		/// </summary>
		public int WinReward = 0;
		/// <summary>
		/// Text shown to the loser, built by BuildLooserMsg and cleared for both sides when a fight
		/// ends.
		/// </summary>
		public string LooserMsg;

		public int Cargo;

		public int Money;

		/// <summary>
		/// Визибилен радиус од позицијата на играчот
		/// </summary>
		public int VisibleRadius;

		public List<Quest> Quests;

		public bool Alive;
		public bool Died;

		public Port CurrentPort;

		public List<Attack> Attacks;

		public Match match;
		public int ShipX;
		public int ShipY;
		public bool Moving;
		public float MovementX;
		public float MovementY;
		/// <summary>
		/// Indexed in bitmap coordinates, which are map coordinates plus one, with a one-tile
		/// border on every side: the array is (MapWidth + 2) by (MapHeight + 2).
		/// </summary>
		public bool[,] VisibleBitmap;

		/// <summary>
		/// Holds a time and an x/y offset for each bitmap cell; the array below has the same size
		/// as VisibleBitmap.
		/// </summary>
		public class VisibleTileMovement
		{
			public float t;
			public float dx, dy;

			public VisibleTileMovement(float t, float dx, float dy)
			{
				this.t = t;
				this.dx = dx;
				this.dy = dy;
			}
		}

		/// <summary>
		/// Reallocated with the same size as VisibleBitmap in Init and OnDeserialization.
		/// </summary>
		public VisibleTileMovement[,] VisibleBitmapMovement;

		public MapPath MovementPath;

		/// <summary>
		/// Value of match.t when the current move began; Move measures how far along the path the
		/// ship is from this time.
		/// </summary>
		public double MovementStart;
		/// <summary>
		/// When true, Move skips the animation and reveals every tile on the path in one frame.
		/// </summary>
		public bool MovementIsFast;

		public string CurrentCursor = null;
		public int CursorX = 0, CursorY = 0;

		/// <summary>
		/// One count per MatchGood entry; cargo space checks add up the first three entries.
		/// </summary>
		public int[] Goods = new int[(int)MatchGood.Count];

		/// <summary>
		/// Set by MoveEnd to the second-to-last point of the path just finished, which is the tile
		/// the ship arrived from.
		/// </summary>
		public MapPathPoint LastPosition;
		
		/// <summary>
		/// Sound started by StartMove and stopped in MoveEnd if it is still playing.
		/// </summary>
		public Cue movement_cue;
		
		#endregion

		/// <summary>
		/// Field order here must match ReadFrom exactly. BinaryWriter.Write(string) throws on null,
		/// so every string written here needs a value; the constructor gives each one. Goods,
		/// Quests, Alive and the other fields not written here are left out of the stream.
		/// </summary>
		public virtual void WriteTo(BinaryWriter w)
		{
			w.Write(Id);
			w.Write(Name);
			w.Write(Icon);
			w.Write(BigIcon);
			w.Write(MapIcon);
			w.Write(MapIconMask);
			w.Write(MapIconMaskColor.PackedValue);
			w.Write(Speed);
			w.Write(Cargo);
			w.Write(Money);
			w.Write(VisibleRadius);
			w.Write(Attacks.Count);
			foreach (Attack a in Attacks) {
				a.WriteTo(w);
			}
			w.Write(ShipX);
			w.Write(ShipY);
			w.Write(MovementIsFast);
		}

		/// <summary>
		/// Reads the fields in the order WriteTo wrote them. Any field WriteTo does not write keeps
		/// whatever value this object already had.
		/// </summary>
		public virtual void ReadFrom(BinaryReader r)
		{
			Id = r.ReadUInt32();
			Name = r.ReadString();
			Icon = r.ReadString();
			BigIcon = r.ReadString();
			MapIcon = r.ReadString();
			MapIconMask = r.ReadString();
			MapIconMaskColor.PackedValue = r.ReadUInt32();
			Speed = r.ReadInt32();
			Cargo = r.ReadInt32();
			Money = r.ReadInt32();
			VisibleRadius = r.ReadInt32();
			int n = r.ReadInt32();
			Attacks = new List<Attack>();
			for (int i = 0; i < n; i++) {
				Attack a = new Attack();
				a.ReadFrom(r);
				Attacks.Add(a);
			}
			ShipX = r.ReadInt32();
			ShipY = r.ReadInt32();
			MovementIsFast = r.ReadBoolean();
			// The stream carries no map data, so the command queues and bitmaps are rebuilt from
			// the current match right after reading.
			OnDeserialization();
		}

		/// <summary>
		/// Binds the player to AtGame.Instance.match and creates empty command queues and blank
		/// visibility arrays. A player restored this way starts with no tiles revealed.
		/// </summary>
		public void OnDeserialization()
		{
			local_cmds = new List<Net.Command>();
			server_cmds = new List<Net.Command>();
			match = AtGame.Instance.match;
			// The +2 adds the one-tile border that SetVisible and SetVisibleRadius rely on through
			// their +1 offsets.
			VisibleBitmap = new bool[match.MapWidth + 2, match.MapHeight + 2];
			VisibleBitmapMovement = new VisibleTileMovement[match.MapWidth + 2, match.MapHeight + 2];
		}

		/// <summary>
		/// Logs the player id and command id, then serializes the command into a fresh PacketWriter
		/// and prints every byte as a decimal number.
		/// </summary>
		public void DebugCommand(string str, Net.Command cmd)
		{
			Log.Out(string.Format(str + ": player.Id={0} Command.Id={1}", Id, (Net.Command.Id)cmd.id));
			Microsoft.Xna.Framework.Net.PacketWriter pw = new Microsoft.Xna.Framework.Net.PacketWriter();
			cmd.WriteTo(pw);
			if (pw.Length > 0) {
				Log.Out(" Command.Data=");
				// Rewinds to the start so the loop below reads back the bytes WriteTo just wrote.
				pw.Seek(0, SeekOrigin.Begin);
				while (true) {
					int b = pw.BaseStream.ReadByte();
					if (b < 0)
						break;
					Log.Out(string.Format("{0} ", b));
				}
			}
			Log.Out("\n");
		}

		/// <summary>
		/// Queues the command both for local execution and on the server list, and bumps both
		/// counters.
		/// </summary>
		public void SignalCommand(Net.Command cmd)
		{
			DebugCommand("    SignalCommand", cmd);
			local_cmds.Add(cmd);
			server_cmds.Add(cmd);
			stat_local_cmds++;
			stat_server_cmds++;
		}

		/// <summary>
		/// Queues the command for local execution only; it is never put on server_cmds.
		/// </summary>
		public void SignalLocalCommand(Net.Command cmd)
		{
			DebugCommand("    Local SignalCommand", cmd);
			local_cmds.Add(cmd);
			stat_local_cmds++;
		}

		public void ClearServerCommands()
		{
			server_cmds.Clear();
		}

		/// <summary>
		/// Runs from the front and removes each command only after it has executed. A command
		/// appended while the loop runs, for example from a command's Execute, is run in the same
		/// call. The return value is the queue length on entry, so it does not count those appended
		/// commands.
		/// </summary>
		public int ExecuteLocalCommands()
		{
			int n = local_cmds.Count;
			while (local_cmds.Count > 0) {
				local_cmds[0].Execute(match.Game, this);
				// Removing after Execute keeps index 0 pointing at the command just run even if
				// Execute appended to the list.
				local_cmds.RemoveAt(0);
			}
			return n;
		}

		public void FlushLocalCommands()
		{
			ExecuteLocalCommands();
		}

		public virtual int GetIconSize()
		{
			return 256;
		}

		/// <summary>
		/// Doubles Speed on ExtraSpeedTurn and halves it, with integer division, on SlowdownTurn.
		/// With Speed 5 the result is 10 on the boost turn and 2 on the slowdown turn. If both fall
		/// on the same turn, 5 becomes 10 and then 5.
		/// </summary>
		public int GetSpeed()
		{
			int s = Speed;
			if (match.Turn == ExtraSpeedTurn) {
				s *= 2;
			}
			if (match.Turn == SlowdownTurn) {
				s /= 2;
			}
			return s;
		}

		public virtual AtBaseGamePad GetGamepad()
		{
			return null;
		}

		public virtual void TurnStarted()
		{
		}

		public virtual void TurnFinished()
		{
		}

		/// <summary>
		/// Average level of the attacks, rounded up: levels 2, 3 and 3 give (8 + 3 - 1) / 3 = 3.
		/// The attack count is the divisor, so the list is expected to hold at least one attack.
		/// </summary>
		public int DisplayLevel
		{
			get {
				int level = 0;
				foreach (Attack a in Attacks) {
					level += a.level;
				}
				// Adding Count - 1 before integer division turns truncation into rounding up.
				level = (level + Attacks.Count - 1) / Attacks.Count;
				return level;
			}
		}

		public int GetAttackIndexByType(AttackType t)
		{
			for (int i = 0; i < Attacks.Count; i++) {
				if (Attacks[i].type == t) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// When no attack has the type, returns a new level-0 attack with a null card instead of
		/// null, so callers always get an object but must not use its card.
		/// </summary>
		public Attack GetAttackByType(AttackType t)
		{
			foreach (Attack a in Attacks) {
				if (a.type == t) {
					return a;
				}
			}
			return new Attack(0, null);
		}

		/// <summary>
		/// Reachable this turn when the grid (Manhattan) distance is no more than GetSpeed(). From
		/// (3,3) to (5,4) the distance is 3, so speed 3 or more is enough.
		/// </summary>
		public bool InRange(int x, int y)
		{
			return DistanceTo(x, y) <= GetSpeed();
		}

		/// <summary>
		/// Manhattan distance with no diagonal shortcut: |dx| + |dy|.
		/// </summary>
		public int DistanceTo(int x, int y)
		{
			return Math.Abs(x - ShipX) + Math.Abs(y - ShipY);
		}

		public int Distance(Player other)
		{
			return Math.Abs(other.ShipX - ShipX) + Math.Abs(other.ShipY - ShipY);
		}

		/// <summary>
		/// Rounds the animated position to the nearest tile while moving, so MovementX 3.6 gives
		/// tile 4. SetVisible truncates instead and would use 3.
		/// </summary>
		public void GetTilePosition(out int x, out int y)
		{
			if (Moving) {
				x = (int)(MovementX + 0.5f);
				y = (int)(MovementY + 0.5f);
			} else {
				x = ShipX;
				y = ShipY;
			}
		}

		/// <summary>
		/// Returns the tile position shifted by half a tile on each axis, using the animated
		/// position while moving.
		/// </summary>
		public Vector2 GetPosition()
		{
			if (Moving) {
				return new Vector2(MovementX - 0.5f, MovementY - 0.5f);
			}
			return new Vector2(ShipX - 0.5f, ShipY - 0.5f);
		}

		/// <summary>
		/// Start values for a new ship. Speed, cargo and money come from Global.Settings, and the
		/// start tile is (3,3) until a position is set.
		/// </summary>
		public Player()
		{
			local_cmds = new List<Net.Command>();
			server_cmds = new List<Net.Command>();

			MapIcon = "player_ship_0";
			Icon = "avatar_01";
			BigIcon = "player_ship_0_big";
			Name = "Player";
			MapIconMask = "";
			Moving = false;
			ShipX = ShipY = 3;

			Speed = Global.Settings.PlayerSpeed;
			Cargo = Global.Settings.PlayerCargo;
			Money = Global.Settings.PlayerMoney;
			// Goods is already zero-filled by its array initializer; this line sets the first
			// three entries again.
			Goods[0] = Goods[1] = Goods[2] = 0;

			Quests = new List<Quest>();

			Attacks = new List<Attack>();

			Alive = true;
			Died = false;
			VisibleRadius = 2;
		}

		/// <summary>
		/// At most three attacks are allowed. The check runs after Add, so when the exception is
		/// thrown the list already holds the extra attack.
		/// </summary>
		public void AddAttack(int level, CardDef card)
		{
			Attacks.Add(new Attack(level, card));
			if (Attacks.Count > 3) {
				throw new InvalidOperationException();
			}
		}

		public void ClearAttacks()
		{
			Attacks.Clear();
		}

		/// <summary>
		/// Returns new Attack objects built from each level and card, so changes to the returned
		/// list or its items leave this player's attacks unchanged.
		/// </summary>
		public List<Attack> GetAttacks()
		{
			List<Attack> r = new List<Attack>();
			foreach (Attack a in Attacks) {
				r.Add(new Attack(a.level, a.card));
			}
			return r;
		}

		/// <summary>
		/// Binds the player to a match, allocates the bordered visibility arrays and marks the
		/// start tile with the Player flag. ShipX and ShipY must already lie inside TileAttributes.
		/// </summary>
		public virtual void Init(Match m)
		{
			match = m;
			VisibleBitmap = new bool[m.MapWidth + 2, m.MapHeight + 2];
			VisibleBitmapMovement = new VisibleTileMovement[match.MapWidth + 2, match.MapHeight + 2];

			// Uses a ref to the tile's attribute entry so the flag change is written straight into
			// the match array.
			ref var ta = ref match.TileAttributes[ShipX, ShipY];
			ta.Flags = ta.Flags | TileAttributeFlags.Player;
		}

		public virtual bool IsPlaying()
		{
			return true;
		}

		public bool IsCurrentPlayer()
		{
			return match.GetCurrentPlayer() == this;
		}

		/// <summary>
		/// Returns false whenever NetIsOk is set. Otherwise only a HumanPlayer that is not a
		/// ComputerPlayer plays sounds, so in a fight each call to PlaySound sounds only for the
		/// eligible player.
		/// </summary>
		public bool CanPlaySounds()
		{
			if (match.Game.NetIsOk)
				return false;
			return (this is HumanPlayer) && !(this is ComputerPlayer);
		}

		public virtual void PlaySound(string name)
		{
			if (CanPlaySounds()) {
				match.Game.PlaySoundCue(name);
			}
		}

		/// <summary>
		/// Only sets Alive to false. Tile cleanup happens separately in Destroyed.
		/// </summary>
		public virtual void Destroy()
		{
			Alive = false;
		}

		/// <summary>
		/// Called when the player dies
		/// </summary>
		public virtual void Destroyed()
		{
			Died = true;
			// Clears the tile's Player flag only when GetPlayerAt, given this player, finds no
			// other player on the tile, so another ship there stays marked.
			if (match.GetPlayerAt(ShipX, ShipY, this) == null) {
				ref var ta = ref match.TileAttributes[ShipX, ShipY];
				ta.Flags = ta.Flags & ~TileAttributeFlags.Player;
			}
		}

		public virtual void NewTileVisible(int tx, int ty, int x, int y, int r)
		{
		}

		public bool IsInPort()
		{
			return (match.TileAttributes[ShipX, ShipY].Flags & TileAttributeFlags.Port) != 0;
		}

		/// <summary>
		/// Reveals the circle around the ship, using the truncated animated position during a move.
		/// The parameter t is not used here.
		/// </summary>
		public virtual void SetVisible(double t)
		{
			int x, y;
			if (Moving) {
				x = (int)MovementX;
				y = (int)MovementY;
			} else {
				x = ShipX;
				y = ShipY;
			}

			// Converts map coordinates to bitmap coordinates, which are offset by the one-tile
			// border.
			x++;
			y++;

			SetVisibleRadius(x, y, VisibleRadius);
		}

		/// <summary>
		/// Marks every bitmap cell inside a disk of the given radius around a bitmap-space center.
		/// For radius 2 that is 13 cells: offsets (±2,0), (0,±2) and the 3×3 square, but not (2,1),
		/// since 4 + 1 &gt; 4. Cells off the array are skipped, and NewTileVisible fires only for
		/// cells that were not visible before.
		/// </summary>
		public virtual void SetVisibleRadius(int start_x, int start_y, int radius)
		{
			for (int dy = -radius; dy <= radius; dy++) {
				for (int dx = -radius; dx <= radius; dx++) {
					if (dx * dx + dy * dy <= radius * radius) {
						int x = start_x + dx;
						int y = start_y + dy;
						if (x < 0 || y < 0 || x >= VisibleBitmap.GetLength(0) || y >= VisibleBitmap.GetLength(1))
							continue;
						// A cell already revealed is skipped, so repeated calls never fire
						// NewTileVisible twice for the same cell.
						if (VisibleBitmap[x, y])
							continue;
						VisibleBitmap[x, y] = true;
						NewTileVisible(x, y, start_x, start_y, radius);
					}
				}
			}
		}

		/// <summary>
		/// The base player takes no action and ends its turn at once through match.PlayerDone.
		/// </summary>
		public virtual void Control()
		{
			match.PlayerDone();
		}

		public virtual void PlayerEnteredPort()
		{
		}

		public virtual void AttackStarted()
		{
		}

		public virtual void AttackFinished()
		{
		}

		public virtual void MoveStarted()
		{
		}

		public virtual void MoveFinished()
		{
		}

		/// <summary>
		/// Играчот нападнат од други играч
		/// </summary>
		public virtual void Attacked(Player attacker)
		{
			
		}

		/// <summary>
		/// Path points covered per second of match time while animating; Move divides by this value
		/// to get the move's length.
		/// </summary>
		public virtual double GetVisualMovementSpeed()
		{
			return 6;
		}

		/// <summary>
		/// Finishes a move on every peer when CommandEndMove executes. The path must hold at least
		/// two points, because the second-to-last point becomes LastPosition. The ship's final tile
		/// then decides between entering a port, taking a pickup, starting a fight, or simply
		/// finishing.
		/// </summary>
		public virtual void MoveEnd()
		{
			AtGame g = match.Game;

			// Stops the looping movement sound only while it still plays, then drops the
			// reference.
			if (movement_cue != null && movement_cue.IsPlaying) {
				movement_cue.Stop(AudioStopOptions.AsAuthored);
				movement_cue = null;
			}

			// Returns to PlayerControl first; the port branch below may switch the state again, to
			// PlayerInPort.
			match.ChangeState(Match.State.PlayerControl);
			ShipX = CursorX = MovementPath.points[MovementPath.points.Count - 1].x;
			ShipY = CursorY = MovementPath.points[MovementPath.points.Count - 1].y;
			LastPosition = new MapPathPoint(MovementPath.points[MovementPath.points.Count - 2].x,
				MovementPath.points[MovementPath.points.Count - 2].y);
			Moving = false;
			SetVisible(match.t);			// @after
			// The Player flag is set before the flags are read, so a tile that is neither a port
			// nor a pickup always reaches the Player branch below.
			match.TileAttributes[ShipX, ShipY].Flags |= TileAttributeFlags.Player;
			TileAttributeFlags f = match.TileAttributes[ShipX, ShipY].Flags;
			// The branches are checked in order: a port wins over a pickup, and a pickup wins over
			// a player on the same tile.
			if ((f & TileAttributeFlags.Port) != 0) {
				match.ChangeState(Match.State.PlayerInPort);
				PlaySound("TradingWindowOpen");
				CurrentPort = g.match.GetPortAt(ShipX, ShipY);
				PlayerEnteredPort();
			} else if ((f & TileAttributeFlags.Pickup) != 0) {
				Pickup p = match.GetPlayerAt(ShipX, ShipY, this) as Pickup;
				if (p != null && match.Game.IsHost)
					p.Taken(this);
				MoveFinished();
			} else if ((f & TileAttributeFlags.Player) != 0) {
				Player p = match.GetPlayerAt(ShipX, ShipY, this);
				if (p != null) {
					if (match.Game.IsHost) {
						SignalCommand(new CommandStartFight(p.Id));
					}
				} else {
					MoveFinished();
				}
			} else {
				MoveFinished();
			}
		}

		/// <summary>
		/// Called each frame during PlayerShipMovement. A fast move reveals the whole path at once.
		/// A normal move places the ship between path points by elapsed time. In both cases only
		/// the host queues CommandEndMove, and every peer waits for that command before calling
		/// MoveEnd.
		/// </summary>
		public virtual void Move()
		{
			AtGame g = match.Game;

			CurrentCursor = null;

			double vis_movement_speed = GetVisualMovementSpeed();

			// Path points are in map coordinates, so the +1 below converts them to bitmap
			// coordinates for SetVisibleRadius.
			if (MovementIsFast) {
				SetVisible(match.t);			// @before
				foreach (MapPathPoint p in MovementPath.points) {
					SetVisibleRadius(p.x + 1, p.y + 1, VisibleRadius);
				}
				if (g.IsHost) {
					SignalCommand(new CommandEndMove());
				}
			} else if (MovementPath != null) {
				// The move lasts (points - 1) / speed seconds. A 4-point path at 6 points per
				// second ends 0.5 s after MovementStart.
				if (match.t > MovementStart + (MovementPath.points.Count - 1) / vis_movement_speed) {
					if (g.IsHost) {
						SignalCommand(new CommandEndMove());
					}
				} else {
					Moving = true;
					// seg_t counts path segments covered. After 0.25 s at speed 6, seg_t is 1.5,
					// so seg_i is 1 and k is 0.5, which puts the ship halfway between points 1 and
					// 2.
					double seg_t = (match.t - MovementStart) * vis_movement_speed;
					int seg_i = (int)Math.Floor(seg_t);
					MapPathPoint start = MovementPath.points[seg_i];
					// At the exact end of the path seg_i is the last index with no next point, so
					// the ship is placed on the last point.
					if (seg_i + 1 < MovementPath.points.Count) {
						MapPathPoint next = MovementPath.points[seg_i + 1];
						double k = seg_t - seg_i;
						MovementX = (float)(start.x + (next.x - start.x) * k);
						MovementY = (float)(start.y + (next.y - start.y) * k);
					} else {
						MovementX = MovementPath.points[MovementPath.points.Count - 1].x;
						MovementY = MovementPath.points[MovementPath.points.Count - 1].y;
					}
					SetVisible(match.t);		// @after
				}
			}
		}

		public virtual void InPort()
		{
		}

		/// <summary>
		/// Advances the match's Combat state machine one step per call. It acts only when this
		/// player is the attacker or the victim, and most steps read and write the shared Combat
		/// object.
		/// </summary>
		public virtual void InAttack()
		{
			AtGame g = match.Game;
			Combat c = match.combat;
			// Both fighters may call this each frame, so later steps guard on host or attacker
			// where the work must happen once.
			if (c.attacker != this && c.victim != this)
				return;

			switch (c.state) {
			// player chooses attack
			case Combat.State.PlayerInput:
			{
				c.ClearDrawAttacks();

				// In simultaneous mode both sides still without a choice are asked. Otherwise
				// attacker_input picks the side, and that flag flips once the asked side has a
				// choice, handing input to the other side.
				if (c.simultaneous_input) {
					if (c.attacker_chosen_attack < 0) {
						int ca = c.attacker.ChooseAttack(true, c);
						if (ca >= 0)
							c.attacker_chosen_attack = ca;
					}
					if (c.victim_chosen_attack < 0) {
						int va = c.victim.ChooseAttack(false, c);
						if (va >= 0)
							c.victim_chosen_attack = va;
					}
				} else {
					// The base ChooseAttack returns -1 and delivers its choice through
					// CommandChooseAttack, so the chosen-attack fields can be set from a command
					// rather than here.
					if (c.attacker_input) {
						int ca = c.attacker.ChooseAttack(true, c);
						if (ca >= 0)
							c.attacker_chosen_attack = ca;
						if (c.attacker_chosen_attack >= 0)
							c.attacker_input = !c.attacker_input;
					} else {
						int va = c.victim.ChooseAttack(false, c);
						if (va >= 0)
							c.victim_chosen_attack = va;
						if (c.victim_chosen_attack >= 0)
							c.attacker_input = !c.attacker_input;
					}
				}

				// Both indices start at -1 and are reset to -1 by CommandFight, so the fight
				// begins only once both sides have chosen again.
				if (c.attacker_chosen_attack >= 0 && c.victim_chosen_attack >= 0) {
					c.last_fight_start = match.t;
					c.ChangeState(Combat.State.Fight);
				}

				break;
			}
			// compute result and send it. Compute in one place...
			case Combat.State.Fight:
			{
				// The result is computed once, by the host on the attacker's call, and sent as
				// CommandFight so every peer applies the same outcome.
				if (match.Game.IsHost && c.attacker == this) {
					Combat.FightResult fr = c.FightCompute();

					SignalCommand(new CommandFight(fr, c.attacker_chosen_attack, c.victim_chosen_attack));
					// Executes the queued CommandFight at once, so the local Combat applies the
					// fight and clears the chosen attacks before the next frame.
					FlushLocalCommands();
					c.sounds_played = false;
					c.ChangeState(c.Silent ? Combat.State.WaitAfterFight : Combat.State.FightAnimation);
				}

				break;
			}
			case Combat.State.FightAnimation:
			{
				double t = match.t - c.state_change_t;

				// The attack sounds play once, 0.8 s after the animation starts; sounds_played
				// keeps them from repeating on later frames.
				if (!c.sounds_played && t > 0.8) {
					c.sounds_played = true;

					Attack ca = c.last_attacker_attack;
					Attack va = c.last_victim_attack;

					// The winning card's sound plays plainly and the losing card's sound plays
					// with the "_lose" suffix. Any result other than AttackerWon plays the
					// attacker's card as the losing one.
					if (c.last_fight_result == Combat.FightResult.AttackerWon) {
						c.attacker.PlaySound(ca.card.Sound);
						c.attacker.PlaySound(va.card.Sound + "_lose");
						c.victim.PlaySound(ca.card.Sound);
						c.victim.PlaySound(va.card.Sound + "_lose");
					} else {
						c.attacker.PlaySound(ca.card.Sound + "_lose");
						c.attacker.PlaySound(va.card.Sound);
						c.victim.PlaySound(ca.card.Sound + "_lose");
						c.victim.PlaySound(va.card.Sound);
					}
				}

				// The animation runs for 2.8 s of match time before the pause step.
				if (t > 2.8) {
					c.ChangeState(Combat.State.WaitAfterFight);
				}

				break;
			}
			case Combat.State.WaitAfterFight:
			{
				double t = match.t - c.state_change_t;

				// A silent combat skips the 1 s pause.
				if (c.Silent || t > 1) {
					// Дали е крај од борбата?
					if (c.attacker_attacks_left.Count == 0 || c.victim_attacks_left.Count == 0) {
						c.attacker.LooserMsg = "";
						c.victim.LooserMsg = "";

						// UpdateWinReward must run before BuildLooserMsg, because the loser's
						// message reads the negative WinReward that UpdateWinReward just set.
						if (c.attacker_attacks_left.Count == 0) {
							c.victim.UpdateWinReward(c.attacker);
							c.attacker.BuildLooserMsg(c.victim);
						} else if (c.victim_attacks_left.Count == 0) {
							c.attacker.UpdateWinReward(c.victim);
							c.victim.BuildLooserMsg(c.attacker);
						}
						c.ChangeState(Combat.State.FightFinished);
						match.ShowAttackScreenStartTime = match.Game.RealTime;
						c.victim.PlaySound("WindowOpens");
						c.attacker.PlaySound("WindowOpens");
					} else {
						c.last_attacker_attack = new Attack();
						c.last_victim_attack = new Attack();
						c.last_player_input_start = match.t;
						c.ChangeState(Combat.State.PlayerInput);
						c.ClearDrawAttacks();
					}
				}

				break;
			}
			case Combat.State.FightFinished:
			{
				// With a gamepad on either side, exit waits for A to be released on either pad.
				// With no gamepads, the screen closes at once.
				bool exit;
				AtBaseGamePad attacker_gp = c.attacker.GetGamepad();
				AtBaseGamePad victim_gp = c.victim.GetGamepad();

				// Both pads are checked independently, so either fighter can close the result
				// screen.
				if (attacker_gp != null || victim_gp != null) {
					exit = false;

					if (attacker_gp != null) {
						if (attacker_gp.ButtonReleased(Microsoft.Xna.Framework.Input.Buttons.A)) {
							exit = true;
						}
					}

					if (victim_gp != null) {
						if (victim_gp.ButtonReleased(Microsoft.Xna.Framework.Input.Buttons.A)) {
							exit = true;
						}
					}
				} else {
					exit = true;
				}

				if (exit) {
					// The loser's AttackLost queues its kill, and OnKill is told the winner first,
					// then the loser.
					if (c.attacker_attacks_left.Count == 0) {
						c.attacker.AttackLost(c.victim);
						match.OnKill(c.victim, c.attacker);
						c.attacker.PlaySound("FightLost");
						c.victim.PlaySound("FightWon");
					} else if (c.victim_attacks_left.Count == 0) {
						c.victim.AttackLost(c.attacker);
						match.OnKill(c.attacker, c.victim);
						c.attacker.PlaySound("FightWon");
						c.victim.PlaySound("FightLost");
					}

					// Pays out pending rewards on both sides, including a human loser's negative
					// amount, and clears them so they are counted only once.
					c.attacker.Money += c.attacker.WinReward;
					c.attacker.WinReward = 0;
					c.victim.Money += c.victim.WinReward;
					c.victim.WinReward = 0;

					c.attacker.AttackFinished();

					match.ChangeState(Match.State.PlayerControl);
				}

				break;
			}
			}
		}

		/// <summary>
		/// Each side's strength is twice its level, plus the type bonus from Combat.GetBonus if its
		/// level is above zero. Level 3 with bonus 1 scores 7, and level 2 with no bonus scores 4,
		/// so the first side's chance is 7 / 11, about 0.64.
		/// </summary>
		public static float GetWinProbability(Attack my_attack, Attack enemy_attack)
		{
			int my_bonus = Combat.GetBonus(my_attack.type, enemy_attack.type);
			int enemy_bonus = Combat.GetBonus(enemy_attack.type, my_attack.type);
			// A level-0 attack gets no type bonus.
			double my_value = my_attack.level + (my_attack.level > 0 ? my_bonus : 0);
			double enemy_value = enemy_attack.level + (enemy_attack.level > 0 ? enemy_bonus : 0);
			// Adds the level a second time, which gives level twice the weight of the bonus.
			my_value += my_attack.level;
			enemy_value += enemy_attack.level;
			return (float)my_value / (float)(my_value + enemy_value);
		}

		/// <summary>
		/// A method for AI to decide which is the best attack
		/// </summary>
		/// <param name="attacker">is the attacker</param>
		/// <param name="combat">the attack state</param>
		/// <returns>best attack index to be used by *this* player</returns>
		public int FindBestAttack(bool attacker, Combat combat)
		{
			// Picks from the attacks each side still holds in this combat, not from the full
			// Attacks list.
			List<Attack> my_attacks = attacker ? combat.attacker_attacks_left : combat.victim_attacks_left;
			List<Attack> enemy_attacks = attacker ? combat.victim_attacks_left : combat.attacker_attacks_left;

			#region Create Wining Distribution
			float best_attack_p = 0;
			int best_attack_index = 0;
			// Half the time, takes each own attack's mean win probability over the enemy's
			// remaining attacks, keeps the attacks tied for the highest mean, and picks one of
			// them at random.
			if (match.Rnd.NextDouble() < 0.5) {
				List<ProbabilityIndex> attack_indexes = new List<ProbabilityIndex>();
				for (int i = 0; i < my_attacks.Count; i++) {
					Attack a = my_attacks[i];
					float p = 0;
					foreach (Attack b in enemy_attacks) {
						float k = GetWinProbability(a, b);
						p += 1.0f / enemy_attacks.Count * k;
					}

					if (p > best_attack_p) {
						best_attack_p = p;
					}

					attack_indexes.Add(new ProbabilityIndex(p, i));
				}

				// Removes every entry below the maximum, so ties are broken at random among equal
				// best attacks.
				attack_indexes.RemoveAll(i => i.p < best_attack_p);
				best_attack_index = attack_indexes[match.Rnd.Next(attack_indexes.Count)].index;
			} else {
				#endregion

				#region Consider Beating Distribution

				// In this branch best_attack_p is still 0 and my_max cannot be negative, so the
				// test at the end always passes and the result is a uniform random index over the
				// own attacks.
				float beat_p = 0;
				List<ProbabilityIndex> beat_indexes = new List<ProbabilityIndex>();
				for (int i = 0; i < enemy_attacks.Count; i++) {
					Attack a = enemy_attacks[i];
					float p = 0;
					foreach (Attack b in my_attacks) {
						float k = GetWinProbability(a, b);
						p += 1.0f / enemy_attacks.Count * k;
					}

					if (p > beat_p) {
						beat_p = p;
					}

					beat_indexes.Add(new ProbabilityIndex(p, i));
				}

				beat_indexes.RemoveAll(i => i.p < beat_p);

				int selected_opponent_attack = beat_indexes[match.Rnd.Next(beat_indexes.Count)].index;
				Attack best_oponent_attack = enemy_attacks[selected_opponent_attack];

				List<ProbabilityIndex> attack_indexes = new List<ProbabilityIndex>();

				float my_max = 0;
				int random_attack_index = match.Rnd.Next(my_attacks.Count);

				for (int i = 0; i < my_attacks.Count; i++) {
					Attack a = my_attacks[i];
					float p = 0;
					foreach (Attack b in enemy_attacks) {
						float k = GetWinProbability(a, b);
						p += 1.0f / enemy_attacks.Count * k;
					}

					if (p > my_max) {
						my_max = p;
					}

					attack_indexes.Add(new ProbabilityIndex(p, i));
				}
				#endregion

				// Replaces the default index 0 with a random draw from every own attack's entry.
				if (my_max >= best_attack_p) {
					best_attack_index = attack_indexes[match.Rnd.Next(attack_indexes.Count)].index;
				}
			}


			return best_attack_index;
		}

		/// <summary>
		/// Only the host or a game with no network session decides for this player. The choice is
		/// sent as CommandChooseAttack, and the method returns -1 so that InAttack takes the index
		/// from the command and not from the return value.
		/// </summary>
		public virtual int ChooseAttack(bool attacker, Combat combat)
		{
			if (match.Game.ns != null && !match.Game.ns.IsHost) {
				return -1;
			}

			int best_attack_index = FindBestAttack(attacker, combat);

			// Encodes the side and the index in one byte; see CommandChooseAttack.
			SignalCommand(new CommandChooseAttack(attacker, best_attack_index));

			return -1;
		}

		/// <summary>
		/// Builds a comma-separated loss summary. A Monster winner adds one "-k good" entry for
		/// each good that HumanPlayer.MonsterAttackGoodDecrease reduces, and a human loser with a
		/// negative WinReward adds the money lost.
		/// </summary>
		public virtual void BuildLooserMsg(Player winner)
		{
			LooserMsg = "";
			// Good names are looked up as text keys "Good0", "Good1" and so on, following the
			// MatchGood index.
			if (winner is Monster) {
				for (int i = 0; i < (int)MatchGood.Count; i++) {
					int k = HumanPlayer.MonsterAttackGoodDecrease(Goods[i]);
					if (k > 0) {
						if (LooserMsg.Length > 0)
							LooserMsg += ", ";
						LooserMsg += String.Format("-{0} {1}", k, match.Game.texts[String.Format("Good{0}", i)]);
					}
				}
			}

			HumanPlayer h = this as HumanPlayer;
			// Formats the money loss as a positive number, because WinReward is negative here.
			if (h != null && h.WinReward < 0) {
				if (LooserMsg.Length > 0)
					LooserMsg += ", ";
				LooserMsg += String.Format(match.Game.GetText("LooserMoneyMsg"), -h.WinReward);
			}
		}

		/// <summary>
		/// Returns the gamertag of the gamer signed in at that index, or a one-based default name:
		/// PlayerIndex.One with nobody signed in gives "Player1".
		/// </summary>
		public static string GetSignedInPlayerName(PlayerIndex player_index)
		{
			Microsoft.Xna.Framework.GamerServices.SignedInGamer sig = Microsoft.Xna.Framework.GamerServices.Gamer.SignedInGamers[player_index];
			return sig == null ? String.Format("Player{0}", (int)player_index + 1) : sig.Gamertag;
		}

		/// <summary>
		/// Only a HumanPlayer collects rewards. The reward is the sum of the victim's attack levels
		/// times a settings rate, rounded by adding 0.5 before the cast.
		/// </summary>
		public virtual void UpdateWinReward(Player victim)
		{
			if (!(this is HumanPlayer))
				return;
			int v = 0;
			foreach (Attack a in victim.Attacks) {
				v += a.level;
			}
			if (victim is HumanPlayer) {
				// A human victim pays the reward, capped at its money. With levels 2 + 3 + 1 = 6
				// and a rate of 10, w is 60; if the victim holds 45, only 45 moves from the
				// victim's pending reward to the winner's.
				int w = (int)(v * Global.Settings.HumanPlayerWinRewardPerLevel + 0.5f);
				w = Math.Min(w, ((HumanPlayer)victim).Money);
				WinReward += w;
				((HumanPlayer)victim).WinReward -= w;
			} else {
				// A victim that is not human pays nothing; the winner's reward is simply added.
				WinReward += (int)(v * Global.Settings.PlayerWinRewardPerLevel + 0.5f);
			}
		}

		public virtual void AttackWon(Player winner)
		{
		}

		/// <summary>
		/// Queues the kill on the match's command queue, not on this player's.
		/// </summary>
		public virtual void AttackLost(Player winner)
		{
			match.SignalCommand(new CommandKillPlayer(Id));
		}

		/// <summary>
		/// Starts the movement state, records the path and start time, and removes the Player flag
		/// from the tile being left before the animation begins. The path is kept by reference, so
		/// it must not change during the move.
		/// </summary>
		public virtual void StartMove(MapPath move_path, bool fast_move)
		{
			match.ChangeState(Match.State.PlayerShipMovement);
			MovementPath = move_path;
			MovementStart = match.t;
			MovementIsFast = fast_move;
			SetVisible(match.t);											 // @before
			// Clears the flag with no check for other players on the tile; MoveEnd sets it again
			// on the arrival tile.
			match.TileAttributes[ShipX, ShipY].Flags &= ~TileAttributeFlags.Player;

			movement_cue = GetMovementCue();
			movement_cue.Play();
			MoveStarted();

			// Tells every valid human's sscr that this player started moving, skipping humans
			// whose sscr is null.
			foreach (HumanPlayer p in new ValidHumanPlayers(match)) {
				if (p.sscr != null)
					p.sscr.PlayerStartMove(this);
			}
		}

		public virtual Cue GetMovementCue()
		{
			return match.Game.GetSoundCue("ShipMovement");
		}

		/// <summary>
		/// Pairs a mean win probability with the index of the attack or enemy attack it belongs to,
		/// so ties can be filtered and an index drawn.
		/// </summary>
		private struct ProbabilityIndex
		{
			public float p;
			public int index;

			public ProbabilityIndex(float p, int index)
			{
				this.p = p;
				this.index = index;
			}
		}

		#region commands

		/// <summary>
		/// Привремен код. Иницијално е да имам ефект од one turn speed boost
		/// </summary>
		public class CommandPlayerOp : Net.Command
		{
			public enum Type
			{
				ExtraSpeed
			}

			public byte type;

			public CommandPlayerOp()
			{
				id = (int)Net.Command.Id.PlayerOp;
			}

			public CommandPlayerOp(Type t)
			{
				id = (int)Net.Command.Id.PlayerOp;
				type = (byte)t;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(type);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				type = pr.ReadByte();
			}

			/// <summary>
			/// ExtraSpeed sets ExtraSpeedTurn to next turn's number, so GetSpeed doubles the speed
			/// on the following turn, not the current one.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				Type t = (Type)type;
				switch (t) {
				case Type.ExtraSpeed:
					player.ExtraSpeedTurn = game.match.Turn + 1;
					break;
				}
			}
		}

		public class CommandSetPlayerPosition : Net.Command
		{
			/// <summary>
			/// Coordinates travel as bytes, so only positions 0 to 255 survive the cast in the
			/// constructor.
			/// </summary>
			public byte x, y;

			public CommandSetPlayerPosition()
			{
				id = (int)Net.Command.Id.SetPlayerPosition;
			}

			public CommandSetPlayerPosition(int x, int y)
			{
				id = (int)Net.Command.Id.SetPlayerPosition;

				this.x = (byte)x;
				this.y = (byte)y;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(x);
				pw.Write(y);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				x = pr.ReadByte();
				y = pr.ReadByte();
			}

			public override void Execute(AtGame game, Player player)
			{
				// Positions outside TileAttributes are ignored; bytes cannot be negative, so only
				// the upper bound needs checking.
				if (x >= game.match.TileAttributes.GetLength(0) || y >= game.match.TileAttributes.GetLength(1))
					return;
				player.CursorX = player.ShipX = x;
				player.CursorY = player.ShipY = y;
				player.SetVisible(game.match.t); // @after
				game.match.TileAttributes[player.ShipX, player.ShipY].Flags |= TileAttributeFlags.Player;
			}
		}

		/// <summary>
		/// Се добива после пикап на money.
		/// </summary>
		public class CommandPickupMoney : Net.Command
		{
			public uint pickup_id;
			public int amount;

			public CommandPickupMoney()
			{
				id = (int)Net.Command.Id.PickupMoney;
			}

			public CommandPickupMoney(uint pid, int a)
			{
				pickup_id = pid;
				id = (int)Net.Command.Id.PickupMoney;
				amount = a;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(pickup_id);
				pw.Write(amount);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				pickup_id = pr.ReadUInt32();
				amount = pr.ReadInt32();
			}

			/// <summary>
			/// Shows the tutorial note once per match, then a pickup message. Giving the money and
			/// removing the pickup are queued from the delegate passed to ShowPlayerMessage, not
			/// during Execute. The cast to HumanPlayer gives null for any other player type.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				HumanPlayer human_player = player as HumanPlayer;
				Match m = game.match;
				// The TutorialMessageShownMoney flag on the match keeps the tutorial text from
				// appearing again.
				if (m.IsTutorialActive() && !m.TutorialMessageShownMoney) {
					m.TutorialMessageShownMoney = true;
					m.ShowPlayerMessage(m.Game.GetText("TutorialMoney"),
						delegate (int r) {
						}, human_player, 1, true, false, false);
				}

				string s = string.Format(game.texts["PickupMoney"], amount);
				// Money goes through CommandGiveMoney on the player's local queue, while the
				// pickup's kill goes on the match's queue.
				m.ShowPlayerMessage(s, delegate (int r) {
					human_player.SignalLocalCommand(new CommandGiveMoney(amount));
					game.match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
				}, human_player);
			}
		}

		/// <summary>
		/// Се добива после пикап на cargo
		/// </summary>
		public class CommandPickupCargo : Net.Command
		{
			public uint pickup_id;
			public int good;
			public int amount;

			public CommandPickupCargo()
			{
				id = (int)Net.Command.Id.PickupCargo;
			}

			public CommandPickupCargo(uint pid, int g, int a)
			{
				pickup_id = pid;
				id = (int)Net.Command.Id.PickupCargo;
				good = g;
				amount = a;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(pickup_id);
				pw.Write(good);
				pw.Write(amount);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				pickup_id = pr.ReadUInt32();
				good = pr.ReadInt32();
				amount = pr.ReadInt32();
			}

			/// <summary>
			/// Takes only as much cargo as fits, reports how much was thrown away, and always
			/// removes the pickup.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				Log.Out("CommandPickupCargo.Execute: good={0} amount={1}\n", good, amount);

				HumanPlayer human_player = player as HumanPlayer;
				Match m = game.match;
				// Free space is cargo capacity minus the first three goods.
				int free_space = human_player.Cargo - human_player.Goods[0] - human_player.Goods[1] - human_player.Goods[2];
				int discarded = 0;
				// Clamps the pickup to the free space and overwrites amount in place. With Cargo
				// 20 and goods 5, 4 and 6, free space is 5, so a pickup of 8 becomes 5 kept and 3
				// discarded.
				if (amount > free_space) {
					discarded = amount - free_space;
					amount = free_space;
				}
				Log.Out("CommandPickupCargo.Execute: discarded={0} real_amount={1}\n", discarded, amount);

				if (m.IsTutorialActive() && !m.TutorialMessageShownCargo) {
					m.TutorialMessageShownCargo = true;
					m.ShowPlayerMessage(m.Game.GetText("TutorialCargo"),
						delegate (int r) {
						}, human_player, 1, true, false, false);
				}

				// The partial-fit message receives the original total (discarded + amount), the
				// good's name, the kept amount and the discarded amount, in that order.
				if (amount > 0) {
					string good_desc = m.Game.texts["Good" + good];
					string s;
					if (discarded > 0) {
						s = string.Format(m.Game.texts["PickupCargoSomeSpace"], discarded + amount, good_desc, amount, discarded);
					} else {
						s = string.Format(m.Game.texts["PickupCargo"], amount, good_desc);
					}
					m.ShowPlayerMessage(s, delegate (int r) {
						human_player.SignalLocalCommand(new CommandGiveGood(good, amount));
						m.SignalLocalCommand(new CommandKillPlayer(pickup_id));
					}, human_player);
				} else {
					// Nothing fits, so the message shows the original total and the delegate only
					// removes the pickup.
					string good_desc = m.Game.texts["Good" + good];
					string s = string.Format(m.Game.texts["PickupCargoNoSpace"], amount + discarded, good_desc);
					m.ShowPlayerMessage(s, delegate (int r) {
						m.SignalLocalCommand(new CommandKillPlayer(pickup_id));
					}, human_player);
				}
			}
		}

		/// <summary>
		/// Се добива после пикап на map
		/// </summary>
		public class CommandPickupMap : Net.Command
		{
			public uint pickup_id;
			public int port_x;
			public int port_y;

			public CommandPickupMap()
			{
				id = (int)Net.Command.Id.PickupMap;
			}

			public CommandPickupMap(uint pid, int x, int y)
			{
				pickup_id = pid;
				id = (int)Net.Command.Id.PickupMap;
				port_x = x;
				port_y = y;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(pickup_id);
				pw.Write(port_x);
				pw.Write(port_y);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				pickup_id = pr.ReadUInt32();
				port_x = pr.ReadInt32();
				port_y = pr.ReadInt32();
			}

			/// <summary>
			/// A negative port coordinate means there is no port to reveal. Otherwise a radius-4
			/// disk around the port is revealed through CommandRevealMap.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				HumanPlayer human_player = player as HumanPlayer;
				Match m = game.match;
				// Both coordinates must be non-negative to count as a port position.
				if (port_x >= 0 && port_y >= 0) {
					m.ShowPlayerMessage(m.Game.texts["PickupMap"], delegate (int r) {
						human_player.SignalLocalCommand(new CommandRevealMap(port_x, port_y, 4));
						m.SignalLocalCommand(new CommandKillPlayer(pickup_id));
					}, human_player);
				} else {
					m.ShowPlayerMessage(m.Game.texts["PickupMapNoMore"], delegate (int r) {
						m.SignalLocalCommand(new CommandKillPlayer(pickup_id));
					}, human_player);
				}
			}
		}

		/// <summary>
		/// Се добива после пикап на whirpool
		/// </summary>
		public class CommandPickupWhirpool : Net.Command
		{
			public uint pickup_id;
			public int target_x;
			public int target_y;

			public CommandPickupWhirpool()
			{
				id = (int)Net.Command.Id.PickupWhirpool;
			}

			public CommandPickupWhirpool(uint pid, int x, int y)
			{
				pickup_id = pid;
				id = (int)Net.Command.Id.PickupWhirpool;
				target_x = x;
				target_y = y;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(pickup_id);
				pw.Write(target_x);
				pw.Write(target_y);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				pickup_id = pr.ReadUInt32();
				target_x = pr.ReadInt32();
				target_y = pr.ReadInt32();
			}

			/// <summary>
			/// Moves the player to the target through CommandSetPlayerPosition, which also reveals
			/// the area around the new tile, then removes the pickup.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				HumanPlayer human_player = player as HumanPlayer;
				Match m = game.match;
				if (m.IsTutorialActive() && !m.TutorialMessageShownWhirpool) {
					m.TutorialMessageShownWhirpool = true;
					m.ShowPlayerMessage(m.Game.GetText("TutorialWhirpool"),
						delegate (int r) {
						}, human_player, 1, true, false, false);
				}

				m.ShowPlayerMessage(game.texts["PickupWhirpool"], delegate (int r) {
					human_player.SignalLocalCommand(new CommandSetPlayerPosition(target_x, target_y));
					game.match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
					// Only a human that is not a ComputerPlayer has its view moved to the target
					// tile.
					if (!(human_player is ComputerPlayer))
						human_player.FocusView(target_x, target_y);
				}, human_player);
			}
		}

		/// <summary>
		/// Добавка на една turn брзина. Помест еден turn играчот може да се движи волку 2
		/// </summary>
		public class CommandPickupExtraSpeed : Net.Command
		{
			public uint pickup_id;

			public CommandPickupExtraSpeed()
			{
				id = (int)Net.Command.Id.PickupExtraSpeed;
			}

			public CommandPickupExtraSpeed(uint pid)
			{
				pickup_id = pid;
				id = (int)Net.Command.Id.PickupExtraSpeed;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(pickup_id);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				pickup_id = pr.ReadUInt32();
			}

			/// <summary>
			/// Queues the one-turn speed boost through CommandPlayerOp, so the boost takes effect
			/// on the next turn.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				HumanPlayer human_player = player as HumanPlayer;
				Match m = game.match;
				if (m.IsTutorialActive() && !m.TutorialMessageShownSpeed) {
					m.TutorialMessageShownSpeed = true;
					m.ShowPlayerMessage(m.Game.GetText("TutorialSpeed"),
						delegate (int r) {
						}, human_player, 1, true, false, false);
				}

				m.ShowPlayerMessage(game.texts["PickupExtraSpeed"], delegate (int r) {
					human_player.SignalLocalCommand(new CommandPlayerOp(CommandPlayerOp.Type.ExtraSpeed));
					game.match.SignalLocalCommand(new CommandKillPlayer(pickup_id));
				}, human_player);
			}
		}

		public class CommandGiveMoney : Net.Command
		{
			public int amount;

			public CommandGiveMoney()
			{
				id = (int)Net.Command.Id.GiveMoney;
			}

			public CommandGiveMoney(int a)
			{
				id = (int)Net.Command.Id.GiveMoney;
				amount = a;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(amount);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				amount = pr.ReadInt32();
			}

			/// <summary>
			/// Adds a signed amount and never lets money go below zero: 30 money plus -50 gives 0.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				player.Money = Math.Max(0, amount + player.Money);
			}
		}

		/// <summary>
		/// Открива дел окончо околу портот со даден радиус
		/// </summary>
		public class CommandRevealMap : Net.Command
		{
			public byte x;
			public byte y;
			public byte r;

			public CommandRevealMap()
			{
				id = (int)Net.Command.Id.RevealMap;
			}

			public CommandRevealMap(int x, int y, int r)
			{
				id = (int)Net.Command.Id.RevealMap;
				this.x = (byte)x;
				this.y = (byte)y;
				this.r = (byte)r;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(x);
				pw.Write(y);
				pw.Write(r);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				x = pr.ReadByte();
				y = pr.ReadByte();
				r = pr.ReadByte();
			}

			/// <summary>
			/// Adds the bitmap border offset, then reveals a disk of radius r around the given map
			/// tile.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				player.SetVisibleRadius(x + 1, y + 1, r);
			}
		}

		public class CommandGiveGood : Net.Command
		{
			public byte good;
			public byte amount;

			public CommandGiveGood()
			{
				id = (int)Net.Command.Id.GiveGood;
			}

			public CommandGiveGood(int g, int c)
			{
				id = (int)Net.Command.Id.GiveGood;
				good = (byte)g;
				amount = (byte)c;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(good);
				pw.Write(amount);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				good = pr.ReadByte();
				amount = pr.ReadByte();
			}

			/// <summary>
			/// An out-of-range good index is ignored. Amounts travel as a byte, so this command
			/// adds 0 to 255.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				if (good >= player.Goods.Length)
					return;
				player.Goods[good] = Math.Max(0, amount + player.Goods[good]);
			}
		}

		/// <summary>
		/// Дали се кде е playerov cursor
		/// </summary>
		public class CommandHumanCursorMove : Net.Command
		{
			public byte x;
			public byte y;

			public CommandHumanCursorMove()
			{
				// The parameterless constructor presets both coordinates to 255; ReadFrom then
				// overwrites them.
				x = y = 255;
				id = (int)Net.Command.Id.HumanCursorMove;
			}

			public CommandHumanCursorMove(int mx, int my)
			{
				id = (int)Net.Command.Id.HumanCursorMove;
				x = (byte)mx;
				y = (byte)my;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(x);
				pw.Write(y);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				x = pr.ReadByte();
				y = pr.ReadByte();
			}

			/// <summary>
			/// The cast throws InvalidCastException if the target player is not a HumanPlayer; the
			/// other Human commands below cast the same way.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				((HumanPlayer)player).CmdCursorMove(x, y);
			}
		}

		public class CommandHumanTurnFinished : Net.Command
		{
			public CommandHumanTurnFinished()
			{
				id = (int)Net.Command.Id.HumanTurnFinished;
			}

			public override void Execute(AtGame game, Player player)
			{
				((HumanPlayer)player).CmdTurnFinished();
			}
		}

		public class CommandHumanMove : Net.Command
		{
			public CommandHumanMove()
			{
				id = (int)Net.Command.Id.HumanMove;
			}

			public override void Execute(AtGame game, Player player)
			{
				((HumanPlayer)player).CmdMove();
			}
		}

		public class CommandHumanMoveTowards : Net.Command
		{
			public CommandHumanMoveTowards()
			{
				id = (int)Net.Command.Id.HumanMoveTowards;
			}

			public override void Execute(AtGame game, Player player)
			{
				((HumanPlayer)player).CmdMoveTowards();
			}
		}

		/// <summary>
		/// Carries the chosen attack index for one side of the current combat.
		/// </summary>
		public class CommandChooseAttack : Net.Command
		{
			public byte attack;

			public CommandChooseAttack()
			{
				id = (int)Net.Command.Id.ChooseAttack;
			}

			public CommandChooseAttack(bool attacker, int attack_index)
			{
				id = (int)Net.Command.Id.ChooseAttack;
				// Bit 7 (value 128) marks the attacker's choice and the low bits carry the index.
				// Attacker index 2 is sent as 130, and the victim's index 2 as 2.
				attack = (byte)((attacker ? 128 : 0) | attack_index);
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(attack);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				attack = pr.ReadByte();
			}

			public override void Execute(AtGame game, Player player)
			{
				player.PlaySound("Confirmation");
				// Keeps only the low three bits, so indices 0 to 7 can be carried, which is enough
				// for at most three attacks.
				int a = attack & 7;

				if ((attack & 128) != 0) {
					game.match.combat.attacker_chosen_attack = a;
					Log.Out(string.Format("CommandChooseAttack.Execute: player{0} attacker attack={1}\n", player.Id, a));
				} else {
					game.match.combat.victim_chosen_attack = a;
					Log.Out(string.Format("CommandChooseAttack.Execute: player{0} victim attack={1}\n", player.Id, a));
				}
			}
		}

		public class CommandFight : Net.Command
		{
			public byte result;
			public byte attacker_attack;
			public byte victim_attack;

			public CommandFight()
			{
				id = (int)Net.Command.Id.Fight;
			}

			/// <summary>
			/// Negative indices are rejected before the byte cast, which would otherwise wrap -1 to
			/// 255.
			/// </summary>
			public CommandFight(Combat.FightResult res, int attacker_attack, int victim_attack)
			{
				id = (int)Net.Command.Id.Fight;
				result = (byte)res;

				if (attacker_attack < 0 || victim_attack < 0) {
					throw new InvalidOperationException("Bad attacks in CommanFight.CommanFight");
				}

				this.attacker_attack = (byte)attacker_attack;
				this.victim_attack = (byte)victim_attack;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(result);
				pw.Write(attacker_attack);
				pw.Write(victim_attack);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				result = pr.ReadByte();
				attacker_attack = pr.ReadByte();
				victim_attack = pr.ReadByte();
			}

			/// <summary>
			/// Applies a host-computed fight result on every peer and enters the animation, or goes
			/// straight to the pause if the combat is silent.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				Log.Out(string.Format("CommandFight.Execute: Result={0} attacker_attack={1} victim_attack={2}\n", 
					(Combat.FightResult)result, attacker_attack, victim_attack));

				Combat c = game.match.combat;
				Combat.FightResult res = (Combat.FightResult)result;

				// SetDrawAttacks runs before Fight applies the result.
				c.SetDrawAttacks();
				c.Fight(res, attacker_attack, victim_attack);

				c.sounds_played = false;
				c.ChangeState(game.match.combat.Silent ? Combat.State.WaitAfterFight : Combat.State.FightAnimation); // @Anim

				// consume the attacks
				c.attacker_chosen_attack = -1;
				// With both choices at -1, the next PlayerInput round asks both sides to choose
				// again.
				c.victim_chosen_attack = -1;
			}
		}

		public class CommandStartFight : Net.Command
		{
			public uint Victim;

			public CommandStartFight()
			{
				id = (int)Net.Command.Id.StartFight;
			}

			public CommandStartFight(uint victim)
			{
				id = (int)Net.Command.Id.StartFight;
				Victim = victim;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(Victim);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				Victim = pr.ReadUInt32();
			}

			/// <summary>
			/// Creates a new Combat between the executing player and the victim found by id,
			/// switches the match to PlayerAttack and notifies both sides.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				Log.Out(string.Format("CommandStartFight.Execute: Victim={0}\n", Victim));

				// The victim is looked up by id on every peer, so ids must match across the match.
				Player victim = game.match.GetPlayerById(Victim);
				game.match.ChangeState(Match.State.PlayerAttack);
				game.match.combat = new Combat(game.match, player, victim);
				game.match.ShowAttackScreenStartTime = game.RealTime;		// force retire time to start from the moment the message from the
													// server arrives
				player.AttackStarted();
				victim.Attacked(player);

				player.PlaySound("FightingWindowOpen");
				victim.PlaySound("FightingWindowOpen");
			}
		}

		public class CommandEndMove : Net.Command
		{
			public CommandEndMove()
			{
				id = (int)Net.Command.Id.EndMove;
			}

			public override void Execute(AtGame game, Player player)
			{
				player.MoveEnd();
			}
		}

		/// <summary>
		/// Sends a move path with the fast flag. Executing it calls StartMove on the target player.
		/// </summary>
		public class CommandStartMove : Net.Command
		{
			private MapPath path;
			private bool fast;

			public CommandStartMove()
			{
				id = (int)Net.Command.Id.StartMove;
			}

			public CommandStartMove(MapPath mp, bool fast)
			{
				id = (int)Net.Command.Id.StartMove;
				// The path is cloned, so later changes to the caller's path do not affect what is
				// sent.
				path = mp.Clone();
				this.fast = fast;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(fast);
				// The layout is the fast flag, a ushort point count, then a ushort x and y for
				// each point; ReadFrom reads in the same order. Paths and coordinates above 65535
				// do not fit.
				pw.Write((ushort)path.points.Count);
				for (int i = 0; i < path.points.Count; i++) {
					pw.Write((ushort)path.points[i].x);
					pw.Write((ushort)path.points[i].y);
				}
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				fast = pr.ReadBoolean();
				path = new MapPath();

				ushort n = pr.ReadUInt16();
				for (int i = 0; i < n; i++) {
					ushort cx = pr.ReadUInt16();
					ushort cy = pr.ReadUInt16();
					path.points.Add(new MapPathPoint(cx, cy));
				}
			}

			/// <summary>
			/// Hands the decoded path to StartMove, which keeps that path object as MovementPath.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				player.StartMove(path, fast);
			}
		}

		public class CommandPlayerDone : Net.Command
		{
			public CommandPlayerDone()
			{
				id = (int)Net.Command.Id.PlayerDone;
			}

			public override void Execute(AtGame game, Player player)
			{
				game.match.PlayerDone();
			}
		}

		public class CommandHumanSell : Net.Command
		{
			private byte row;

			public CommandHumanSell()
			{
				id = (int)Net.Command.Id.HumanSell;
			}

			public CommandHumanSell(int row)
			{
				id = (int)Net.Command.Id.HumanSell;
				this.row = (byte)row;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(row);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				row = pr.ReadByte();
			}

			/// <summary>
			/// A negative result from Sell plays the error sound. In both cases the trade menu and
			/// islands are marked for redraw.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				HumanPlayer h = player as HumanPlayer;

				// The cast gives null for a player that is not a HumanPlayer, and this call needs
				// a HumanPlayer.
				if (h.Sell(row) < 0) {
					player.PlaySound("ErrorWarning");
				} else {
					player.PlaySound("Sell");
				}
				h.PortTradeMenuDirty = true;
				game.match.IslandsDirty = true; // @trade
			}
		}

		public class CommandHumanBuy : Net.Command
		{
			private byte row;

			public CommandHumanBuy()
			{
				id = (int)Net.Command.Id.HumanBuy;
			}

			public CommandHumanBuy(int row)
			{
				id = (int)Net.Command.Id.HumanBuy;
				this.row = (byte)row;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(row);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				row = pr.ReadByte();
			}

			/// <summary>
			/// Same flow as selling: a negative result from Buy plays the error sound, and the
			/// trade menu and islands are marked for redraw either way.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				HumanPlayer h = player as HumanPlayer;

				if (h.Buy(row) < 0) {
					player.PlaySound("ErrorWarning");
				} else {
					player.PlaySound("Buy");
				}

				h.PortTradeMenuDirty = true;
				game.match.IslandsDirty = true; // @trade
			}
		}

		public class CommandHumanAcceptQuest : Net.Command
		{
			private byte index;

			public CommandHumanAcceptQuest()
			{
				id = (int)Net.Command.Id.HumanAcceptQuest;
			}

			public CommandHumanAcceptQuest(int i)
			{
				id = (int)Net.Command.Id.HumanAcceptQuest;
				index = (byte)i;
			}

			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(index);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				index = pr.ReadByte();
			}

			/// <summary>
			/// Accepts the port quest at the given index. -1 shows the already-accepted message,
			/// and any other negative result shows the limit message. The message's delegate
			/// returns the match to PlayerInPort.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				string err;

				HumanPlayer h = player as HumanPlayer;
				// An index past the port's quest list is ignored, with no sound or message.
				if (index < h.CurrentPort.Quests.Count) {
					Quest q = h.CurrentPort.Quests[index];
					int r = q.AcceptByPlayer(h);
					if (r >= 0) {
						player.PlaySound("Confirmation");
					} else {
						player.PlaySound("ErrorWarning");
						// Any negative code other than -1 falls through to the limit message.
						switch (r) {
						case -1:
							err = game.GetText("QuestAlreadyAccepted");
							break;
						default:
							err = game.GetText("QuestAcceptLimit");
							break;
						}

						game.match.ShowPlayerMessage(err, delegate (int b) { game.match.ChangeState(Match.State.PlayerInPort); }, player);
					}
				}
			}
		}

		public class CommandHumanUpgrade : Net.Command
		{
			private byte index;

			public CommandHumanUpgrade()
			{
				id = (int)Net.Command.Id.HumanUpgrade;
			}

			public CommandHumanUpgrade(int i)
			{
				id = (int)Net.Command.Id.HumanUpgrade;
				index = (byte)i;
			}
			public override void WriteTo(Microsoft.Xna.Framework.Net.PacketWriter pw)
			{
				base.WriteTo(pw);
				pw.Write(index);
			}

			public override void ReadFrom(Microsoft.Xna.Framework.Net.PacketReader pr)
			{
				base.ReadFrom(pr);
				index = pr.ReadByte();
			}

			/// <summary>
			/// Plays a sound for the upgrade's success or failure. Once ArtefactMask reaches 7, it
			/// announces that all artefacts are found and, on the host only, spawns the final
			/// monster once per match.
			/// </summary>
			public override void Execute(AtGame game, Player player)
			{
				HumanPlayer h = player as HumanPlayer;

				if (h.Upgrade(index)) {
					player.PlaySound("Confirmation");
				} else {
					player.PlaySound("ErrorWarning");
				}

				// The player's AllArtefactsFound flag makes this announcement run only once for
				// each player.
				if (!h.AllArtefactsFound && h.ArtefactMask == 7) {
					Match m = game.match;
					if (m.IsTutorialActive() && !m.TutorialMessageShownAllArtefacts) {
						m.TutorialMessageShownAllArtefacts = true;
						m.ShowPlayerMessage(m.Game.GetText("TutorialAllArtefacts"),
							delegate (int r) {
							}, h, 1, true, false, false);
					}
					game.match.ShowPlayerMessage(game.GetText("AllArtefactsFound"), null, player);

					// Only this player's flag is set here; the match-wide flag below is set only
					// on the host.
					h.AllArtefactsFound = true;					// ова локално
					// The match-wide flag stops a second final monster from being spawned. The
					// spawn and the monster's position are sent to peers as commands.
					if (game.IsHost && !game.match.AllArtefactsFound) {
						game.match.AllArtefactsFound = true;
						Monster monster = game.match.Map.AddFinalMonster();
						monster.match = game.match;
						game.match.SignalCommand(new CommandSpawnMonster(monster));
						game.match.SignalCommand(new CommandAllArtefactsFound(monster.ShipX, monster.ShipY));
					}
				}
			}
		}

		#endregion
	}
}
