/*
 * Gives each gamepad button its own character from the Unicode private use area, U+F000 to U+F018
 * in steady order, and keeps a parallel array of short lowercase names in that same order, so the
 * name for a button character sits at index code point minus 0xF000.
 */
namespace At
{
	/// <summary>
	/// Id's of buttons registred THIS character
	/// </summary>
	class ButtonStrings
	{
		/// <summary>
		/// Each constant is one code point above the one before it; inserting or reordering one
		/// shifts the matching index of every later entry in ReadableStrings.
		/// </summary>
		public const string A = "\uF000";
		public const string B = "\uF001";
		public const string X = "\uF002";
		public const string Y = "\uF003";
		public const string Start = "\uF004";
		public const string Back = "\uF005";
		public const string DPadDown = "\uF006";
		public const string DPadLeft = "\uF007";
		public const string DPadRight = "\uF008";
		public const string DPadUp = "\uF009";
		public const string LeftShoulder = "\uF00A";
		public const string LeftStick = "\uF00B";
		public const string LeftThumbstickDown = "\uF00C";
		public const string LeftThumbstickLeft = "\uF00D";
		public const string LeftThumbstickRight = "\uF00E";
		public const string LeftThumbstickUp = "\uF00F";
		public const string BigButton = "\uF010";
		public const string LeftTrigger = "\uF011";
		public const string RightShoulder = "\uF012";
		public const string RightStick = "\uF013";
		public const string RightThumbstickDown = "\uF014";
		public const string RightThumbstickLeft = "\uF015";
		public const string RightThumbstickRight = "\uF016";
		public const string RightThumbstickUp = "\uF017";
		public const string RightTrigger = "\uF018";

        /// <summary>
        /// Holds 25 names, one per constant above and in the same order; for example DPadUp is
        /// U+F009, so its name "dpup" sits at index 9.
        /// </summary>
        public static string[] ReadableStrings = new string[]
        {
            "a",
            "b",
            "x",
            "y",
            "start",
            "back",
            "dpdown",
            "dpleft",
            "dpright",
            "dpup",
            "lb",
            "ls",
            "ltdown",
            "ltleft",
            "ltright",
            "ltup",
            "bb",
            "lt",
            "rb",
            "rs",
            "rtdown",
            "rtleft",
            "rtright",
            "rtup",
            "rt"
        };
	}
}
