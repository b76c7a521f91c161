using System;
using System.Collections.Generic;

namespace At
{
	/// <summary>
	/// A card fight between an attacker and a victim, round by round until one side has no attacks left.
	/// </summary>
	public class Combat
	{
		public enum State : byte
		{
			None,
			PlayerInput,
			Fight,
			FightAnimation,
			WaitAfterFight,
			FightFinished,
		}

		public enum FightResult : byte
		{
			AttackerWon,
			VictimWon,
		}

		public Match match;
		public Player attacker;
		public Player victim;
		public State state;
		public double state_change_t;

		public List<Attack> attacker_attacks_left;
		public List<Attack> victim_attacks_left;
		public int attacker_chosen_attack = -1;
		public int victim_chosen_attack = -1;
		public bool simultaneous_input;
		public bool attacker_input = true;

		public Attack last_attacker_attack;
		public Attack last_victim_attack;
		public FightResult last_fight_result;

		public List<Attack> draw_attacker_attacks_left;
		public List<Attack> draw_victim_attacks_left;
		public Attack draw_attacker_chosen_attack;
		public Attack draw_victim_chosen_attack;
		public int draw_attacker_chosen_attack_index = -1;
		public int draw_victim_chosen_attack_index = -1;

		public bool sounds_played;
		public double last_fight_start;
		public double last_player_input_start;

		public Combat(Match m, Player attacker, Player victim)
		{
			match = m;
			this.attacker = attacker;
			this.victim = victim;
			attacker_attacks_left = attacker.GetAttacks();
			victim_attacks_left = victim.GetAttacks();
			last_attacker_attack = new Attack();
			last_victim_attack = new Attack();
			last_player_input_start = m.t;
			ChangeState(State.PlayerInput);
		}

		public bool Silent
		{
			get { return !Match.IsHumanPlayer(attacker) && !Match.IsHumanPlayer(victim); }
		}

		public void ChangeState(State s)
		{
			state = s;
			state_change_t = match.t;
		}

		public void ClearDrawAttacks()
		{
			draw_attacker_attacks_left = null;
			draw_victim_attacks_left = null;
			draw_attacker_chosen_attack = null;
			draw_victim_chosen_attack = null;
			draw_attacker_chosen_attack_index = -1;
			draw_victim_chosen_attack_index = -1;
		}

		// Copies of the lists and chosen cards as they were before the round, for the fight animation.
		public void SetDrawAttacks()
		{
			draw_attacker_attacks_left = new List<Attack>(attacker_attacks_left);
			draw_victim_attacks_left = new List<Attack>(victim_attacks_left);
			draw_attacker_chosen_attack_index = attacker_chosen_attack;
			draw_victim_chosen_attack_index = victim_chosen_attack;
			draw_attacker_chosen_attack = attacker_attacks_left[attacker_chosen_attack];
			draw_victim_chosen_attack = victim_attacks_left[victim_chosen_attack];
		}

		// Bonus of a card of type a against one of type b: stone beats scissors, scissors beat paper,
		// paper beats stone.
		public static int GetBonus(AttackType a, AttackType b)
		{
			return (int)b == ((int)a + 2) % (int)AttackType.COUNT ? 2 : 0;
		}

		// The round is won at random, with the chance Player.GetWinProbability gives from levels and bonus.
		public FightResult FightCompute()
		{
			float p = Player.GetWinProbability(attacker_attacks_left[attacker_chosen_attack], victim_attacks_left[victim_chosen_attack]);
			return match.Rnd.NextDouble() < p ? FightResult.AttackerWon : FightResult.VictimWon;
		}

		// The loser of the round loses the card it played.
		public void Fight(FightResult res, int attacker_attack, int victim_attack)
		{
			last_fight_result = res;
			last_attacker_attack = attacker_attacks_left[attacker_attack];
			last_victim_attack = victim_attacks_left[victim_attack];
			if (res == FightResult.AttackerWon)
				victim_attacks_left.RemoveAt(victim_attack);
			else
				attacker_attacks_left.RemoveAt(attacker_attack);
		}
	}
}
