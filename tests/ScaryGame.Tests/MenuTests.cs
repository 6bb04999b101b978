/*
 * Drives the main, single player, options and score board menus by scripted input and checks their
 * logged state. The deny and buy hooks switch the active controller's purchase permission and the
 * purchase state partway through a run, so one script covers both the locked and the unlocked
 * menus. Options and score tests start from cleared saves and read the profile or score store to
 * confirm what was written.
 */
using Engine;
using Engine.Games.API;
using Engine.Input;
using Engine.Input.API;
using Xunit;

namespace ScaryGame.Tests
{
	public class MenuTests
	{
		/// <summary>
		/// Hook for the #deny marker: the first active controller is then refused purchases.
		/// </summary>
		private static (string, System.Action) Deny { get { return ("#deny", () => ((CController)ControllerManager.GetActiveController(0)).CanPurchase = false); } }

		/// <summary>
		/// Hook for the #buy marker: completes the purchase through the platform.
		/// </summary>
		private static (string, System.Action) Buy { get { return ("#buy", CPlatform.Purchase); } }

		/// <summary>
		/// Saved profile of controller One, read after runs to see what options were persisted.
		/// </summary>
		private static CProfileData Profile { get { return ControllerManager.GetProfileData<CProfileData>(EControllerId.One); } }

		[Fact]
		public void MainMenuUnlockOpensTheMarketplaceOrTheNoticeAndHidesOncePurchased()
		{
			// Up focuses Unlock; the first Enter reaches the marketplace, the second after #deny
			// shows the refusal notice, the third closes it, and after #buy Unlock hides and focus
			// moves to SinglePlayer.
			string output = GameRun.Run("key Up\nkey Enter\n#deny\nkey Enter\nkey Enter\n#buy\nkey Enter\n", Deny, Buy);

			GameRun.InOrder(output,
				"MainMenu.Unlock \"Unlock Full Game\"\n",
				"MainMenu focus Unlock\nmarketplace for One: not purchased\n",
				"open PurchaseNotAllowedDialog\n", "close PurchaseNotAllowedDialog\n",
				"MainMenu.Unlock hidden\nMainMenu focus SinglePlayer\nopen PurchaseConfirmationDialog\n", "close PurchaseConfirmationDialog\n");
		}

		[Fact]
		public void SinglePlayerMenuOffersTheDemoUntilPurchasedThenEachDifficulty()
		{
			// Before purchase only Demo is enabled; Y on Easy shows the full version hint and asks
			// to buy, while Y back on Demo does nothing; after #buy the difficulties are enabled
			// and Down, Down, Enter starts Hard.
			string output = GameRun.Run("key Enter\nkey Down\npad Y\n#deny\npad Y\nkey Escape\nkey Up\npad Y\n#buy\nkey Escape\nkey Down\nkey Down\nkey Enter\n", Deny, Buy);

			GameRun.InOrder(output,
				"SinglePlayerMenu.Demo \"Demo\"\nSinglePlayerMenu.Easy \"Easy\" disabled\nSinglePlayerMenu.Medium \"Medium\" disabled\nSinglePlayerMenu.Hard \"Hard\" disabled\nSinglePlayerMenu.FullVersion hidden\nSinglePlayerMenu focus Demo\n",
				"SinglePlayerMenu focus Easy\nSinglePlayerMenu.FullVersion shown\nmarketplace for One: not purchased\nopen PurchaseNotAllowedDialog\n", "close PurchaseNotAllowedDialog\n",
				"SinglePlayerMenu.FullVersion hidden\nSinglePlayerMenu focus Demo\n",
				"SinglePlayerMenu.Demo hidden\nSinglePlayerMenu.Demo disabled\nSinglePlayerMenu.Easy enabled\nSinglePlayerMenu.Medium enabled\nSinglePlayerMenu.Hard enabled\nSinglePlayerMenu focus Easy\nclose PurchaseConfirmationDialog\n",
				"SinglePlayerMenu focus Hard\nclose SinglePlayerMenu\nopen SinglePlayerGameMode\nopen LoadingScreen\nopen BlackScreen\nLoadingScreen.Description \"Hard: find 5 Bibles\"\nlevel Hard Loading\n");
			// Y on the Demo button buys nothing.
			Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "marketplace"));
			Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "open PurchaseNotAllowedDialog"));
		}

		[Fact]
		public void OptionsShowTheProfileWriteChangesAndSaveThemForTheNextStart()
		{
			GameRun.ClearSaves();
			// Opening and closing the options without a change must not save the profile.
			string unchanged = GameRun.Run("key Down\nkey Enter\nkey Escape\n");
			// Down moves through the rows, and Right or Left changes invert, both sensitivities
			// and rumble before Escape saves.
			string output = GameRun.Run("key Down\nkey Enter\nkey Down\nkey Down\nkey Right\nkey Down\nkey Right\nkey Down\nkey Left\nkey Down\nkey Left\nkey Escape\n");
			// The third run only opens options, showing what was loaded from the save.
			string next = GameRun.Run("key Down\nkey Enter\n");

			Assert.DoesNotContain("saved", unchanged);
			GameRun.InOrder(output,
				"OptionsScreen.InvertYAxis = No\nOptionsScreen.AimingSensitivityX = Medium\nOptionsScreen.AimingSensitivityY = Medium\nOptionsScreen.Rumble = On\n",
				"OptionsScreen.InvertYAxis = Yes\n", "OptionsScreen.AimingSensitivityX = High\n", "OptionsScreen.AimingSensitivityY = Low\n", "OptionsScreen.Rumble = Off\n",
				"close OptionsScreen\nprofile Player saved\n");
			// Volumes stay at 8 because the script never changed them.
			Assert.Contains("OptionsScreen.MusicVolume = 8\nOptionsScreen.SoundVolume = 8\nOptionsScreen.InvertYAxis = Yes\nOptionsScreen.AimingSensitivityX = High\nOptionsScreen.AimingSensitivityY = Low\nOptionsScreen.Rumble = Off\n", next);
			Assert.True(Profile.YAxisInverted);
			Assert.False(Profile.RumbleEnabled);
			Assert.Equal((int)EAimingSensitivity.High, Profile.AimingSensitivityX);
			Assert.Equal((int)EAimingSensitivity.Low, Profile.AimingSensitivityY);
		}

		[Fact]
		public void ScoreBoardsListEachLevelLocalOrGlobalAndScroll()
		{
			System.Action scores = () =>
			{
				// Seven Medium local scores, inserted worst first; i * 61000 ms gives Local1
				// 1:01.000 up to Local7 427000 ms = 7:07.000.
				for (int i = 7; i >= 1; --i)
				{
					ScoreBoardManager.InsertLocalScore((int)EGameMode.SinglePlayerMedium, 1, "Local" + i, i * 61000);
				}
				ScoreBoardManager.InsertGlobalScore((int)EGameMode.SinglePlayerMedium, 1, "Far", 42500);
			};
			GameRun.ClearSaves();
			// The second Enter moves from the Easy board to Medium; Down and Up scroll the five
			// visible rows, Y switches to global scores, X ends on the empty Easy board.
			string output = GameRun.Run("#scores\nkey Up\nkey Up\nkey Enter\nkey Enter\nkey Down\nkey Down\nkey Down\nkey Up\npad Y\npad X\nkey Escape\n", ("#scores", scores));

			// A sixth or seventh score becomes visible only by scrolling, with the up and down
			// arrows tracking whether rows lie beyond each end.
			GameRun.InOrder(output,
				"open ScoreBoardScreen\nScoreBoardScreen.LocalTitle \"Local Scores\"\nScoreBoardScreen.GlobalTitle hidden\nScoreBoardScreen.ToggleLocal hidden\nScoreBoardScreen.ToggleGlobal \"Y: global scores\"\nScoreBoardScreen.Description \"Easy: find 3 Bibles\"\nScoreBoardScreen.Row1 \"\"\n",
				"ScoreBoardScreen.Description: \"Medium: find 3 Bibles\"\nScoreBoardScreen.Row1: \"  1   Local1             1:01.000\"\n", "ScoreBoardScreen.Row5: \"  5   Local5             5:05.000\"\nScoreBoardScreen.DownArrow shown\n",
				"ScoreBoardScreen.Row5: \"  6   Local6             6:06.000\"\nScoreBoardScreen.UpArrow shown\n",
				"ScoreBoardScreen.Row5: \"  7   Local7             7:07.000\"\nScoreBoardScreen.DownArrow hidden\n",
				"ScoreBoardScreen.Row5: \"  6   Local6             6:06.000\"\nScoreBoardScreen.DownArrow shown\n",
				"ScoreBoardScreen.GlobalTitle shown\nScoreBoardScreen.LocalTitle hidden\nScoreBoardScreen.ToggleLocal shown\nScoreBoardScreen.ToggleGlobal hidden\nScoreBoardScreen.Row1: \"  1   Far                0:42.500\"\n",
				"ScoreBoardScreen.Description: \"Easy: find 3 Bibles\"\nScoreBoardScreen.Row1: \"\"\n", "close ScoreBoardScreen\n");
		}
	}
}
