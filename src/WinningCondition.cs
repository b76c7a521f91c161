/*
 * Decides when a match is won, through a base class of virtual hooks and a set of subclasses, one
 * per win rule. A GetWinnerId of uint.MaxValue means there is no winner yet; each subclass keeps
 * its own WinnerId and, apart from FinalMonsterWinningCondition, stops checking once it is set.
 * Update polls the match state, PlayerKill and QuestFinished react to events, Failed reports a
 * lost objective, and GetGameStartMessageText returns the rule's intro text. Three rules need
 * single_human_player and throw InvalidProgramException from their constructors without one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace At
{
  /// <summary>
  /// The default rule never produces a winner or a failure; subclasses override only the hooks they
  /// need.
  /// </summary>
  public class WinningCondition
  {
    protected Match Match;
    public bool IsTutorial;

    public WinningCondition(Match m)
    {
      this.IsTutorial = false;
      this.Match = m;
    }

    public virtual void Update()
    {
    }

    public virtual uint GetWinnerId()
    {
      return uint.MaxValue;
    }

    public virtual void PlayerKill(Player winner, Player looser)
    {
    }

    public virtual void QuestFinished(Player p, Quest q)
    {
    }

    public virtual string GetGameStartMessageText()
    {
      return "";
    }

    public virtual bool Failed()
    {
      return false;
    }
  }

  public class FinalMonsterWinningCondition : WinningCondition
  {
    private uint WinnerId;

    public FinalMonsterWinningCondition(Match m) : base(m)
    {
      WinnerId = uint.MaxValue;
    }

    public override void Update()
    {
    }

    public override uint GetWinnerId()
    {
      return WinnerId;
    }

    public override void PlayerKill(Player winner, Player looser)
    {
      // Only a kill of a player standing on the final monster's tile counts; each such kill
      // records its winner, so a later one replaces an earlier one.
      if(Match.FinalMonsterPosition != null && looser.ShipX == Match.FinalMonsterPosition.x && looser.ShipY == Match.FinalMonsterPosition.y)
      {
        WinnerId = winner.Id;
      }
    }

    public override string GetGameStartMessageText()
    {
      return Match.Game.GetText("WinConditionFinalMonster");
    }

    private static byte[] bit_count_tab = new byte[] { 0, 1, 1, 2, 1, 2, 2, 3 };
  }
    
  public class VisitAllPortsWinningCondition : WinningCondition
  {
    private uint WinnerId;
    /// <summary>
    /// One entry per map port, all false at construction; assigning through the indexer adds a port
    /// that was not in the map's list.
    /// </summary>
    private Dictionary<Port, bool> PortVisited;

    public VisitAllPortsWinningCondition(Match m) : base(m)
    {
      if (m.single_human_player == null)
      {
        throw new System.InvalidProgramException();
      }
      WinnerId = uint.MaxValue;

      PortVisited = new Dictionary<Port, bool>();
      foreach (var port in m.Map.Ports)
      {
        PortVisited[port] = false;
      }
    }

    public override void Update()
    {
      if(WinnerId != uint.MaxValue)
      {
        return;
      }

      // Progress is recorded only while the single human player is the current player and the
      // match is in the PlayerInPort state; it marks that player's CurrentPort as visited.
      Player p = Match.GetCurrentHumanPlayer();
      if (p == Match.single_human_player)
      {
        if (Match.state == Match.State.PlayerInPort)
        {
          PortVisited[Match.single_human_player.CurrentPort] = true;

          if(PortVisited.All(kp => kp.Value))
          {
            WinnerId = Match.single_human_player.Id;
          }
        }
      }
    }
    public override uint GetWinnerId()
    {
      return WinnerId;
    }

    public override string GetGameStartMessageText()
    {
      return Match.Game.GetText("WinConditionExplore");
    }
  }

  public class KillAllMonstersWinningCondition : WinningCondition
  {
    private uint WinnerId;

    public KillAllMonstersWinningCondition(Match m) : base(m)
    {
      if (m.single_human_player == null) { throw new System.InvalidProgramException(); }
      WinnerId = uint.MaxValue;
    }

    public override void Update()
    {
      if (WinnerId != uint.MaxValue)
      {
        return;
      }

      // Counts the entries in Match.Players whose value is a Monster; the human wins on the first
      // Update that sees none.
      int monsterCount = Match.Players.Count(kvp => { return kvp.Value is Monster; });

      if (monsterCount == 0)
      {
        WinnerId = Match.single_human_player.Id;
      }
    }
    public override uint GetWinnerId()
    {
      return WinnerId;
    }

    public override string GetGameStartMessageText()
    {
      return Match.Game.GetText("WinConditionKillAllMonsters");
    }
  }

  public class FinishQuestsWinningCondition : WinningCondition
  {
    private uint WinnerId;
    private int TargetQuestCount;
    private int QuestsFinished;
    private bool AllQuestsFailed;

    public FinishQuestsWinningCondition(Match m, int qc) : base(m)
    {
      if (m.single_human_player == null) { throw new System.InvalidProgramException(); }

      WinnerId = uint.MaxValue;
      TargetQuestCount = qc;
      QuestsFinished = 0;
      AllQuestsFailed = false;
    }

    public override bool Failed()
    {
      return AllQuestsFailed;
    }

    /// <summary>
    /// Quests finished by any other player are ignored.
    /// </summary>
    public override void QuestFinished(Player p, Quest q)
    {
      if(p != Match.single_human_player)
      {
        return;
      }
      QuestsFinished++;
    }

    public override void Update()
    {
      if (AllQuestsFailed) return;
      if (WinnerId != uint.MaxValue)
      {
        return;
      }
      
      // The target check runs before the failure check, so a call that reaches the target still
      // records the winner even when TotalQuests is also zero.
      if(QuestsFinished >= TargetQuestCount)
      {
        WinnerId = Match.single_human_player.Id;
      }

      // Once TotalQuests reaches zero the rule is marked failed, and every later Update returns at
      // once.
      if (Match.TotalQuests == 0)
      {
        AllQuestsFailed = true;
      }

    }

    public override uint GetWinnerId()
    {
      return WinnerId;
    }

    public override string GetGameStartMessageText()
    {
      return Match.Game.GetText("WinConditionFinishQuests");
    }
  }

  public class WealthWinnningCondition : WinningCondition
  {
    protected int TargetWealth;
    private uint WinnerId;

    public WealthWinnningCondition(Match m, int wealth) : base(m)
    {
      this.TargetWealth = wealth;
      WinnerId = uint.MaxValue;
    }

    public override void Update()
    {
      if (WinnerId == uint.MaxValue)
      {
        HumanPlayer wealthiest = null;
        int max_wealth = 0;
        // Only a strictly larger wealth replaces the leader, and the bar starts at 0, so ties keep
        // the earlier player and nobody with wealth 0 or less is chosen.
        foreach(HumanPlayer hp in new ValidHumanPlayers(this.Match))
        {
          int pw = WealthWinnningCondition.ComputeWealth(hp);
          if(pw > max_wealth)
          {
            wealthiest = hp;
            max_wealth = pw;
          }
        }

        if(wealthiest != null && max_wealth >= TargetWealth)
        {
          WinnerId = wealthiest.Id;
        }
      }
    }
    public override uint GetWinnerId()
    {
      return WinnerId;
    }

    /// <summary>
    /// Under the money rule this is money alone; otherwise it is money plus the price of every
    /// attack, speed and cargo upgrade above the starting values plus each good's GoodsPriceSum.
    /// E.g. an attack at level 3 adds GetAttackPrice(1) and GetAttackPrice(2).
    /// </summary>
    public static int ComputeWealth(HumanPlayer hp)
    {
      int wealth = hp.Money;
      if((hp.match.WinCondition is MoneyWinnningCondition))
      {
        return wealth;
      }

      for (AttackType att = AttackType.STONE; att < AttackType.COUNT; att++)
      {
        Attack a = hp.GetAttackByType(att);

        for (int i = 1; i < a.level; i++)
        {
          wealth += hp.GetAttackPrice(i);
        }
      }

      // Speed and cargo count only the steps above the Global.Settings starting values; e.g. a
      // base speed of 2 and a speed of 4 add GetSpeedPrice(2) and GetSpeedPrice(3).
      for (int i = Global.Settings.PlayerSpeed; i < hp.Speed; i++)
      {
        wealth += hp.GetSpeedPrice(i);
      }

      for (int i = Global.Settings.PlayerCargo; i < hp.Cargo; i++)
      {
        wealth += hp.GetCargoPrice(i);
      }

      for (int i = 0; i < (int)MatchGood.Count; i++)
      {
        wealth += hp.GoodsPriceSum[i];
      }

      return wealth;
    }

    public override string GetGameStartMessageText()
    {
      return string.Format(Match.Game.GetText("WinConditionWealth"), TargetWealth);
    }
  }

  public class MoneyWinnningCondition : WinningCondition
  {
    protected int TargetTurns;
    private uint WinnerId;
    public MoneyWinnningCondition(Match m, int turns) : base(m)
    {
      this.TargetTurns = turns;
      WinnerId = uint.MaxValue;
    }

    public override void Update()
    {
      // Decided once, on the first Update after Match.Turn passes TargetTurns; e.g. with 20 turns
      // that is when Turn reaches 21.
      if (Match.Turn > TargetTurns && WinnerId == uint.MaxValue)
      {
        int max_money = 0;
        uint richest_player_id = uint.MaxValue;
        foreach(HumanPlayer hp in new ValidHumanPlayers(this.Match))
        {
          // >= lets ties go to the later player in iteration order; if no valid human player has 0
          // money or more, WinnerId stays uint.MaxValue and the check repeats on the next Update.
          if(hp.Money >= max_money)
          {
            max_money = hp.Money;
            richest_player_id = hp.Id;
          }
        }

        WinnerId = richest_player_id;
      }
    }
    public override uint GetWinnerId()
    {
      return WinnerId;
    }

    public override string GetGameStartMessageText()
    {
      return string.Format(Match.Game.GetText("WinConditionMoney"), TargetTurns);
    }
  }
}
