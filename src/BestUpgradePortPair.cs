using System;
using System.Collections.Generic;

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

    // The best round trip for the ship among the ports: from the ship to A, buy there the good B
    // pays most more for, sell it in B, buy the good A pays most more for (-1 if none), sell it in
    // A; null when no trade pays.
    public static BestUpgradePortPair Find(HumanPlayer hp, List<Port> ports)
    {
      BestUpgradePortPair best = null;
      foreach (Port a in ports)
        foreach (Port b in ports)
        {
          int ga = BestGood(a, b), gb = BestGood(b, a);
          if (a == b || ga < 0)
            continue;
          int value = hp.Cargo * (Gain(a, b, ga) + Gain(b, a, gb));
          int tiles = Math.Max(1, hp.DistanceTo(a.X, a.Y) + 2 * hp.match.Map.Distance(a.X, a.Y, b.X, b.Y));
          if (best == null || value * 100 / tiles > best.PricePerTile)
            best = new BestUpgradePortPair(value * 100 / tiles, a, b, ga, gb);
        }
      return best;
    }

    static int Gain(Port from, Port to, int good)
    {
      return good < 0 ? 0 : to.StaticGoodsPrices[good] - from.StaticGoodsPrices[good];
    }

    // The good with the biggest gain from one port to the other, -1 if none gains.
    static int BestGood(Port from, Port to)
    {
      int best = -1;
      for (int g = 0; g < from.StaticGoodsPrices.Length; g++)
        if (Gain(from, to, g) > Math.Max(0, Gain(from, to, best)))
          best = g;
      return best;
    }
  }
}
