using System;
using System.IO;
using System.Reflection;
using At;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace At.Tests
{
	/// <summary>
	/// Runs the game as Program.Main does, fed by a stand-in input script; returns what it printed.
	/// </summary>
	public static class GameRun
	{
		public static string Play(string script, bool paid = false, Action<AtGame> after = null)
		{
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			TextReader old_in = Console.In;
			TextWriter old_out = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetIn(new StringReader(script));
			Console.SetOut(output);
			Guide.SimulateTrialMode = !paid;
			try
			{
				using (AtGame game = new AtGame())
				{
					game.Run();
					if (after != null)
						after(game);
				}
			}
			finally
			{
				Console.SetIn(old_in);
				Console.SetOut(old_out);
				Guide.SimulateTrialMode = true;
			}
			return output.ToString();
		}

		// The name of the control mode the game was in when it stopped.
		public static string Mode(AtGame game)
		{
			FieldInfo f = typeof(AtGame).GetField("current_control_mode", BindingFlags.NonPublic | BindingFlags.Instance);
			return ((ControlMode)f.GetValue(game)).Name;
		}

		// Counts the occurrences of s in the output.
		public static int Count(string output, string s)
		{
			int n = 0;
			for (int i = output.IndexOf(s); i >= 0; i = output.IndexOf(s, i + s.Length))
				n++;
			return n;
		}
	}
}
