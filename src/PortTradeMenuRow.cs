/*
 * The per-row state of the port trade menu: amounts, paid price and permissions.
 */
namespace At
{
  public class PortTradeMenuRow
  {
    public int sell;
    public int buy;

    public int state;
    public float paid_price;
    
    public bool can_sell;
    public bool can_buy;
  }
}
