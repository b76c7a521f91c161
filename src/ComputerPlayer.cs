namespace At
{
	/// <summary>
	/// A ship played by the computer through the same commands as a human's input.
	/// </summary>
	public class ComputerPlayer : HumanPlayer
	{
		public int TopLevelGoal;
		public int PendingExplore;
		public int ControlFrameNoInit;
	}
}
