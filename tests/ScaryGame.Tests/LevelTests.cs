/*
 * Drives whole play sessions through GameRun.Run with a script of key, pad, mouse and wait lines,
 * and checks the text log it returns for level flow, movement, endurance, purchases and pausing.
 * Tuples passed after the script are keyed by the script's # markers and run at that point, for
 * example to move the player with Place or to read camera and light state. Some tests change the
 * saved profile, so ClearSaves runs before or after them to keep later runs independent.
 */
using System.Text.RegularExpressions;
using Engine;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Logic.API;
using Engine.Physics.API;
using Xunit;

using static ScaryGame.Tests.GameRun;

namespace ScaryGame.Tests
{
	public class LevelTests
	{
		[Fact]
		public void DemoStartsTheMediumLevelOnASpawnPointFacingTheCentre()
		{
			string output = Run(StartDemo + "wait 0.1\n");

			// The demo opens the game mode, loading screen and black screen, then loads Medium.
			Assert.Contains("open SinglePlayerGameMode\nopen LoadingScreen\nopen BlackScreen\nLoadingScreen.Description \"Demo\"\nlevel Medium Loading\n", output);
			Assert.Contains("close LoadingScreen\nclose BlackScreen\nlevel Medium Playing\nPlayerDisplay.Message: \"  Find the 3 Bibles\"\nPlayerDisplay.Message shown\nsound LevelIntro\n", output);
			// Captures the spawn x, z and integer heading from the first position line.
			Match spawn = Regex.Match(output, @"Player at \((-?[\d.]+), 0.00, (-?[\d.]+)\) heading (-?\d+)");
			Assert.Contains(spawn.Groups[1].Value + " " + spawn.Groups[2].Value, new[] { "0.00 -12.00", "-12.00 -4.00", "12.00 -4.00", "-8.00 -12.00", "8.00 -12.00" });
			// Heading toward the origin is atan2(-x, -z) in degrees, so heading 0 faces +z; spawn
			// (12, -4) gives atan2(-12, 4) = -71.57, which rounds to -72.
			double toCentre = System.Math.Atan2(-float.Parse(spawn.Groups[1].Value), -float.Parse(spawn.Groups[2].Value)) * 180 / System.Math.PI;
			Assert.Equal(System.Math.Round(toCentre), double.Parse(spawn.Groups[3].Value));
		}

		[Fact]
		public void FindingEveryBibleCompletesTheLevelWithResultsAndScores()
		{
			ClearSaves();
			// The player is placed on three Bible spots; #2 is visited twice so a repeat pickup
			// can be checked, and the keys afterwards dismiss the results and epilogue and reach
			// the score board from the menu.
			string output = Run(StartDemo + "#1\nwait 0.1\n#2\nwait 0.1\n#2\nwait 0.1\n#3\nwait 5\nkey Enter\nkey Enter\nwait 0.1\nkey Escape\nkey Down\nkey Down\nkey Enter\nkey Enter\n",
				Place("#1", 0, 0), Place("#2", -10, 5), Place("#3", 10, 5));

			Assert.Contains("PlayerDisplay.Message: \"  2 Bibles left to find\"\nsound Bible\n", output);
			Assert.Contains("PlayerDisplay.Message: \"    One Bible left to find\"\nsound Bible\n", output);
			// The Bible already found counts once.
			Assert.Single(Regex.Matches(output, "One Bible left"));
			InOrder(output, "sound Bible\nlevel Medium Finishing\n", "open BlackScreen\n", "level Medium Results\n");
			Assert.Contains("level Medium Results\nprofile Player saved\nopen LevelResultsDialog\nopen Epilogue\n", output);
			Assert.Contains("LevelResultsDialog.LevelCompleted \"Level completed\"\nLevelResultsDialog.GameOver hidden\nLevelResultsDialog.Name1 \"Player\"\nLevelResultsDialog.Score1 \"Bibles found: 3 / 3\"\n", output);
			Assert.Contains("close Epilogue\nclose LevelResultsDialog\nclose PlayerDisplay\nclose SinglePlayerGameMode\nopen SinglePlayerMenu\n", output);
			// The black screen closes only after the single player menu has opened.
			Assert.Contains("close BlackScreen\n", output.Substring(output.IndexOf("open SinglePlayerMenu")));
			// The time goes to the Medium level's board (the second) of the score board screen.
			Assert.Matches("ScoreBoardScreen.Description: \"Medium: find 3 Bibles\"\nScoreBoardScreen.Row1: \"  1   Player             0:00\\.\\d\\d\\d\"", output);

			// The level reached is saved with the profile and loaded at the next start.
			Run("");
			// A fresh run reloads the saved profile, and completing Medium leaves LevelReached at
			// 2.
			Assert.Equal(2, Engine.Input.API.ControllerManager.GetProfileData<CProfileData>(Engine.Input.EControllerId.One).LevelReached);
		}
	
		[Fact]
		public void PlayerWalksRunsLooksAndChangesCamera()
		{
			float lightY = 0, bob = 0;
			// #bob samples camera height after 0.2 s of walking; #light samples the flashlight's
			// forward Y while running; the mouse moves with the left button held turn the player
			// to heading -11, then look down; Tab switches to the free camera.
			string output = Run(StartDemo + "#north\nkey W down\nwait 0.2\n#bob\nwait 0.8\nkey Space down\nwait 1\n#light\nkey Space up\nkey W up\nwait 0.1\nmouse left down\nmouse 30 0\nmouse 0 30\nwait 0.1\n#look\nkey Tab\nkey W down\nwait 0.5\n",
				Place("#north", 0, -15), ("#bob", () => bob = Camera.Position.Y), ("#light", () => lightY = SceneManager.GetLight("FlashLight").Transform.Forward.Y),
				("#look", () => Assert.True(Camera.LookAtVector.Y < -0.05f)));

			// Walking covers 2 units a second, running 5.
			InOrder(output, "Player at (0.00, 0.00, -12.93) heading 0\n", "rumble right 0.15 for 0 ms\n",
				"Player at (0.00, 0.00, -7.87) heading 0\n", "rumble right off\n", "Player at (0.00, 0.00, -7.70) heading 0\n", "Player at (0.00, 0.00, -7.70) heading -11\n",
				"camera Free\n", "Player at (0.00, 0.00, -7.70) heading 0\n");
			// Footsteps are logged while walking.
			Assert.Contains("sound PlayerFootStep\n", output);
			// The camera bobs while walking; the flashlight points down while running.
			Assert.InRange(bob, 1.62f, 1.65f);
			Assert.InRange(lightY, -0.6f, -0.4f);
		}

		[Fact]
		public void InvertedYAxisLooksUpWhereTheMouseLooksDown()
		{
			float lookY = 0;
			// #invert runs before the demo starts, so the level loads with the inverted profile
			// setting.
			Run("#invert\n" + StartDemo + "mouse left down\nmouse 0 30\n#look\n",
				("#invert", () => ControllerManager.GetProfileData<CProfileData>(EControllerId.One).InvertYAxis = 1), ("#look", () => lookY = Camera.LookAtVector.Y));

			Assert.True(lookY > 0.05f);
		}

		[Fact]
		public void EnduranceDrainsWhileRunningAndComesBack()
		{
			// #run puts the player back at z = -19 after two seconds of running, so the last
			// second's distance is measured alone: -8.83 is 10.17 units in 2 s, then -14.16 is
			// only 4.84 units.
			string output = Run(StartDemo + "#north\nkey Space down\nkey W down\nwait 2\n#run\nwait 1\nkey W up\nkey Space up\nwait 5\n",
				Place("#north", 0, -19), Place("#run", 0, -19));

			// Heartbeat volumes in log order show how tired the player is.
			System.Collections.Generic.List<float> beats = new System.Collections.Generic.List<float>();
			foreach (Match m in Regex.Matches(output, @"sound HeartBeat volume ([\d.]+)"))
			{
				beats.Add(float.Parse(m.Groups[1].Value));
			}
			int peak = beats.IndexOf(System.Linq.Enumerable.Max(beats));
			// The loudest beat must have at least three beats before it and two after, so volume
			// rises while running and falls during the rest.
			Assert.True(peak > 2 && peak < beats.Count - 2);
			Assert.True(beats[0] < beats[peak] && beats[beats.Count - 1] < beats[peak]);
			// Full speed (5 a second) while endurance is above 0.5; in the third second it falls toward walking speed.
			InOrder(output, "Player at (0.00, 0.00, -8.83) heading 0\n", "Player at (0.00, 0.00, -14.16) heading 0\n");
		}

		[Fact]
		public void DemoSensorOffersThePurchaseAndAPurchaseOpensTheBarrier()
		{
			// Y at the sensor is pressed three times: with purchase allowed, after #deny, and
			// after Escape removes the hint; #barrier then walks into the barrier before and after
			// #buy.
			string output = Run(StartDemo + "#sensor\nwait 0.1\npad Y\n#deny\npad Y\nkey Escape\nwait 0.5\npad Y\n#barrier\nkey W down\nwait 1\nkey W up\n#buy\nkey Enter\nkey W down\nwait 1\n",
				Place("#sensor", 0, 8), Place("#barrier", 0, 9), ("#buy", CPlatform.Purchase),
				("#deny", () => ((CController)ControllerManager.GetActiveController(0)).CanPurchase = false));

			// Walking from z = 9 stops at 9.60 while the barrier stands and reaches 11.67 once
			// bought.
			InOrder(output, "PlayerDisplay.Purchase shown\n", "marketplace for One: not purchased\n", "open PurchaseNotAllowedDialog\n", "close PurchaseNotAllowedDialog\n", "PlayerDisplay.Purchase hidden\n",
				"Player at (0.00, 0.00, 9.60)", "open PurchaseConfirmationDialog\n", "close PurchaseConfirmationDialog\n", "Player at (0.00, 0.00, 11.67)");
			// Once the hint is gone, Y buys nothing.
			Assert.Single(Regex.Matches(output, "marketplace"));
			Assert.Single(Regex.Matches(output, "open PurchaseNotAllowedDialog"));
			Assert.Single(Regex.Matches(output, "Purchase shown"));
		}

		[Fact]
		public void PurchasedGameLoadsWithoutTheDemoBarrier()
		{
			bool blocked = true;
			// After buying from the main menu the keys start Medium directly; #ray casts 5 units
			// along +z from (0, 1, 8), where the demo barrier would be.
			string output = Run("#buy\nkey Enter\nkey Enter\nkey Down\nkey Enter\n#sensor\nwait 0.1\n#ray\n",
				("#buy", CPlatform.Purchase), Place("#sensor", 0, 8),
				("#ray", () => blocked = Simulator.CollisionDetector.RayIntersectsAnything(new TVector3(0, 1, 8), new TVector3(0, 0, 1), 5)));

			Assert.Contains("LoadingScreen.Description \"Medium: find 3 Bibles\"\nlevel Medium Loading\n", output);
			Assert.DoesNotContain("Purchase shown", output);
			Assert.False(blocked);
		}

		[Fact]
		public void PauseHoldsTheLevelAppliesOptionsOnResumeAndQuitReturnsToTheMenu()
		{
			// Options are opened from the pause menu and AimingSensitivityX is raised to High
			// before resuming; pad Start pauses again and Down, Enter quits.
			string output = Run(StartDemo + "#north\nkey Escape\nkey W down\nwait 1\nkey W up\nkey Enter\nkey Down\nkey Down\nkey Down\nkey Right\nkey Escape\nkey Escape\nmouse left down\nmouse 30 0\nwait 0.1\npad Start\nkey Down\nkey Enter\n",
				Place("#north", 0, -15));

			// Holding W while paused leaves the player at -15.00, and the same 30-unit mouse move
			// turns to -23 after the sensitivity change, against -11 at the default.
			InOrder(output, "open PauseMenu\n", "Player at (0.00, 0.00, -15.00) heading ", "open OptionsScreen\n", "OptionsScreen.AimingSensitivityX = High\n",
				"close OptionsScreen\nprofile Player saved\nclose PauseMenu\n", "Player at (0.00, 0.00, -15.00) heading -23\n",
				"open PauseMenu\n", "PauseMenu focus Quit\nclose PlayerDisplay\nclose SinglePlayerGameMode\nopen SinglePlayerMenu\n", "close PauseMenu\n");
			Assert.DoesNotContain("FootStep", output);
			// The raised sensitivity was saved to the profile, so it is cleared for later tests.
			ClearSaves();
		}
	}
}
