/*
 * Configures the base scoreboard layer with a scrolling delay, column formats and a description
 * label. It maps accept to the next board, X to the previous one and Y to toggling local and
 * global. Its overrides show or hide the arrow and title windows the base asks for.
 */
#region using directives

using Engine;
using Engine.Games;
using Engine.Gui;
using Engine.Input;

#endregion using directives

namespace ScaryGame {
	public class CScoreBoardScreen : CScoreBoardLayer {
		public CScoreBoardScreen(CLayerParams param) : base(param) {
			ScrollingDelay = TTime.FromMilliseconds(70);
			// The rank is right-aligned in 3 characters, the name left-aligned in 16, and the
			// score right-aligned in 9. Times are left unpadded.
			ScoreDisplayFormat = "{0,3}   {1,-16}   {2,9}";
			TimeDisplayFormat  = "{0,3}   {1,-16}   {2}";
			ScoreBoardDescriptionLabel = "Description";
		}

		protected override void OnOpen(object param) {
			base.OnOpen(param);
		}

		protected override void OnClose(bool closingAllLayers) {
			base.OnClose(closingAllLayers);
			// Forces a full garbage collection every time the screen closes.
			System.GC.Collect();
		}

		public override void Update(TTime elapsed) {
			base.Update(elapsed);
		}

		protected override void OnAccept(TAction action, EControllerId controllerId) {
			base.OnAccept(action, controllerId);
			ShowNextScoreBoard();
		}

		protected override void OnXButtonPressed(TAction action, EControllerId controllerId) {
			base.OnXButtonPressed(action, controllerId);
			ShowPreviousScoreBoard();
		}

		protected override void OnYButtonPressed(TAction action, EControllerId controllerId) {
			base.OnYButtonPressed(action, controllerId);
			ToggleLocalGlobal();
		}

		protected override void ShowUpArrow(bool show) {
			HideWindow("UpArrow", !show);
		}

		protected override void ShowDownArrow(bool show) {
			HideWindow("DownArrow", !show);
		}

		protected override void UpdateTitle(bool showingGlobal) {
			// Within each pair, exactly one window is visible.
			HideWindow("GlobalTitle", !showingGlobal);
			HideWindow("LocalTitle", showingGlobal);
			HideWindow("ToggleLocal", !showingGlobal);
			HideWindow("ToggleGlobal", showingGlobal);
		}
	}
}
