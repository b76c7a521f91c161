using System;

namespace At
{
	/// <summary>
	/// Debug log on standard output; callers end their own lines.
	/// </summary>
	public static class Log
	{
		public static void Out(string s)
		{
			Console.Write(s);
		}

		public static void Out(string format, params object[] args)
		{
			Console.Write(string.Format(format, args));
		}
	}
}
