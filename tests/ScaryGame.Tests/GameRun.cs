using System;
using System.Collections.Generic;
using System.IO;
using Engine;
using Engine.Graphics;
using Engine.Logic.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScaryGame.Tests
{
	/// <summary>
	/// Runs the program as it starts, with typed input and its printed output; a hook runs test
	/// code when the host reads its marker line (a comment line, which the host skips).
	/// </summary>
	internal static class GameRun
	{
		public const string StartDemo = "key Enter\nkey Enter\n";

		public static CLocalCharacter Player { get { return World.GetEntityAs<CLocalCharacter>(1); } }

		public static IFirstPersonShooterCamera Camera { get { return CameraManager.GetCamera<IFirstPersonShooterCamera>("FirstPerson"); } }

		/// <summary>A hook that places the player, looking along the given heading in degrees (0 is +Z).</summary>
		public static (string, Action) Place(string marker, float x, float z, float heading = 0.0f)
		{
			return (marker, () => { Player.Position = new TVector3(x, 0, z); Camera.LookHorizontal(new TAngle(heading, TAngle.EUnits.Degrees), false); });
		}

		public static string SaveFolder { get { return Path.Combine(AppContext.BaseDirectory, "Saves"); } }

		public static void ClearSaves()
		{
			if (Directory.Exists(SaveFolder))
			{
				Directory.Delete(SaveFolder, true);
			}
		}

		/// <summary>Asserts that the parts stand in the output in this order.</summary>
		public static void InOrder(string output, params string[] parts)
		{
			int at = 0;
			foreach (string part in parts)
			{
				int found = output.IndexOf(part, at, StringComparison.Ordinal);
				Assert.True(found >= 0, "Not found in order: " + part + "\n--- after ---\n" + output.Substring(at));
				at = found + part.Length;
			}
		}

		public static string Run(string input, params (string Marker, Action Action)[] hooks)
		{
			TextReader oldIn = Console.In;
			TextWriter oldOut = Console.Out;
			StringWriter output = new StringWriter();
			try
			{
				Console.SetIn(new HookReader(input, hooks));
				Console.SetOut(output);
				typeof(CMainMenu).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
			}
			finally
			{
				Console.SetIn(oldIn);
				Console.SetOut(oldOut);
			}
			return output.ToString();
		}

		private class HookReader : TextReader
		{
			private readonly Queue<string> mLines;
			private readonly (string Marker, Action Action)[] mHooks;

			public HookReader(string input, (string, Action)[] hooks)
			{
				mLines = new Queue<string>(input.Split('\n'));
				mHooks = hooks;
			}

			public override string ReadLine()
			{
				if (mLines.Count == 0)
				{
					return null;
				}
				string line = mLines.Dequeue().Trim();
				foreach ((string marker, Action action) in mHooks)
				{
					if (line == marker)
					{
						action();
					}
				}
				return line;
			}
		}
	}
}
