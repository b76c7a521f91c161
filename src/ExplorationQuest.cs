/*
 * Runs a quest that is won by sailing a ship onto a target port. The constructor sets the level
 * from the Manhattan distance between the port offering the quest and the target port, and the
 * level then sets the accept window, the finish window and the reward. After the base Quest
 * update, Update checks the ship of each player who accepted and, once one is on the port tile,
 * marks the quest finished and reports the win.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace At
{
    public class ExplorationQuest : Quest
    {
        Port TargetPort;
        string DescTextId;

        /// <summary>
        /// Manhattan distance in tiles: for a port at (10, 4) and a ship at (7, 8) it is 3 + 4 = 7,
        /// and it is zero only when the ship is on the port tile.
        /// </summary>
        public int GetDistanceToTargetPort(int x, int y)
        {
            return Math.Abs(TargetPort.X - x) + Math.Abs(TargetPort.Y - y);
        }

        public ExplorationQuest(Match m, Port port, Port quest_port):base(m, 1, 0, 0)
        {
            TargetPort = port;

            // Integer division, then clamped to 1..6: with 10 per level, distance 35 gives 3,
            // distance 5 gives 0 and becomes 1, and distance 100 gives 10 and becomes 6.
            Level = GetDistanceToTargetPort(quest_port.X, quest_port.Y) / Global.Settings.QuestExplorationLevelPerDistance;
            Level = Math.Min(Level, 6);
            Level = Math.Max(Level, 1);

            // Higher levels get shorter windows, and the cast drops any fraction: for example, 20
            // - 3 * 2 = 14 turns to accept.
            int turns_to_accept = (int)(Global.Settings.QuestExplorationTurnsToAccept - Level * Global.Settings.QuestExplorationTurnsToAcceptDecreasePerLevel);
            int turns_to_finish = (int)(Global.Settings.QuestExplorationTurnsToFinish - Level * Global.Settings.QuestExplorationTurnsToFinishDecreasePerLevel);

            // These replace the zero turn values passed to the base constructor.
            ExpireTurn = CreateTurn + turns_to_accept;
            TurnsToFinish = turns_to_finish;

            DescTextId = "QuestExploreDesc" + m.Rnd.Next(8);
        }

        public override string GetTypeTextId()
        {
            return "QuestExplore";
        }

        public override string GetDestination()
        {
            return TargetPort.Name;
        }

        public override string GetDescription()
        {
            return String.Format(Match.Game.GetText(DescTextId), TargetPort.Name);
        }

        public override int ComputeQuestReward()
        {
            return Level * Global.Settings.QuestExplorationRewardPerLevel;
        }

        public override void Update()
        {
            base.Update();
            Player winner = null;
            if (CurState != State.Finished)
            {
                // If several accepted ships are on the port, the last one in Accepted becomes the
                // winner.
                foreach (var q in Accepted)
                {
                    Player ap = Match.GetPlayerById(q.PlayerId);
                    int d = GetDistanceToTargetPort(ap.ShipX, ap.ShipY);
                    if (d == 0)
                    {
                        winner = ap;
                    }
                }
            }
            
            if (winner != null)
            {
                CurState = State.Finished;
                int reward = ComputeQuestReward();
                foreach (var q in Accepted)
                {
                    HumanPlayer p = Match.GetPlayerById(q.PlayerId) as HumanPlayer;
                    if (p == winner)
                    {
                        Match.WinCondition.QuestFinished(p, null);
                        Match.SignalCommand(new CommandExploreQuestFinished(p.Id, TargetPort.X, TargetPort.Y, reward)); 
                    }
                }
            }
        }
    }
}
