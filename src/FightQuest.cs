/*
 * Runs a quest to kill one monster, identified by player id, near a target port. OnKill reacts
 * only to the target's death. If the killer had accepted the quest, it stores the winner and the
 * reward computed at that moment and marks the quest accomplished. Otherwise it ends the quest
 * with no winner. Either way, every other accepting player gets the quest added to their failed
 * list. The next Update turns Accomplished into Finished and reports the win once.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace At
{
    public class FightQuest : Quest
    {
        uint TargetId;
        Port TargetPort;
        Player Winner;
        int WinnerReward;
        string TargetMonsterName;
        int TargetMonsterLevel;
        public override int ComputeQuestReward()
        {
            // A fixed base plus a per-level amount: base 100 and 50 per level give 250 at level 3.
            return Global.Settings.QuestMonsterRewardBase + Level * Global.Settings.QuestMonsterRewardPerLevel;
        }
        public FightQuest(Match m, int level, Port target_port, int turns_to_accept, int turns_to_finish, uint target_id):base(m, level, turns_to_accept, turns_to_finish)
        {
            TargetId = target_id;
            Monster tp = Match.GetPlayerById(TargetId) as Monster;
            TargetPort = target_port;

            Winner = null;
            WinnerReward = 0;

            // The name and display level are copied at creation, and the description reads these
            // copies rather than the monster.
            TargetMonsterName = tp.Name;
            TargetMonsterLevel = tp.DisplayLevel;
        }
        public override string GetDestination()
        {
            return TargetPort.Name;
        }
        public override string GetTypeTextId()
        {
            return "QuestFight";
        }
        public override string GetDescription()
        {
            return String.Format(Match.Game.GetText("QuestFightDesc"), TargetMonsterName, TargetMonsterLevel, TargetPort.Name);
        }
        public override void OnKill(Player winner, Player looser)
        {
            if (looser.Id == TargetId)
            {
                // Only a killer who had accepted the quest can win it.
                PlayerQuest pq = Accepted.Find(q => q.PlayerId == winner.Id);
                if (pq != null)
                {
                    Winner = winner;
                    WinnerReward = ComputeQuestReward();
                    CurState = State.Accomplished;

                    // Update failed quests
                    foreach (var q in Accepted)
                    {
                        if (q.PlayerId != Winner.Id)
                        {
                            HumanPlayer p = Match.GetPlayerById(q.PlayerId) as HumanPlayer;
                            p.FailedQuests.Add(this);
                        }
                    }
                }
                else
                {
                    Winner = null;
                    WinnerReward = 0;
                    // Set straight to Finished, so Update sends no finish command.
                    CurState = State.Finished;

                    foreach (var q in Accepted)
                    {
                        HumanPlayer p = Match.GetPlayerById(q.PlayerId) as HumanPlayer;
                        p.FailedQuests.Add(this);
                    }
                }
            }
        }
        public virtual void RewardWinner()
        {
            // Adds the reward fixed at kill time, so OnKill must have set Winner first.
            Winner.Money += WinnerReward;
        }
        public override void Update()
        {
            base.Update();
            if (CurState == State.Accomplished)
            {
                // Set to Finished before reporting, so later updates do not report the same win
                // again.
                CurState = State.Finished;
                Match.WinCondition.QuestFinished(Match.GetPlayerById(Winner.Id), null);
                Match.SignalCommand(new CommandFightQuestFinished(Winner.Id, TargetPort.X, TargetPort.Y, WinnerReward));
            }
        }
    }
}
