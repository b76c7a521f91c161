using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
		// Feeds the script; a line "#do" (a comment to the game) first runs the next hook.
		class HookedInput : StringReader
		{
			public Queue<Action<AtGame>> hooks;
			public HookedInput(string s, Action<AtGame>[] h) : base(s) { hooks = new Queue<Action<AtGame>>(h); }
			public override string ReadLine()
			{
				string l = base.ReadLine();
				if (l == "#do")
					hooks.Dequeue()(AtGame.Instance);
				return l;
			}
		}

		// Play with hooks on the running match, each at its "#do" line, between two frames.
		public static string PlayHooked(string script, params Action<Match>[] hooks)
		{
			return Play(script, false, null, hooks.Select(h => (Action<AtGame>)(g => h(g.match))).ToArray());
		}

		public static string Play(string script, bool paid = false, Action<AtGame> after = null, params Action<AtGame>[] hooks)
		{
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			TextReader old_in = Console.In;
			TextWriter old_out = Console.Out;
			StringWriter output = new StringWriter();
			HookedInput input = new HookedInput(script, hooks);
			Console.SetIn(input);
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
			Assert.Empty(input.hooks);
			return output.ToString();
		}

		// Runs the built program in its own process, fed the script; returns its exit code.
		public static int RunProgram(string script, out string log)
		{
			ProcessStartInfo psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "At.dll"));
			psi.WorkingDirectory = AppContext.BaseDirectory;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			using (Process p = Process.Start(psi))
			{
				p.StandardInput.Write(script);
				p.StandardInput.Close();
				log = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		// Runs body on a loaded game in a new match on an empty w x h map with the given ports.
		public static void InMatch(int w, int h, Action<AtGame, Match> body, params Port[] ports)
		{
			Play("wait 10\n", after: g =>
			{
				Map map = new Map { Width = w, Height = h };
				map.Ports.AddRange(ports);
				Match m = new Match();
				m.MapInit(g, map);
				g.match = m;
				body(g, m);
			});
		}

		// The name of the control mode the game was in when it stopped.
		public static string Mode(AtGame game)
		{
			FieldInfo f = typeof(AtGame).GetField("current_control_mode", BindingFlags.NonPublic | BindingFlags.Instance);
			return ((ControlMode)f.GetValue(game)).Name;
		}

		// Asserts the parts stand in the log in this order.
		public static void InOrder(string log, params string[] parts)
		{
			int i = 0;
			foreach (string p in parts)
			{
				i = log.IndexOf(p, i);
				Assert.True(i >= 0, p);
			}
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
