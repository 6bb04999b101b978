/*
 * Ghost enemy that waits far below the level, then teleports near the local player and attacks.
 * While playing, each loop steers it along the path finder and caches the data of the first local
 * character in the shared list. A nested state machine then moves it from Hidden to Stalk to
 * Attack. As the player's level progress rises, the hide and attack delays and the stalk distance
 * move from their Max values toward their Min values, while the view distance moves from Min
 * toward Max. Attack animation events play roars and apply damage to the player.
 */
using Engine;
using Engine.Animation;
using Engine.Games.Action;
using Engine.Logic;
using Engine.Physics;
using Engine.Physics.API;
using Engine.Graphics;

namespace ScaryGame
{
	public class CGhost : CGameCharacter
	{
		/// <summary>
		/// Used as the ids of the sub states registered in the constructor.
		/// </summary>
		private enum ESubState
		{
			Hidden,
			Stalk,
			Attack,
		}

		#region Attributes

		/// <summary>
		/// Refreshed every playing loop by CacheLocalCharacterData; all sub state logic reads the
		/// player's position, facing, capsule height and progress from here.
		/// </summary>
		private TSharedCharacterData	mLocalCharacterData;

		private float					mViewDistanceMin;
		private float					mViewDistanceMax;
		private float					mStalkDistanceMin;
		private float					mStalkDistanceMax;
		
		/// <summary>
		/// Zero means the attack countdown is not armed. Stalk arms it from the attack delays once
		/// the ghost is in the camera frustum, then counts it down.
		/// </summary>
		private TTime					mAttackTimer;

		private float					mStalkDelayMin;
		private float					mStalkDelayMax;

		private float					mAttackDelayMin;
		private float					mAttackDelayMax;

		/// <summary>
		/// Point far below the level where the ghost waits while hidden; it is also the fallback
		/// when no teleport position is free.
		/// </summary>
		private readonly TVector3		mHidePosition;

		#endregion

		#region Public

		public CGhost( CCharacterParams param ) : base( param )
		{
			mHidePosition = new TVector3( 0, -100, 0 );

			// Initial distance parameters
			mViewDistanceMin = param.CustomLevelProperties.GetFloatProperty( "BotViewDistanceMin" );
			mViewDistanceMax = param.CustomLevelProperties.GetFloatProperty( "BotViewDistanceMax" );
			mStalkDistanceMin = param.CustomLevelProperties.GetFloatProperty( "BotStalkDistanceMin" );
			mStalkDistanceMax = param.CustomLevelProperties.GetFloatProperty( "BotStalkDistanceMax" );

			// Delay for when to start stalking
			mStalkDelayMin = param.CustomLevelProperties.GetFloatProperty( "BotStalkDelayMin" );
			mStalkDelayMax = param.CustomLevelProperties.GetFloatProperty( "BotStalkDelayMax" );

			// Delay for the attack cycle
			mAttackDelayMin = param.CustomLevelProperties.GetFloatProperty( "BotAttackDelayMin" );
			mAttackDelayMax = param.CustomLevelProperties.GetFloatProperty( "BotAttackDelayMax" );

			// Starts invisible with the countdown disarmed; Restart calls the same reset.
			Reset();

			RegisterAnimationEventHandlers( (int)EAnimationId.Attack, AttackAnimationEventHandler, AttackAnimationEventHandler );

			// Register sub states
			SubStateMachine.AddState( new TState( (int)ESubState.Hidden, OnEnterHiddenSubState, OnLoopHiddenSubState, OnLeaveHiddenSubState ) );
			SubStateMachine.AddState( new TState( (int)ESubState.Stalk, OnEnterStalkSubState, OnLoopStalkSubState, OnLeaveStalkSubState ) );
			SubStateMachine.AddState( new TState( (int)ESubState.Attack, OnEnterAttackSubState, OnLoopAttackSubState, OnLeaveAttackSubState ) );

			// Add in game sound effects
			AddSoundSource( (int)ESoundId.Attack, "DemonAttack" );
			AddSoundSource( (int)ESoundId.RoarOnChase, "DemonRoarShort1" );
			AddSoundSource( (int)ESoundId.RoarOnAttack, "DemonRoarLong" );
		}

		#endregion

		#region Private

		private void Reset()
		{
			Visible = false;

			mAttackTimer = TTime.Zero;
		}

		#endregion

		#region Overrides

		public override void Release()
		{
			base.Release();
		}

		protected override void Restart()
		{
			base.Restart();
			
			// Ends the sub states before resetting, so a restart does not leave Hidden, Stalk or
			// Attack running.
			SubStateMachine.End();

			Reset();
		}

		public override void Update( TTime elapsed )
		{
			base.Update( elapsed );
		}

		protected override void OnPause( bool pause )
		{
			base.OnPause( pause );
		}

		private void CacheLocalCharacterData()
		{
			bool found = false;

			CArray<TSharedCharacterData> entities = CharacterParams.SharedData;
			// Stops at the first entry that is local and is not the ghost itself. If none matches,
			// the previously cached data stays in place.
			for ( int i = 0, size = entities.Size; i < size && !found; ++i )
			{
				TSharedCharacterData entity = entities.Get( i );
					
				if ( entity.mIsLocal && entity.mEntityId != Id )
				{
					found = true;
					mLocalCharacterData = entity;
				}
			}
		}

		protected override void OnEnterPlayingState()
		{
			base.OnEnterPlayingState();

			// Teleport to the hide position
			Position = mHidePosition;
			Visible = true;

			// Every playing round starts the sub states in Hidden.
			SubStateMachine.Begin( (int)ESubState.Hidden );
		}

		protected override int OnLoopPlayingState( TTime elapsed )
		{
			int state = base.OnLoopPlayingState( elapsed );

			// Compute a useable walk direction 
			PathFinder.StartPoint = Position;
			// ForwardVector is set to the negated walk direction, and is left unchanged when the
			// path finder has no valid direction.
			if ( PathFinder.ValidWalkDirection )
			{
				ForwardVector = -PathFinder.WalkDirection;
			}

			// Cache stuff from the closest player in the scene
			CacheLocalCharacterData();

			return state;
		}

		protected override void OnLeavePlayingState()
		{
			base.OnLeavePlayingState();

			SubStateMachine.End();

			ResetLinearVelocity();
			PlayAnimation( (int)EAnimationId.Walk, false );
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

		#region Sub state machine

		private void OnEnterHiddenSubState()
		{
			Position = mHidePosition;

			// Setting the end point to the current position leaves the path finder nothing to walk
			// while hidden.
			PathFinder.EndPoint = Position;
		}

		private int OnLoopHiddenSubState( TTime elapsed )
		{
			ESubState state = ESubState.Hidden;

			// Interpolated by 1 - progress. With a min of 5 s, a max of 20 s and progress 0.25,
			// the delay is 5 + 15 × 0.75 = 16.25 s.
			float delay = CMath.Lerp( mStalkDelayMin, mStalkDelayMax, 1.0f - mLocalCharacterData.mLevelProgress );

			// Don't start chasing players until they have entered the game
			if ( mLocalCharacterData.mLevelProgress > 0.0f )
			{
				// Is it time to stalk yet?
				if ( SubStateMachine.CurrentStateLoopTime.FloatSeconds > delay )
				{
					state = ESubState.Stalk;
				}
			}
			
			return (int)state;
		}

		private void OnLeaveHiddenSubState()
		{

		}

		private void OnEnterStalkSubState()
		{ 
			PlayAnimation( (int)EAnimationId.Walk, false );
				
			// Teleport to the target as a function of the player's game progress
			float distance = CMath.Lerp( mStalkDistanceMin, mStalkDistanceMax, 1.0f - mLocalCharacterData.mLevelProgress );

			// FindSafeTeleportPosition returns the hide position when no side is free, so the
			// ghost can enter Stalk while still out of the level.
			Position = FindSafeTeleportPosition( distance );

			// Targets the player's position at the moment of the teleport; the loop updates it
			// only while the player is in sight.
			PathFinder.EndPoint = mLocalCharacterData.mPosition;
			
			// Reset the attack timer
			mAttackTimer.Clear();
		}

		private int OnLoopStalkSubState( TTime elapsed )
		{
			ESubState state = ESubState.Stalk;

			bool playerInSight = PlayerInSight( ref mLocalCharacterData );
			if ( playerInSight )
			{
				PathFinder.EndPoint = mLocalCharacterData.mPosition;
			}

			// too close to player, then attack!
			bool canAttack = playerInSight && PathFinder.EndPointReached( CharacterParams.BotParams.AttackDistance );
			// Attack needs both line of sight and a path end within AttackDistance.
			if ( canAttack )
			{
				state = ESubState.Attack;
			}
			// In camera frustum, play sounds and get ready to jump out a scare the player!
			else if ( InCameraFrustum )
			{
				// Time to attack?
				if ( mAttackTimer.IsZero )
				{
					// Arms the countdown on the first frame in the frustum; the roar plays only if
					// its source is already stopped.
					float attackDelay = CMath.Lerp( mAttackDelayMin, mAttackDelayMax, 1.0f - mLocalCharacterData.mLevelProgress );
					mAttackTimer = TTime.FromSeconds( attackDelay );

					PlaySound3D( ESoundId.RoarOnChase, TTime.Zero, HeadPosition );
				}
				else
				{
					// Get ready
					mAttackTimer -= elapsed;
					// When the countdown runs out, the ghost attacks if it can see the player and
					// hides otherwise.
					if ( mAttackTimer.IsPositive == false )
					{
						state = playerInSight ? ESubState.Attack : ESubState.Hidden;
					}

					// A repeat roar needs the source to have been stopped for 1000 ms plus
					// GetRandomInt(2000) ms, which spaces the roars out while the ghost stays in
					// view.
					TTime stopTime = TTime.FromMilliseconds( TimeDefs.MillisecondsInSecond + CMath.GetRandomInt( 2 * TimeDefs.MillisecondsInSecond ) );
					PlaySound3D( ESoundId.RoarOnChase, stopTime, HeadPosition );
				}
			}
			// Player not in sight or ready to start navigating towards the player again -----
			else if ( mAttackTimer.IsPositive || playerInSight == false )
			{
				// Outside the frustum, an armed countdown sends the ghost back into hiding, and so
				// does losing sight. It keeps stalking only while it is outside the frustum, has
				// the player in sight and has no countdown armed.
				state = ESubState.Hidden;
			}
			
			return (int)state;
		}

		private void OnLeaveStalkSubState()
		{

		}

		private void OnEnterAttackSubState()
		{
			// Teleport to a good attack position
			if ( PathFinder.ValidWalkDirection )
			{
				// Places the ghost AttackDistance short of the path end along the walk direction;
				// without a valid direction it attacks from where it stands.
				Position = PathFinder.EndPoint - PathFinder.WalkDirection * CharacterParams.BotParams.AttackDistance;
			}

			PlayAnimation( (int)EAnimationId.Attack, false );
			
			CGameCharacter localCharacter = Engine.Logic.API.World.GetEntityAs<CGameCharacter>( mLocalCharacterData.mEntityId );
			if ( localCharacter != null )
			{
				// Makes the player's character look at the ghost's head.
				localCharacter.Freeze( HeadPosition );
			}
		}

		private int OnLoopAttackSubState( TTime elapsed )
		{
			ESubState state = ESubState.Attack;

			// Attack never returns another sub state, so only SubStateMachine.End in Restart or on
			// leaving the playing state stops it; meanwhile it keeps the path end on the player.
			PathFinder.EndPoint = mLocalCharacterData.mPosition;

			return (int)state;
		}

		private void OnLeaveAttackSubState()
		{

		}

		#endregion

		private void AttackAnimationEventHandler( int eventIndex )
		{
			TVector3 headPosition = HeadPosition;
			// Event 0 plays the attack roar; event 1 applies AttackDamage to the local character
			// and plays the hit sound. Any other index does nothing.
			switch ( eventIndex )
			{
				case 0:
				{
					PlaySound3D( ESoundId.RoarOnAttack, TTime.Zero, headPosition );
				}
				break;

				case 1:
				{
					CGameCharacter localCharacter = Engine.Logic.API.World.GetEntityAs<CGameCharacter>( mLocalCharacterData.mEntityId );
					if ( localCharacter != null )
					{
						localCharacter.IncreaseDamage( CharacterParams.BotParams.AttackDamage );
					}

					// Play the sound
					PlaySound3D( ESoundId.Attack, TTime.Zero, headPosition );
				}
				break;
			}
		}

		#endregion

		#region Movement

		private TVector3 FindSafeTeleportPosition( float distance )
		{
			TVector3 position = mHidePosition;

			// The random sign flips the cross product's side, so the first two attempts try the
			// player's two sides in random order.
			int iSign = CMath.GetRandomBool() ? 1 : -1;
			TVector3 forwardVector = mLocalCharacterData.mForwardVector;
			TVector3 rightVector = forwardVector.Cross( new TVector3( 0, 1, 0 ) ) * iSign;
			
			TVector3 rayOrigin = mLocalCharacterData.mPosition;
			// Rays start at three quarters of the player's capsule height, the same height used
			// for the head positions in sight checks.
			rayOrigin.Y += mLocalCharacterData.mCapsuleHeight * 0.75f;

			// Try to teleport to the right first
			if ( ValidTeleportPosition( rayOrigin, rightVector, distance ) )
			{
				position = rayOrigin + rightVector * distance;
				PlaceOnFloor( ref position );
			}
			// Failed, let's try to teleport to the left
			else if ( ValidTeleportPosition( rayOrigin, -rightVector, distance ) )
			{
				position = rayOrigin - rightVector * distance;
				PlaceOnFloor( ref position );
			}
			// Failed, let's try to teleport behind the game character
			else if ( ValidTeleportPosition( rayOrigin, -forwardVector, distance ) )
			{
				// Behind the player is the last choice. If all three rays hit something, the hide
				// position is returned unchanged and is not placed on the floor.
				position = rayOrigin - forwardVector * distance;
				PlaceOnFloor( ref position );
			}

			return position;
		}

		private bool ValidTeleportPosition( TVector3 rayOrigin, TVector3 rayDir, float rayLength )
		{
		   // A position counts as valid only when the ray from the player covers the full distance
		   // without hitting anything.
		   bool result = Simulator.CollisionDetector.RayIntersectsAnything( rayOrigin, rayDir, rayLength );

			return result == false;
		}

		private void PlaceOnFloor( ref TVector3 point )
		{
			TVector3 intersectionPoint = TVector3.Zero;
			ICollisionData data = null;
			// Casts up to 100 units straight down; if nothing is hit, the height stays as
			// computed.
			if ( Simulator.CollisionDetector.GetFirstRayIntersection( point, new TVector3( 0, -1, 0 ), 100, ref intersectionPoint, ref data ) )
			{
				point.Y = intersectionPoint.Y;
			}
		}

		#endregion

		#region Line of sight

		private TVector3 HeadPosition
		{
			get
			{
				TVector3 position = Position;
				// Three quarters of the capsule height, matching the height used for the player's
				// head.
				position.Y += CapsuleHeight * 0.75f;

				return position;
			}
		}

		private bool PlayerInSight( ref TSharedCharacterData playerData )
		{
			TVector3 rayOrigin = HeadPosition;

			TVector3 playerHeadPos = playerData.mPosition;
			playerHeadPos.Y += playerData.mCapsuleHeight * 0.75f;

			TVector3 delta = playerHeadPos - rayOrigin;
			float distance = delta.Length;

			// Unlike the delays, the view distance uses progress directly: Min at progress 0 and
			// Max at progress 1.
			float viewDistance = CMath.Lerp( mViewDistanceMin, mViewDistanceMax, playerData.mLevelProgress );
			if ( distance > viewDistance )
			{
				return false;
			}
			delta.Normalize();

			// A zero distance skips the ray and counts as in sight; otherwise any hit between the
			// two heads blocks sight.
			bool intersected = distance > 0.0f && Simulator.CollisionDetector.RayIntersectsAnything( rayOrigin, delta, distance );

			return intersected == false;
		}
		
		#endregion
	}
}
