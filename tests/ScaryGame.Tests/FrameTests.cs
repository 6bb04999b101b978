/*
 * Drives the whole program through GameRun with typed input and checks its printed output: menu
 * navigation, including an unknown line, and a start-up crash when the parameters file is missing.
 */
using System;
using System.IO;
using Xunit;

namespace ScaryGame.Tests
{
	public class FrameTests
	{
		[Fact]
		public void StartOpensMainMenuAndTypedInputMovesBetweenLayers()
		{
			// "foo" is no command, so the host reports it and goes on.
			string output = GameRun.Run("key Down\nkey Enter\npad B\nfoo\nkey Up\npad A\nkey Escape\n");

			Assert.StartsWith("open MainMenu\n", output);
			Assert.Contains("MainMenu.Unlock \"Unlock Full Game\"\nMainMenu focus SinglePlayer\n", output);
			Assert.Contains("MainMenu focus Options\nopen OptionsScreen\n", output);
			Assert.Contains("close OptionsScreen\nunknown input: foo\nMainMenu focus SinglePlayer\nopen SinglePlayerMenu\n", output);
			// Back leaves the start layer open; the end of input closes it.
			Assert.EndsWith("close SinglePlayerMenu\nclose MainMenu\n", output);
		}

		[Fact]
		public void MissingContentReachesTheCrashScreen()
		{
			string file = Path.Combine(AppContext.BaseDirectory, "Content", "GameParams.xml");
			// The file is moved rather than deleted so that the finally block can restore it for
			// the tests that run after.
			File.Move(file, file + ".hidden");
			try
			{
				string output = GameRun.Run("key Enter\n");

				Assert.Contains("crash (player One): System.IO.FileNotFoundException: ", output);
				Assert.DoesNotContain("open MainMenu", output);
			}
			finally
			{
				File.Move(file + ".hidden", file);
			}
		}
	}
}
