using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;

namespace At
{
	// The ports: trading goods, ship upgrades and artefacts.
	public partial class HumanPlayer
	{
		public PortTradeMenuRow[] PortTradeMenu;
		public bool PortTradeMenuDirty;
		public int PortMenuTab;
		public int PortMenuRow;
		public int QuestMenuIndex;
		public int UpgradeMenuIndex;
		public bool AllArtefactsFound;
		public uint ArtefactMask;
		// What was paid for the goods on board, per good.
		public int[] GoodsPriceSum = new int[(int)MatchGood.Count];

		public int Wealth
		{
			get { return WealthWinnningCondition.ComputeWealth(this); }
		}

		public override void PlayerEnteredPort()
		{
			PortMenuTab = PortMenuRow = QuestMenuIndex = UpgradeMenuIndex = 0;
			UpdatePortTradeMenu();
			if (!VisitedPorts.Contains(CurrentPort)) {
				VisitedPorts.Add(CurrentPort);
				if (sscr != null)
					sscr.SetVisitedPorts();
			}
			if (match.IsTutorialActive() && !match.TutorialMessageShownPort) {
				match.TutorialMessageShownPort = true;
				ShowPortMessage("TutorialPort");
			}
		}

		// A message shown in port; the port menu comes back once it is confirmed.
		void ShowPortMessage(string text_id)
		{
			match.ShowPlayerMessage(match.Game.GetText(text_id), delegate (int b) { match.ChangeState(Match.State.PlayerInPort); }, this, 1, true, false, false);
		}

		// Left and right choose the tab, up and down the row; A buys, upgrades or accepts the
		// quest, X sells, B leaves the port.
		public override void InPort()
		{
			AtBaseGamePad g = gamepad;
			if (g == null || g.ButtonReleased(Buttons.B)) {
				match.ChangeState(Match.State.PlayerControl);
				return;
			}
			if (PortTradeMenuDirty)
				UpdatePortTradeMenu();
			int dx = PadDX(), dy = PadDY();
			bool a = g.ButtonReleased(Buttons.A);
			if (dx != 0) {
				PortMenuTab = Math.Max(0, Math.Min(2, PortMenuTab + dx));
				if (PortMenuTab == 1 && match.IsTutorialActive() && !match.TutorialMessageShownUpgrade) {
					match.TutorialMessageShownUpgrade = true;
					ShowPortMessage("TutorialUpgrade");
				}
				return;
			}
			switch (PortMenuTab) {
			case 0:
				PortMenuRow = Math.Max(0, Math.Min(PortTradeMenu.Length - 1, PortMenuRow + dy));
				if (a)
					SignalCommand(new CommandHumanBuy(PortMenuRow));
				else if (g.ButtonReleased(Buttons.X))
					SignalCommand(new CommandHumanSell(PortMenuRow));
				break;
			case 1:
				// The rows are the port's attack, cargo, speed and, where the port has one, the artefact.
				UpgradeMenuIndex = Math.Max(0, Math.Min(UpgradePrice(5) == int.MaxValue ? 2 : 3, UpgradeMenuIndex + dy));
				if (a)
					SignalCommand(new CommandHumanUpgrade(new[] { (int)CurrentPort.UpgradeAttack, 3, 4, 5 }[UpgradeMenuIndex]));
				break;
			case 2:
				QuestMenuIndex = Math.Max(0, Math.Min(CurrentPort.Quests.Count - 1, QuestMenuIndex + dy));
				if (a && QuestMenuIndex < CurrentPort.Quests.Count)
					SignalCommand(new CommandHumanAcceptQuest(QuestMenuIndex));
				break;
			}
		}

		void UpdatePortTradeMenu()
		{
			int free = Cargo - Goods.Sum();
			PortTradeMenu = new PortTradeMenuRow[(int)MatchGood.Count];
			for (int i = 0; i < PortTradeMenu.Length; i++) {
				int price = match.ComputePrice(i, CurrentPort);
				PortTradeMenu[i] = new PortTradeMenuRow {
					buy = price, sell = price, state = Goods[i],
					paid_price = Goods[i] > 0 ? (float)Math.Round((double)GoodsPriceSum[i] / Goods[i], 1) : 0,
					can_buy = price <= Money && free > 0, can_sell = Goods[i] > 0
				};
			}
			PortTradeMenuDirty = false;
		}

		// One unit of the good at the port's price: the price paid, -1 without the money, -2
		// without hold space.
		public int Buy(int row)
		{
			int price = match.ComputePrice(row, CurrentPort);
			if (price > Money)
				return -1;
			if (Goods.Sum() >= Cargo)
				return -2;
			Money -= price;
			Goods[row]++;
			GoodsPriceSum[row] += price;
			return price;
		}

		// One unit of the good at the port's price: the money earned, -1 with none on board.
		public int Sell(int row)
		{
			if (Goods[row] <= 0)
				return -1;
			int price = match.ComputePrice(row, CurrentPort);
			GoodsPriceSum[row] -= GoodsPriceSum[row] / Goods[row];
			Goods[row]--;
			Money += price;
			return price;
		}

		// what: 0..2 the attack of that type, 3 cargo, 4 speed, 5 the port's artefact.
		public bool Upgrade(int what)
		{
			if (!CanPay(what, Money))
				return false;
			Money -= UpgradePrice(what);
			PortTradeMenuDirty = true;
			switch (what) {
			case 3: Cargo++; break;
			case 4: Speed++; break;
			case 5:
				int art = CurrentPort.ArtefactInPort;
				ArtefactMask |= 1u << art;
				if (match.ArtefactPurchases[art] == 0)
					match.ArtefactPurchases[art] = (int)Id + 1;
				if (match.IsTutorialActive() && !match.TutorialMessageShownArtefact) {
					match.TutorialMessageShownArtefact = true;
					ShowPortMessage("TutorialArtefact");
				}
				break;
			default: GetAttackByType((AttackType)what).level++; break;
			}
			return true;
		}

		// Whether the upgrade is for sale here at a price within the money.
		protected bool CanPay(int what, int money)
		{
			int price = UpgradePrice(what);
			return price > 0 && price != int.MaxValue && price <= money;
		}

		// The price of the next level, -1 at the top level; for the artefact int.MaxValue when the
		// port has none and 0 once it is owned, each artefact costing more than the one before.
		public int UpgradePrice(int what)
		{
			switch (what) {
			case 3: return GetCargoPrice(Cargo);
			case 4: return GetSpeedPrice(Speed);
			case 5:
				int art = CurrentPort.ArtefactInPort;
				if (art < 0)
					return int.MaxValue;
				if ((ArtefactMask & (1u << art)) != 0)
					return 0;
				int owned = Enumerable.Range(0, 3).Count(i => (ArtefactMask & (1u << i)) != 0);
				return Global.Settings.BaseArtefactPrice + owned * Global.Settings.ArtefactPriceIncrement;
			default: return GetAttackPrice(GetAttackByType((AttackType)what).level);
			}
		}

		// The price of going from level i to i + 1: the table's Level<i> entry.
		static int TablePrice(System.Collections.Generic.List<int> table, int i)
		{
			return i >= 1 && i <= table.Count && table[i - 1] >= 0 ? table[i - 1] : -1;
		}

		public int GetSpeedPrice(int i)
		{
			return TablePrice(Global.Settings.SpeedUpgradePricesTable, i);
		}

		public int GetAttackPrice(int i)
		{
			return TablePrice(Global.Settings.AttackUpgradePricesTable, i);
		}

		public int GetCargoPrice(int i)
		{
			return TablePrice(Global.Settings.CargoUpgradePricesTable, i);
		}
	}
}
