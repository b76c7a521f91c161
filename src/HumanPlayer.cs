using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace At
{
	/// <summary>
	/// A ship played from a game pad: on this machine, over the network, or by the computer.
	/// </summary>
	public partial class HumanPlayer : Player
	{
		public AtBaseGamePad gamepad;
		public ServerScreen sscr;

		public List<MapPathPoint> PossibleTargetTiles = new List<MapPathPoint>();
		public MapPath[,] PossibleTargetsBitmap;
		public MapPath CurrentPath;
		public List<Port> VisitedPorts = new List<Port>();
		public List<Quest> FailedQuests = new List<Quest>();

		public bool GoalMsgDisplayed;
		public bool TurnStartMsgDisplayed;
		public bool ShowInfo;
		public int ShowInfoTab;
		public int QuestsIndex;
		public int TileMovesInThisTurn;

		public double ViewX, ViewY;
		public bool ViewFocus;

		// For Match.ReadFrom, which creates players by type name.
		public HumanPlayer()
		{
		}

		// character 0..3 picks the ship and avatar icons; gamepad is null for the computer.
		public HumanPlayer(string name, int character, Color color, AtBaseGamePad gamepad)
		{
			Name = name;
			MapIcon = String.Format("player_ship_{0}", character);
			BigIcon = MapIcon + "_big";
			Icon = String.Format("avatar_0{0}", character + 1);
			MapIconMaskColor = color;
			this.gamepad = gamepad;
			InitAttacks();
		}

		public override AtBaseGamePad GetGamepad()
		{
			return gamepad;
		}

		public void Update()
		{
		}

		// Set when the ship, its moves left or the turn change; the reachable tiles are then
		// computed again before the cursor is used.
		bool targets_dirty = true;

		static readonly string[] cursor_icons = { "cursor_no_action", "cursor_move", "cursor_take", "cursor_trade", "cursor_attack" };

		public override void TurnStarted()
		{
			TileMovesInThisTurn = 0;
			TurnStartMsgDisplayed = false;
			targets_dirty = true;
			base.TurnStarted();
		}

		public override void Control()
		{
			if (gamepad == null) {
				base.Control();
				return;
			}
			if (ControlInfo())
				return;
			if (targets_dirty)
				CmdCursorMove(CursorX, CursorY);
			if (TileMovesInThisTurn >= GetSpeed()) {
				SignalCommand(new CommandHumanTurnFinished());
				return;
			}

			int x = Math.Max(0, Math.Min(match.MapWidth - 1, CursorX + PadDX()));
			int y = Math.Max(0, Math.Min(match.MapHeight - 1, CursorY + PadDY()));
			if (x != CursorX || y != CursorY)
				SignalCommand(new CommandHumanCursorMove(x, y));
			else if (gamepad.ButtonReleased(Buttons.A)) {
				// A on the ship ends the turn; a tile out of reach is sailed towards.
				if (x == ShipX && y == ShipY)
					SignalCommand(new CommandHumanTurnFinished());
				else if (CurrentPath != null)
					SignalCommand(new CommandHumanMove());
				else
					SignalCommand(new CommandHumanMoveTowards());
			}
		}

		// The step the DPad or the stick was pushed this frame: -1, 0 or 1.
		int PadDX()
		{
			return (gamepad.DPadRightPressed || gamepad.LeftThumbStickRightPressed ? 1 : 0) - (gamepad.DPadLeftPressed || gamepad.LeftThumbStickLeftPressed ? 1 : 0);
		}

		int PadDY()
		{
			return (gamepad.DPadDownPressed || gamepad.LeftThumbStickDownPressed ? 1 : 0) - (gamepad.DPadUpPressed || gamepad.LeftThumbStickUpPressed ? 1 : 0);
		}

		// The ways from the ship around the islands, each ending on a port, pickup or ship.
		protected MapPath ComputeWay(MapPathPoint dest, int maxlen, out MapPath[,] bitmap)
		{
			return match.ComputePath(new MapPathPoint(ShipX, ShipY), dest, maxlen, TileAttributeFlags.Obstacle,
				TileAttributeFlags.Port | TileAttributeFlags.Pickup | TileAttributeFlags.Player, out bitmap);
		}

		// The info screen (Y): left/right pick the tab (quests, players, goal), up/down a quest,
		// B or Y close it. True while it is open.
		bool ControlInfo()
		{
			bool changed = true;
			if (gamepad.ButtonReleased(Buttons.Y) || (ShowInfo && gamepad.ButtonReleased(Buttons.B))) {
				ShowInfo = !ShowInfo;
				if (ShowInfo) {
					match.ShowInfoStartTime = match.Game.RealTime;
					PlaySound("WindowOpens");
				}
			} else if (!ShowInfo)
				return false;
			else if (gamepad.DPadLeftPressed || gamepad.LeftThumbStickLeftPressed)
				ShowInfoTab = (ShowInfoTab + 2) % 3;
			else if (gamepad.DPadRightPressed || gamepad.LeftThumbStickRightPressed)
				ShowInfoTab = (ShowInfoTab + 1) % 3;
			else if (ShowInfoTab == 0 && (gamepad.DPadUpPressed || gamepad.LeftThumbStickUpPressed))
				QuestsIndex = Math.Max(0, QuestsIndex - 1);
			else if (ShowInfoTab == 0 && (gamepad.DPadDownPressed || gamepad.LeftThumbStickDownPressed))
				QuestsIndex = Math.Max(0, Math.Min(Quests.Count - 1, QuestsIndex + 1));
			else
				changed = false;
			if (changed && sscr != null)
				sscr.ShowPlayerInfo();
			return true;
		}

		public void FocusView()
		{
			FocusView(ShipX, ShipY);
		}

		// The camera (GameControlMode.MoveView) follows the cursor and, while ViewFocus is set,
		// centres it.
		public void FocusView(int x, int y)
		{
			CursorX = x;
			CursorY = y;
			ViewFocus = true;
			targets_dirty = true;
		}

		// 0 no action, 1 move, 2 take, 3 trade, 4 attack; what fog hides shows as a move.
		public int GetCursorAtPosition(int x, int y)
		{
			TileAttributeFlags f = match.TileAttributes[x, y].Flags;
			if (x == ShipX && y == ShipY)
				return 0;
			if (!VisibleBitmap[x + 1, y + 1])
				return 1;
			if ((f & TileAttributeFlags.Port) != 0)
				return 3;
			if ((f & TileAttributeFlags.Pickup) != 0)
				return 2;
			return (f & TileAttributeFlags.Player) != 0 ? 4 : 1;
		}

		// The tiles the ship reaches with its moves left; a path ends on a port, pickup or ship.
		void ComputeTargets()
		{
			targets_dirty = false;
			PossibleTargetTiles = new List<MapPathPoint>();
			ComputeWay(new MapPathPoint(), GetSpeed() - TileMovesInThisTurn + 1, out PossibleTargetsBitmap);
			for (int y = 0; y < match.MapHeight; y++)
				for (int x = 0; x < match.MapWidth; x++)
					if (PossibleTargetsBitmap[x, y] != null && (x != ShipX || y != ShipY))
						PossibleTargetTiles.Add(new MapPathPoint(x, y));
			if (sscr != null)
				sscr.SetTargetTiles();
		}

		public void CmdCursorMove(int x, int y)
		{
			if (x >= match.MapWidth || y >= match.MapHeight)
				return;
			if (targets_dirty)
				ComputeTargets();
			CursorX = x;
			CursorY = y;
			CurrentPath = PossibleTargetsBitmap[x, y];
			CurrentCursor = cursor_icons[CurrentPath == null ? 0 : GetCursorAtPosition(x, y)];
			if (sscr != null)
				sscr.CursorMoved();
		}

		public void CmdMove()
		{
			SailAlong(CurrentPath);
		}

		// Sails along the way to the cursor as far as the moves left allow.
		public void CmdMoveTowards()
		{
			MapPath[,] bitmap;
			MapPath path = ComputeWay(new MapPathPoint(CursorX, CursorY), match.MapWidth * match.MapHeight, out bitmap);
			if (path != null)
				path.Trim(GetSpeed() - TileMovesInThisTurn + 1);
			SailAlong(path);
		}

		void SailAlong(MapPath path)
		{
			if (path == null || path.points.Count < 2) {
				PlaySound("ErrorWarning");
				return;
			}
			SignalCommand(new CommandStartMove(path, false));
		}

		public override void StartMove(MapPath move_path, bool fast_move)
		{
			TileMovesInThisTurn += move_path.points.Count - 1;
			targets_dirty = true;
			base.StartMove(move_path, fast_move);
		}

		public void CmdTurnFinished()
		{
			CurrentPath = null;
			PossibleTargetTiles = new List<MapPathPoint>();
			targets_dirty = true;
			if (sscr != null)
				sscr.SetTargetTiles();
			match.PlayerDone();
		}

		public override void NewTileVisible(int tx, int ty, int x, int y, int r)
		{
			VisibleBitmapMovement[tx, ty] = new VisibleTileMovement((float)match.t, tx - x, ty - y);
			if (sscr != null)
				sscr.AddVisibleTile(tx, ty, tx - x, ty - y);
		}

		// In a network game a ship's sounds are played on its own player's screen.
		public override void PlaySound(string name)
		{
			if (sscr != null)
				sscr.PlaySoundCue(name);
			else
				base.PlaySound(name);
		}


		// One card of each type, at the levels of the settings.
		public void InitAttacks()
		{
			int[] levels = { Global.Settings.PlayerAttack0, Global.Settings.PlayerAttack1, Global.Settings.PlayerAttack2 };
			ClearAttacks();
			for (int t = 0; t < (int)AttackType.COUNT; t++)
				AddAttack(levels[t], AtGame.Instance.CardDefinitions.All.Find(cd => (int)cd.Type == t));
		}

		public override int ChooseAttack(bool attacker, Combat combat)
		{
			if (gamepad == null)
				return base.ChooseAttack(attacker, combat);
			List<Attack> attacks = attacker ? combat.attacker_attacks_left : combat.victim_attacks_left;
			// Pad slots 0, 1, 2 are X, B, A; a card shows the glyph of its type: A stone, B paper, X scissors.
			for (int s = 0; s < 3; s++) {
				if (gamepad.AttackButtonReleased(s)) {
					int i = attacks.FindIndex(a => (int)a.type == 2 - s);
					if (i >= 0)
						return i;
				}
			}
			return -1;
		}

		// A beaten ship is not sunk: a monster takes part of its cargo (money to a ship is paid by
		// WinReward), and a beaten attacker goes back to the tile it came from.
		public override void AttackLost(Player winner)
		{
			if (winner is Monster) {
				for (int i = 0; i < (int)MatchGood.Count; i++) {
					int k = MonsterAttackGoodDecrease(Goods[i]);
					if (k > 0)
						GoodsPriceSum[i] -= GoodsPriceSum[i] * k / Goods[i];
					Goods[i] -= k;
				}
			}
			if (match.combat.attacker == this)
				new CommandSetPlayerPosition(LastPosition.x, LastPosition.y).Execute(match.Game, this);
		}

		public static int MonsterAttackGoodDecrease(int goods)
		{
			return (goods + 1) / 2;
		}
	}
}
