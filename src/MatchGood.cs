/*
 * Three tradeable goods; Count bounds loops over them, as in ComputeWealth.
 */
namespace At
{
  public enum MatchGood : int
  {
    Tea = 0,
    Spice = 1,
    Fruit = 2,

    Count = 3
  }
}
