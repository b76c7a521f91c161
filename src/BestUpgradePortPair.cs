namespace At
{
  public class BestUpgradePortPair
  {
    // 0 = no upgrade possible, value = Value * 100 / tile
    public int PricePerTile = 0;
    public Port BestPathPortA;
    public Port BestPathPortB;
    
    // the buy goods required to place the 2nd tile
    public int BestPathBuyGoodA;
    public int BestPathBuyGoodB;

    public BestUpgradePortPair(int price, Port pa, Port pb, int ga, int gb)
    {
      PricePerTile = price;
      BestPathPortA = pa;
      BestPathPortB = pb;
      BestPathBuyGoodA = ga;
      BestPathBuyGoodB = gb;
    }
  }
}
