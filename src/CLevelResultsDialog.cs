/*
 * Shows the end-of-level results when opened with a CLevelResults object. A successful run also
 * opens the "Epilogue" layer. The LevelCompleted and GameOver windows are toggled so exactly one
 * of them shows. Each local-player slot then gets a name, score and time label, and slots beyond
 * the result entries are hidden.
 */
#region using directives

using Engine;
using Engine.Audio;
using Engine.Games.Action;
using Engine.Games.API;
using Engine.Gui;
using Engine.Gui.API;
using System.Text;

#endregion using directives

namespace ScaryGame {
	public class CLevelResultsDialog : CDialog {
		public CLevelResultsDialog(CLayerParams param) : base(param) {
		}

		protected override void OnOpen(object param) {
			// The base layer is opened with null; only this override reads the results argument.
			base.OnOpen(null);

			// A null argument or one of another type gives null here, so the dialog opens without
			// touching any label.
			CLevelResults results = param as CLevelResults;
			if (results != null) {
				if (results.ObjectiveAchieved) {
					LayerManager.OpenLayer("Epilogue", null);
				}

				ShowResults(results);
				PlaySounds(results);
			}
		}

		protected override void OnClose(bool closingAllLayers) {
			base.OnClose(closingAllLayers);
		}

		private void PlaySounds(CLevelResults results) {
		}

		private void ShowLabel(CLabel label, bool show, string text) {
			if (label != null) {
				// HideWindow takes a hide flag, hence the negation. Text is replaced only when
				// showing, so a hidden label keeps its old text.
				HideWindow(label.Name, !show);
				if (show) {
					label.Text = new StringBuilder(text);
				}
			}
		}

		private void ShowResults(CLevelResults results) {
			bool success = results.ObjectiveAchieved;
			
			ChangeLabelText("Description", new StringBuilder(results.LevelDescription));

			HideWindow("LevelCompleted", !success);
			HideWindow("GameOver", success);

			for (int i = 0; i < CLevelResults.kMaxNumLocalPlayers; ++i) {
				// Window names are 1-based, so slot i = 0 uses "Name1", "Score1" and "Time1". A
				// missing window gives null, which ShowLabel ignores.
				CLabel nameLabel = (CLabel) GetWindow("Name" + (i + 1));
				CLabel scoreLabel = (CLabel) GetWindow("Score" + (i + 1));
				CLabel timeLabel = (CLabel) GetWindow("Time" + (i + 1));
				if (i < results.NumEntries) {
					CLevelResults.TEntry entry = results.GetEntry(i);
					
					ShowLabel(nameLabel, true, entry.mPlayerName);
					ShowLabel(scoreLabel, true, string.Format("Bibles found: {0} / {1}", entry.mScore, entry.mMaxScore));

					int hours, minutes, seconds;
					entry.mTime.GetAsStopWatch(out hours, out minutes, out seconds);
						
					// Only minutes and seconds go into the text; the hours value is not displayed.
					ShowLabel(timeLabel, true, string.Format("  Total time: {0}m {1}s", minutes, seconds));
				} else {
					ShowLabel(nameLabel, false, null);
					ShowLabel(scoreLabel, false, null);
					ShowLabel(timeLabel, false, null);
				}
			}
		}
	}
}
