using System.Text.RegularExpressions;
using Engine;
using Engine.Logic.API;
using Xunit;

namespace ScaryGame.Tests
{
	public class LevelTests
	{
		private const string kStartDemo = "key Enter\nkey Enter\n";

		private static CLocalCharacter Player { get { return World.GetEntityAs<CLocalCharacter>(1); } }

		private static (string, System.Action) Place(string marker, float x, float z)
		{
			return (marker, () => Player.Position = new TVector3(x, 0, z));
		}

		[Fact]
		public void DemoStartsTheMediumLevelOnASpawnPointFacingTheCentre()
		{
			string output = GameRun.Run(kStartDemo + "wait 0.1\n");

			Assert.Contains("open SinglePlayerGameMode\nopen LoadingScreen\nopen BlackScreen\nLoadingScreen.Description \"Demo\"\nlevel Medium Loading\n", output);
			Assert.Contains("close LoadingScreen\nclose BlackScreen\nlevel Medium Playing\nPlayerDisplay.Message: \"  Find the 3 Bibles\"\nPlayerDisplay.Message shown\nsound LevelIntro\n", output);
			Match spawn = Regex.Match(output, @"Player at \((-?[\d.]+), 0.00, (-?[\d.]+)\) heading (-?\d+)");
			Assert.Contains(spawn.Groups[1].Value + " " + spawn.Groups[2].Value, new[] { "0.00 -12.00", "-12.00 -4.00", "12.00 -4.00", "-8.00 -12.00", "8.00 -12.00" });
			double toCentre = System.Math.Atan2(-float.Parse(spawn.Groups[1].Value), -float.Parse(spawn.Groups[2].Value)) * 180 / System.Math.PI;
			Assert.Equal(System.Math.Round(toCentre), double.Parse(spawn.Groups[3].Value));
		}

		[Fact]
		public void FindingEveryBibleCompletesTheLevelWithResultsAndScores()
		{
			GameRun.ClearSaves();
			string output = GameRun.Run(kStartDemo + "#1\nwait 0.1\n#2\nwait 0.1\n#2\nwait 0.1\n#3\nwait 5\nkey Enter\nkey Enter\nwait 0.1\nkey Escape\nkey Down\nkey Down\nkey Enter\nkey Enter\n",
				Place("#1", 0, 0), Place("#2", -10, 5), Place("#3", 10, 5));

			Assert.Contains("PlayerDisplay.Message: \"  2 Bibles left to find\"\nsound Bible\n", output);
			Assert.Contains("PlayerDisplay.Message: \"    One Bible left to find\"\nsound Bible\n", output);
			// The Bible already found counts once.
			Assert.Single(Regex.Matches(output, "One Bible left"));
			GameRun.InOrder(output, "sound Bible\nlevel Medium Finishing\n", "open BlackScreen\n", "level Medium Results\n");
			Assert.Contains("level Medium Results\nprofile Player saved\nopen LevelResultsDialog\nopen Epilogue\n", output);
			Assert.Contains("LevelResultsDialog.LevelCompleted \"Level completed\"\nLevelResultsDialog.GameOver hidden\nLevelResultsDialog.Name1 \"Player\"\nLevelResultsDialog.Score1 \"Bibles found: 3 / 3\"\n", output);
			Assert.Contains("close Epilogue\nclose LevelResultsDialog\nclose PlayerDisplay\nclose SinglePlayerGameMode\nopen SinglePlayerMenu\n", output);
			Assert.Contains("close BlackScreen\n", output.Substring(output.IndexOf("open SinglePlayerMenu")));
			// The time goes to the Medium level's board (the second) of the score board screen.
			Assert.Matches("ScoreBoardScreen.Description: \"Medium: find 3 Bibles\"\nScoreBoardScreen.Row1: \"  1   Player             0:00\\.\\d\\d\\d\"", output);

			// The level reached is saved with the profile and loaded at the next start.
			GameRun.Run("");
			Assert.Equal(2, Engine.Input.API.ControllerManager.GetProfileData<CProfileData>(Engine.Input.EControllerId.One).LevelReached);
		}
	}
}
