using System;
using System.IO;
using Engine;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Logic.API;
using Xunit;

using static ScaryGame.Tests.GameRun;

namespace ScaryGame.Tests
{
	public class EnemyTests
	{
		private static CBotCharacter Demon { get { return World.GetEntityAs<CBotCharacter>(2); } }
		private static CGhost Ghost { get { return World.GetEntityAs<CGhost>(3); } }

		[Fact]
		public void DemonHidesUntilABibleIsFoundThenChasesAttacksAndKills()
		{
			ClearSaves();
			float eye = 0, roll = 0;
			string output = Run(StartDemo + "wait 1\n#centre\nwait 0.1\n#near\nwait 8\nwait 4\n#fallen\nkey Enter\n",
				Place("#centre", 0, 0, 0), Place("#near", -6, -13, -90), ("#fallen", () => { eye = Camera.Position.Y; roll = Camera.Rotation.Roll.Degrees; }));

			InOrder(output, "Demon at (0.00, -100.00, 0.00)\n", "sound Bible\n", "Demon plays Walk\n",
				"Demon plays Run\nsound DemonRoarLong at ", "Demon plays Attack\nmodel FlashLightModel hidden\n",
				// Each hit of the attack shows on the display (the Fire overlay and the red sky) and rumbles.
				"sound DemonRoarShort1 at ", "PlayerDisplay.Fire colour (1.00, 1.00, 1.00) alpha 0.35\nmodel Sky1 emissive (0.91, 0.40, 0.40)\nrumble left 1.00 for 200 ms\nsound DemonAttack at ",
				"PlayerDisplay.Fire texture gui\\textures\\fire\\fire02\n", "rumble left off\n",
				"PlayerDisplay.Fire colour (1.00, 1.00, 1.00) alpha 0.70\nmodel Sky1 emissive (0.85, 0.00, 0.00)\nrumble left 1.00 for 200 ms\nsound DemonAttack at ",
				"level Medium Finishing\n", "light FlashLight diffuse (0.72, 0.25, 0.25)\n", "level Medium Results\n",
				"LevelResultsDialog.LevelCompleted hidden\nLevelResultsDialog.GameOver \"Game over\"\nLevelResultsDialog.Name1 \"Player\"\nLevelResultsDialog.Score1 \"Bibles found: 1 / 3\"\n",
				"close LevelResultsDialog\n", "open SinglePlayerMenu\n");
			Assert.DoesNotContain("open Epilogue", output);
			// The camera fell 0.9 from its eye height of 1.6 and rolled to 55 degrees over the finishing seconds.
			Assert.InRange(eye, 0.65f, 0.75f);
			Assert.Equal(55.0f, roll, 1);
			// No score is submitted for a lost level.
			Assert.False(File.Exists(Path.Combine(SaveFolder, "Scores2_1.txt")));
		}
	
		[Fact]
		public void DemonThatLosesThePlayerSearchesWalksItsChaseBackAndPatrols()
		{
			string output = Run(StartDemo + "#centre\nwait 0.1\n#near\nwait 1\n#away\nwait 1\nwait 8\nwait 6\n",
				Place("#centre", 0, 0, 0), Place("#near", -5, -14, -90), Place("#away", 17, 17, 0));

			// It runs east after the player, searches where it lost it, walks west back to where the chase began, then patrols east again.
			InOrder(output, "Demon plays Run\n", "Demon plays Idle1\n", "Demon plays Walk\n", "sound DemonFootStep at (-13.", "sound DemonFootStep at (-12.");
			Assert.DoesNotContain("Demon plays Attack", output);
		}

		[Fact]
		public void DemonHitMissesAPlayerOutOfReach()
		{
			bool moved = false;
			float damage = -1;
			Action dodge = () =>
			{
				if (!moved && Demon.CurrentAnimationId == (int)EAnimationId.Attack)
				{
					moved = true;
					Player.Position = Player.Position + new TVector3(0, 0, 5);
				}
			};
			string input = StartDemo + "#centre\nwait 0.1\n#near\n" + string.Concat(System.Linq.Enumerable.Repeat("#dodge\nwait 0.1\n", 40)) + "#damage\n";
			string output = Run(input, Place("#centre", 0, 0, 0), Place("#near", -6, -13, -90), ("#dodge", dodge), ("#damage", () => damage = Player.Damage));

			Assert.True(moved);
			InOrder(output, "Demon plays Attack\n", "sound DemonAttack at ");
			Assert.Equal(0.0f, damage);
			Assert.DoesNotContain("rumble left 1.00", output);
		}

		[Fact]
		public void GhostAppearsBesideThePlayerRoarsWhenSeenAndAttacks()
		{
			TVector3 first = new TVector3();
			Action face = () =>
			{
				first = Ghost.Position;
				TVector3 toGhost = Ghost.Position - Player.Position;
				Camera.LookHorizontal(toGhost.AngleXZ, false);
			};
			string output = Run(StartDemo + "#centre\nwait 24\n#face\nwait 6\n",
				Place("#centre", 0, 0, 0), ("#face", face));

			// Beside the player (forward is +Z), on the floor, at the stalk distance for a third of the Bibles found.
			Assert.Equal(6.67f, Math.Abs(first.X), 2);
			Assert.Equal(0.0f, first.Y);
			Assert.Equal(0.0f, first.Z, 2);
			InOrder(output, "sound DemonRoarShort1 at ", "Ghost plays Attack\nmodel FlashLightModel hidden\n", "sound DemonRoarLong at ",
				"rumble left 1.00 for 200 ms\nsound DemonAttack at ");
		}

		[Fact]
		public void GhostTeleportsToTheFreeSideNearAWallAndHidesWhenNotSeen()
		{
			TVector3 early = new TVector3(), beside = new TVector3(), hidden = new TVector3(), again = new TVector3();
			string output = Run(StartDemo + "#bible\nwait 0.1\n#wall\n#early\nwait 24\n#beside\n#turn\nwait 0.5\n#hidden\nwait 23.5\n#again\n",
				Place("#bible", 0, 0, 0), Place("#wall", -17, 0, 0), ("#early", () => early = Ghost.Position), ("#beside", () => beside = Ghost.Position),
				Place("#turn", 17, 17, 0), ("#hidden", () => hidden = Ghost.Position), ("#again", () => again = Ghost.Position));

			// It stays hidden for the stalk delay (23.3 seconds for a third of the Bibles found), from the start and after each hiding.
			Assert.Equal(-100.0f, early.Y);
			Assert.Equal(-100.0f, hidden.Y);
			// The wall 3 units to the west blocks one side, so the ghost stands on the other.
			Assert.Equal(-10.33f, beside.X, 2);
			Assert.Equal(0.0f, beside.Z, 2);
			// Out of the player's sight it hides, and comes back beside the player where it stands now, west of it, as the east wall is near.
			Assert.Equal(10.33f, again.X, 2);
			Assert.Equal(17.0f, again.Z, 2);
		}
	}
}
