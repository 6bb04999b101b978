/*
 * Base character for the game's actors. It adds a nested state machine that derived characters
 * fill with their own sub states, keeps the latest frame time, and offers a frustum flag and a
 * sound helper. The sub state machine is created in the constructor, and subclass constructors run
 * after it, so they can register states on it. Each Update runs the base update first, then
 * records the frame time and advances the sub states.
 */
using Engine;
using Engine.Animation;
using Engine.Audio;
using Engine.Graphics;
using Engine.Logic;
using Engine.Physics;
using Engine.Physics.API;
using Engine.Games.Action;

namespace ScaryGame
{
	public class CGameCharacter : CCharacter
	{
		#region Properties
		
		protected CStateMachine SubStateMachine { get; private set; }
		protected TTime ElapsedTime { get; private set; }
		/// <summary>
		/// Set from outside this class; CGhost reads it to decide whether to arm its attack
		/// countdown.
		/// </summary>
		public bool InCameraFrustum { get; set; }

		#endregion
		
		#region Public

		public CGameCharacter( CCharacterParams param ) : base( param )
		{
			// Instantiate the sub state machine object
			SubStateMachine = new CStateMachine();
		}

		public override void Release()
		{
			base.Release();
		}

		#endregion

		#region Overrides

		protected override void Restart()
		{
			base.Restart();
		}

		protected override void InitCameras()
		{
			base.InitCameras();
		}

		protected override void EnableDisplay( bool enable )
		{
			base.EnableDisplay( enable );
		}

		public override void Update( TTime elapsed )
		{
			base.Update( elapsed );

			// Keep track of the elapsed time!
			ElapsedTime = elapsed;
			
			// Update the sub state machine
			SubStateMachine.Update( elapsed );
		}

		protected override void OnPause( bool pause )
		{
			base.OnPause( pause );
		}

		protected override void OnEnterPlayingState()
		{
			base.OnEnterPlayingState();
		}

		protected override int OnLoopPlayingState( TTime elapsed )
		{
			int state = base.OnLoopPlayingState( elapsed );

			return state;
		}

		protected override void OnLeavePlayingState()
		{
			base.OnLeavePlayingState();
		}

		protected override void OnEnterFinishedState()
		{
			base.OnEnterFinishedState();
		}

		protected override int OnLoopFinishedState( TTime elapsed )
		{
			int state = base.OnLoopFinishedState( elapsed );

			return state;
		}

		/// <summary>
		/// Plays the source registered under id only when it exists, is stopped and its StoppedTime
		/// has reached stoppedTime. A call while the sound is still playing does nothing, so
		/// calling this every frame does not restart it.
		/// </summary>
		protected void PlaySound3D( ESoundId id, TTime stoppedTime, TVector3 position )
		{
			CSource sfxSource = GetSoundSource( (int)id );
			
			if ( sfxSource != null && sfxSource.IsStopped && sfxSource.StoppedTime >= stoppedTime )
			{
				sfxSource.Play3D( position );
			}
		}

		/// <summary>
		/// Does nothing here. CGhost calls it on the local player's character when an attack
		/// starts, passing its own head position as the target to look at.
		/// </summary>
		public virtual void Freeze( TVector3 lookAtTarget )
		{
			// Do nothing
		}
		#endregion
	}
}
