/*
 * Pauses the game mode handed to OnOpen while the menu is open, unpauses it on close, and lets the
 * Quit button unpause and quit that level before closing.
 */
using Engine.Games.Action;
using Engine.Gui;

namespace ScaryGame
{
	public class CPauseMenu : CMenu
	{
		IGameMode mGameMode;

		public CPauseMenu(CLayerParams param)
			: base(param)
		{
			mGameMode = null;
		}

		protected override void OnOpen(object param)
		{
			// A parameter that is not an IGameMode leaves this null, so the menu opens without
			// pausing anything.
			mGameMode = param as IGameMode;

			if (mGameMode != null)
				mGameMode.PauseLevel(true);

			// Register button callbacks
			RegisterButtonCallback("Quit", OnQuit);

			base.OnOpen(null);
		}

		protected override void OnClose(bool closingAllLayers)
		{
			// Unregister button callbacks
			RegisterButtonCallback("Quit", null);

			if (mGameMode != null)
				mGameMode.PauseLevel(false);
			mGameMode = null;

			base.OnClose(closingAllLayers);
		}

		#region Button Callbacks

		private void OnQuit()
		{
			if (mGameMode != null)
			{
				mGameMode.PauseLevel(false);
				mGameMode.QuitLevel(false);
			}

			CloseThisLayer();
		}

		#endregion
	}
}
