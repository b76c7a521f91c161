using System;
using System.Collections.Generic;

namespace At
{
	/// <summary>
	/// A ship played from a game pad: on this machine, over the network, or by the computer.
	/// </summary>
	public class HumanPlayer : Player
	{
		public AtBaseGamePad gamepad;
		public ServerScreen sscr;

		public List<MapPathPoint> PossibleTargetTiles = new List<MapPathPoint>();
		public MapPath[,] PossibleTargetsBitmap;
		public MapPath CurrentPath;
		public List<Port> VisitedPorts = new List<Port>();
		public List<Quest> FailedQuests = new List<Quest>();
		public PortTradeMenuRow[] PortTradeMenu;
		public bool PortTradeMenuDirty;

		public bool AllArtefactsFound;
		public uint ArtefactMask;
		public bool GoalMsgDisplayed;
		public bool TurnStartMsgDisplayed;
		public bool ShowInfo;
		public int ShowInfoTab;
		public int QuestsIndex;
		public int PortMenuTab;
		public int PortMenuRow;
		public int QuestMenuIndex;
		public int UpgradeMenuIndex;
		public int TileMovesInThisTurn;

		public double ViewX, ViewY;
		public bool ViewFocus;

		public int[] GoodsPriceSum = new int[(int)MatchGood.Count];

		public int Wealth
		{
			get { return Money; }
		}

		public override AtBaseGamePad GetGamepad()
		{
			return gamepad;
		}

		public void Update()
		{
		}

		public void FocusView()
		{
			FocusView(ShipX, ShipY);
		}

		public void FocusView(int x, int y)
		{
			ViewX = x;
			ViewY = y;
			ViewFocus = true;
		}

		public int GetCursorAtPosition(int x, int y)
		{
			return 0;
		}

		public void CmdCursorMove(int x, int y)
		{
		}

		public void CmdMove()
		{
		}

		public void CmdMoveTowards()
		{
		}

		public void CmdTurnFinished()
		{
			match.PlayerDone();
		}

		public int Buy(int row)
		{
			return -1;
		}

		public int Sell(int row)
		{
			return -1;
		}

		public bool Upgrade(int index)
		{
			return false;
		}

		public int UpgradePrice(int what)
		{
			return -1;
		}

		public int GetSpeedPrice(int i)
		{
			return 0;
		}

		public int GetAttackPrice(int i)
		{
			return 0;
		}

		public int GetCargoPrice(int i)
		{
			return 0;
		}

		public static int MonsterAttackGoodDecrease(int goods)
		{
			return 0;
		}
	}
}
