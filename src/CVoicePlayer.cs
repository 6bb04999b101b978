/*
 * Implements IVoicePlayer by passing each sample name, with an optional pan, straight to
 * SoundPlayer.
 */
#region using directives

using Engine.Audio.API;
using Engine.Games.Action;

#endregion using directives

namespace ScaryGame {
	public class CVoicePlayer : IVoicePlayer {
		public CVoicePlayer() {
		}

		public void Play(string sampleName) {
			SoundPlayer.PlaySound(sampleName);
		}

		public void Play(string sampleName, float pan) {
			SoundPlayer.PlaySound(sampleName, pan);
		}
	}
}
