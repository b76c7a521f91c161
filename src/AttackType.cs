/*
 * Three attack kinds; COUNT is the loop bound for iterating over them.
 */
namespace At
{
  public enum AttackType : byte { 
    STONE = 0, 
    PAPER = 1, 
    SCISSORS = 2, 

    COUNT = 3 
  }
}
