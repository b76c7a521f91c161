/*
 * Named text color roles; Count, equal to 10, is the number of roles.
 */
namespace At
{
  public enum TextColor
  {
    Normal = 0,
    Grey,
    Disabled,

    TradeActive,
     TradeUnable,
     CardNumber,
     Ruler,
     AcceptedQuest,
     AcceptedQuestGrey,

    TutorialTextColor,

     Count
  }
}
