/*
 * Drives a hostile bot through its playing-state lifecycle and a sub-state machine of hidden,
 * patrol, chase, search, undo-chase, stalk and attack behaviours. On each playing-state tick the
 * bot turns along the path finder's walk direction and refreshes a cached copy of the local
 * non-bot character's shared data. The sub-state loops then read that copy for distance, level
 * progress and line-of-sight checks. Sub-states steer by writing PathFinder.EndPoint and calling
 * Walk; chase records positions into an undo buffer that undo-chase replays before patrolling
 * again. Animation events play footstep, roar and hit sounds, and an attack hit damages the local
 * character when it is within hit distance.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Logic;
using Engine.Input;
using Engine.Xml;
using Engine.Physics;
using Engine.Graphics;
using Engine.Gui;
using Engine.Resources;
using Engine.Games;
using Engine.Games.Action;
using Engine.Logic.Components;
using Engine.Animation;

namespace ScaryGame
{
    public class CBotCharacter : CGameCharacter
    {
        /// <summary>
        /// Sub-state ids, each registered in the constructor with enter, loop and leave handlers.
        /// Every loop handler returns one of these values as the next state.
        /// </summary>
        private enum ESubState
        {
            Hidden,
            Patrol,
            Chase,
            Search,
            UndoChase,
            Stalk,
            Attack
        }

        ///////////////////////////////////////////////////////////////////////
        //  Attribs
        ///////////////////////////////////////////////////////////////////////
        private CPositionBuffer mUndoBuffer;
        /// <summary>
        /// Snapshot of the local non-bot character's shared data, refreshed each playing-state tick
        /// by CacheLocalCharacterData. When no match is found it keeps its previous value.
        /// </summary>
        private TSharedCharacterData mLocalCharacterData;
        /// <summary>
        /// Off-world point where the bot is parked while hidden, 100 units below the origin.
        /// </summary>
        private readonly TVector3 mHidePosition = new TVector3(0.0f, -100.0f, 0.0f);
        /// <summary>
        /// Min and max view distance. PlayerInSight lerps between them by the player's level
        /// progress. The min also sets how far the player must be from the bot's hidden spot before
        /// it appears.
        /// </summary>
        private float mViewDistanceMin;
        private float mViewDistanceMax;
        private float mStalkDistance;
        /// <summary>
        /// Stalk countdown: it is reloaded while the bot is in the camera frustum and counts down
        /// by elapsed time otherwise. Once it is no longer positive, stalk switches to search.
        /// </summary>
        private TTime mStalkTimer;
        private float mStalkDelaySeconds;


        ///////////////////////////////////////////////////////////////////////
        //  CBotCharacter implementation
        ///////////////////////////////////////////////////////////////////////
        public CBotCharacter(CCharacterParams param)
            : base(param)
        { 
            // Chase stores positions here and undo-chase retrieves them to retrace the route.
            mUndoBuffer = new CPositionBuffer(4.0f);
            // Bot tuning values are read by name from the level's custom properties, so each level
            // sets its own ranges and delays.
            mViewDistanceMin = param.CustomLevelProperties.GetFloatProperty("BotViewDistanceMin");
            mViewDistanceMax = param.CustomLevelProperties.GetFloatProperty("BotViewDistanceMax");
            mStalkDistance = param.CustomLevelProperties.GetFloatProperty("BotStalkDistance");
            mStalkDelaySeconds = param.CustomLevelProperties.GetFloatProperty("BotStalkDelaySeconds");

            // Reset clears mUndoBuffer, so the buffer must be created before this call.
            Reset();

			// animation event handlers

			RegisterAnimationEventHandlers((int)EAnimationId.Walk, 
				new AnimationEventHandler(WalkAnimationEventHandler),
                new AnimationEventHandler(WalkAnimationEventHandler)
			);

			// AttackAnimationEventHandler branches on the event index: 0 roars, 1 tries to hit.
			RegisterAnimationEventHandlers((int)EAnimationId.Attack,
				new AnimationEventHandler(AttackAnimationEventHandler),
                new AnimationEventHandler(AttackAnimationEventHandler)
			);


            // sub state machine
            SubStateMachine.AddState(new TState(
                (int)ESubState.Hidden,
                OnEnterHiddenSubState,
                OnLoopHiddenSubState,
                OnLeaveHiddenSubState
                ));

            // The loop callback's return value names the next state; returning its own id keeps
            // the machine where it is.
            SubStateMachine.AddState(new TState(
                (int)ESubState.Patrol,
                OnEnterPatrolSubState,
                OnLoopPatrolSubState,
                OnLeavePatrolSubState
                ));

            SubStateMachine.AddState(new TState(
                (int)ESubState.Chase,
                OnEnterChaseSubState,
                OnLoopChaseSubState,
                OnLeaveChaseSubState
                ));

            SubStateMachine.AddState(new TState(
                (int)ESubState.Search,
                OnEnterSearchSubState,
                OnLoopSearchSubState,
                OnLeaveSearchSubState
                ));

            SubStateMachine.AddState(new TState(
                (int)ESubState.UndoChase,
                OnEnterUndoChaseSubState,
                OnLoopUndoChaseSubState,
                OnLeaveUndoChaseSubState
                ));

            SubStateMachine.AddState(new TState(
                (int)ESubState.Stalk,
                OnEnterStalkSubState,
                OnLoopStalkSubState,
                OnLeaveStalkSubState
                ));

			SubStateMachine.AddState(new TState(
				(int)ESubState.Attack,
				OnEnterAttackSubState,
				OnLoopAttackSubState,
				OnLeaveAttackSubState
				));

            // Binds sound ids to named sound assets so later PlaySound3D calls can refer to them
            // by id.
            AddSoundSource((int)ESoundId.FootStep, "DemonFootStep");
            AddSoundSource((int)ESoundId.Attack, "DemonAttack");
            AddSoundSource((int)ESoundId.RoarOnAttack, "DemonRoarShort1");
            AddSoundSource((int)ESoundId.RoarOnChase, "DemonRoarLong");
        }

        /// <summary>
        /// Returns the bot to its start condition: invisible, guide back at its first node, no
        /// recorded chase positions and a fresh stalk timer. Called from the constructor and from
        /// Restart.
        /// </summary>
        private void Reset()
        {
            Visible = false;

            IBotGuide BotGuide = this.BotGuide;
            if (BotGuide != null)
            {
                BotGuide.ResetToFirstNode();
            }
 
            mUndoBuffer.Clear();

            mStalkTimer = new TTime();
        }

        public override void Release()
        {
            base.Release();
        }

        protected override void Restart()
        {
            base.Restart();

            // Sub-states are ended before resetting; OnEnterPlayingState begins them again in
            // Hidden.
            this.SubStateMachine.End();

            Reset();
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }       


        protected override void OnPause(bool pause)
        {
            base.OnPause(pause);
        }

        /// <summary>
        /// Sets a horizontal velocity along direction at run or walk speed and plays the matching
        /// animation. Does nothing without a character template. Y is zeroed before normalizing, so
        /// a sloped direction still gives full horizontal speed: (3,4,0) at walk speed 2 becomes
        /// (2,0,0).
        /// </summary>
        private void Walk(bool run, TVector3 direction)
        {
            if (this.CharacterTemplate != null)
            {
                direction.Y = 0.0f;
                float speed = run ? this.CharacterTemplate.RunSpeed : this.CharacterTemplate.WalkSpeed;
                TVector3 velocity = direction.GetNormalized() * speed;
                velocity.Y = 0.0f;
                this.LinearVelocity = velocity;

                EAnimationId id = run ? EAnimationId.Run : EAnimationId.Walk;
                PlayAnimation((int)id, false);           
            }
        }

        /// <summary>
        /// Copies the first shared entry that is flagged local and whose entity id is not this
        /// bot's; the loop stops at that match.
        /// </summary>
        private void CacheLocalCharacterData()
        {
            // find local non-bot character
            bool found = false;
            CArray<TSharedCharacterData> sharedData = this.CharacterParams.SharedData;
            for (int i = 0, count = sharedData.Size; i < count && !found; i++)
            {
                TSharedCharacterData localData = sharedData.Get(i);

                if (localData.mIsLocal && localData.mEntityId != this.Id)
                {
                    mLocalCharacterData = localData;

                    found = true;
                }
            }

        }

        /// <summary>
        /// Puts the bot at the guide's start, runs a zero-time base update, then shows the bot and
        /// starts the sub-states in Hidden.
        /// </summary>
        protected override void OnEnterPlayingState()
        {
            base.OnEnterPlayingState();

            IBotGuide BotGuide = this.BotGuide;
            if (BotGuide != null)
            {
                BotGuide.SetSpline(this.CharacterParams);
                Position = BotGuide.Position;
                // Moves the guide two capsule radii ahead, so the guide position that patrol later
                // targets lies in front of the bot.
                base.AdvanceBotGuide(TTime.Zero, base.CapsuleRadius * 2.0f);
            }

            base.Update(TTime.Zero);

            Visible = true;

            // Hidden's enter handler moves the bot straight to mHidePosition, so it does not stay
            // visible at the spline start.
            SubStateMachine.Begin((int)ESubState.Hidden);
        }

        /// <summary>
        /// Each playing-state tick runs the base loop, sets the path finder start to the current
        /// position, turns the bot and refreshes the cached local character data.
        /// </summary>
        protected override int OnLoopPlayingState(TTime elapsed)
        {
            int signal = base.OnLoopPlayingState(elapsed);

            // look into walk direction
            this.PathFinder.StartPoint = this.Position;
            // Facing changes only when the path finder has a valid direction, otherwise the last
            // facing is kept. The bot faces the negated walk direction.
            if (this.PathFinder.ValidWalkDirection)
            {
                this.ForwardVector = -this.PathFinder.WalkDirection;
            }

            // cache the local character
            CacheLocalCharacterData();

            return signal;
        }

        protected override void OnLeavePlayingState()
        {
            base.OnLeavePlayingState();

            // Stops the sub-states and movement and idles, so the bot stands still once play ends.
            this.SubStateMachine.End();

            ResetLinearVelocity();

            PlayAnimation((int)EAnimationId.Idle2, false);
        }

        protected override void OnEnterFinishedState()
        {
            base.OnEnterFinishedState();
        }

        protected override int OnLoopFinishedState(TTime elapsed)
        {
            int signal = base.OnLoopFinishedState(elapsed);

            return signal;
        }

        private void OnEnterHiddenSubState()
        {
            // make sure to store the end point or the bot will immediately move somewhere
            this.PathFinder.EndPoint = this.Position;

            // hide
            this.Position = mHidePosition;
            // The capsule stays off while the bot is parked off-world and is turned back on in
            // OnLeaveHiddenSubState.
            this.CapsuleEnabled = false;
        }

        /// <summary>
        /// Stays hidden until the player has made some level progress and is farther than the min
        /// view distance from the saved spot. With a min of 10 and progress 0.1, distance 12 moves
        /// to Patrol, while distance 8 stays hidden.
        /// </summary>
        private int OnLoopHiddenSubState(TTime elapsed)
        {
            ESubState nextState = ESubState.Hidden;

            // EndPoint holds the spot saved on entering, because Position is now the off-world
            // hide point.
            TVector3 botPos = PathFinder.EndPoint;
            TVector3 playerPos = mLocalCharacterData.mPosition;
            float dist = (playerPos - botPos).Length;

            // wait to show up
            if (mLocalCharacterData.mLevelProgress > 0.0f && dist > mViewDistanceMin)
            {
                nextState = ESubState.Patrol;
            }

            return (int)nextState;
        }

        private void OnLeaveHiddenSubState()
        {
            // Restores the saved spot and collisions before the next sub-state runs.
            Position = PathFinder.EndPoint;
            CapsuleEnabled = true;
        }


        private void OnEnterPatrolSubState()
        {
            IBotGuide BotGuide = this.BotGuide;
            // Targets the guide's current point, or the bot's own position when there is no guide.
            PathFinder.EndPoint = (BotGuide != null) ? BotGuide.Position : Position;
        }

        /// <summary>
        /// Chases as soon as the player is in sight, targeting their position. Otherwise, while a
        /// guide exists and the player has made progress, it walks and moves the target along the
        /// guide; without both it stops and idles.
        /// </summary>
        private int OnLoopPatrolSubState(TTime elapsed)
        {
            ESubState nextState = ESubState.Patrol;

            if (PlayerInSight(ref mLocalCharacterData))
            {
                nextState = ESubState.Chase;

                PathFinder.EndPoint = mLocalCharacterData.mPosition;
            }
            else
            {
                IBotGuide BotGuide = this.BotGuide;

                // keep patrolling as long as the player has made progress, otherwise idle
                if (BotGuide != null && mLocalCharacterData.mLevelProgress > 0.0f)
                {
                    Walk(false, PathFinder.WalkDirection);

                    PathFinder.EndPoint = BotGuide.Position;

                    AdvanceBotGuide(elapsed, base.CapsuleRadius * 2.0f);
                }
                else
                {
                    ResetLinearVelocity();

                    PlayAnimation((int)EAnimationId.Idle1, false);
                }
            }

            return (int)nextState;
        }

        private void OnLeavePatrolSubState()
        {
        }


        private void OnEnterChaseSubState()
        {
        }

        /// <summary>
        /// While the player is seen the target follows them; once they are lost, the last seen
        /// position stays the goal. Reaching the goal within attack distance stops the bot, then it
        /// attacks if the player is still seen and searches if not. No walking happens while the
        /// attack animation is current.
        /// </summary>
        private int OnLoopChaseSubState(TTime elapsed)
        {
            ESubState nextState = ESubState.Chase;

            bool seesLocalChar = PlayerInSight(ref mLocalCharacterData);
            if (seesLocalChar)
            {
                PathFinder.EndPoint = mLocalCharacterData.mPosition;
            }

            // if the end has been reached, attack the player if in sight, otherwise search
            if (PathFinder.EndPointReached(CharacterParams.BotParams.AttackDistance))
            {
                ResetLinearVelocity();

                nextState = seesLocalChar ? ESubState.Attack : ESubState.Search; 
            }
            // keep chasing
            else if ((EAnimationId)CurrentAnimationId != EAnimationId.Attack)
            {
                Walk(true, PathFinder.WalkDirection);

                // store position to undo chase if necessary
                mUndoBuffer.StorePosition(Position);

                if (seesLocalChar)
                {
                    // play a sound with random length every ~5 seconds
                    TTime duration = TTime.FromMilliseconds(4000 + CMath.GetRandomInt(6000));
                    PlaySound3D(ESoundId.RoarOnChase, duration, HeadPosition);
                }
            }

            return (int)nextState;
        }

        private void OnLeaveChaseSubState()
        {
        }


        private void OnEnterSearchSubState()
        {
        }

        /// <summary>
        /// Goes back to Chase if the player reappears. Otherwise it idles, and once this
        /// sub-state's loop time has more than 6 whole seconds it starts undoing the chase.
        /// </summary>
        private int OnLoopSearchSubState(TTime elapsed)
        {
            ESubState nextState = ESubState.Search;

            // are we following the player ?
            if (PlayerInSight(ref mLocalCharacterData))
            {
                // switch to chase sub state
                nextState = ESubState.Chase;

                PathFinder.EndPoint = mLocalCharacterData.mPosition;
            }
            else
            {
                PlayAnimation((int)EAnimationId.Idle1, false);

                // look around for a couple of seconds, then go back
                if (SubStateMachine.CurrentStateLoopTime.IntSeconds > 6)
                {
                    nextState = ESubState.UndoChase;
                }
            }
            
            return (int)nextState;
        }

        private void OnLeaveSearchSubState()
        {
        }


        /// <summary>
        /// With an empty buffer the end point is left as it is; the loop then reaches it, finds
        /// nothing to retrieve and returns to Patrol.
        /// </summary>
        private void OnEnterUndoChaseSubState()
        {
            // set first position to undo
            TVector3 position = new TVector3();
            if (mUndoBuffer.RetrievePosition(ref position))
            {
                PathFinder.EndPoint = position;
            }
        }

        /// <summary>
        /// Retraces the recorded positions: each time the current target is within a capsule
        /// radius, the next retrieved position becomes the target. When none remain it patrols, and
        /// seeing the player again switches to Chase.
        /// </summary>
        private int OnLoopUndoChaseSubState(TTime elapsed)
        {
            ESubState nextState = ESubState.UndoChase;

            // are we now following the player ?
            if (PlayerInSight(ref mLocalCharacterData))
            {
                nextState = ESubState.Chase;

                PathFinder.EndPoint = mLocalCharacterData.mPosition;
            }
            else if (PathFinder.EndPointReached(CapsuleRadius))
            {
                // set new position to undo
                TVector3 position = new TVector3();
                if (mUndoBuffer.RetrievePosition(ref position))
                {
                    PathFinder.EndPoint = position;
                }
                // undo done, patrol again
                else
                {
                    nextState = ESubState.Patrol;
                }
            }
            else
            {
                Walk(false, PathFinder.WalkDirection);
            }

            return (int)nextState;
        }

        private void OnLeaveUndoChaseSubState()
        {
        }


        /// <summary>
        /// Stops and idles, roars only when on camera, and clears the stalk timer.
        /// </summary>
        private void OnEnterStalkSubState()
        {
            // stop
            ResetLinearVelocity();
            PlayAnimation((int)EAnimationId.Idle2, false);

            // play roar sound
            if (InCameraFrustum)
            {
                PlaySound3D(ESoundId.RoarOnChase, new TTime(), HeadPosition);
            }

            mStalkTimer.Clear();
        }

        /// <summary>
        /// Attacks when the player is seen and within attack distance. While on camera it roars and
        /// reloads the timer with the delay scaled by the remaining progress: 8 s at progress 0.5
        /// gives 4 s. Off camera the timer counts down, and once it is no longer positive the bot
        /// searches.
        /// </summary>
        private int OnLoopStalkSubState(TTime elapsed)
        {
            ESubState nextState = ESubState.Stalk;

            // are we now following the player ?
            bool isLocalCharInSight = PlayerInSight(ref mLocalCharacterData);
            if (isLocalCharInSight)
            {
                PathFinder.EndPoint = mLocalCharacterData.mPosition;
            }

            if (isLocalCharInSight && PathFinder.EndPointReached(CharacterParams.BotParams.AttackDistance))
            {
                nextState = ESubState.Attack;
            }
            else if (InCameraFrustum)
            {
                // play a sound with random length every ~5 seconds
                TTime duration = TTime.FromMilliseconds(3000 + CMath.GetRandomInt(3000));
                PlaySound3D(ESoundId.RoarOnChase, duration, HeadPosition);

                // reset stalk timer
                float stalkDelay = mStalkDelaySeconds * (1.0f - mLocalCharacterData.mLevelProgress);
                mStalkTimer = TTime.FromSeconds(stalkDelay);
            }
            else if (mStalkTimer.IsPositive)
            {
                mStalkTimer -= elapsed;
            }
            else
            {
                nextState = ESubState.Search;
            }

            return (int)nextState;
        }

        private void OnLeaveStalkSubState()
        {
        }


		/// <summary>
		/// Plays the attack animation and freezes the local character toward the bot's head.
		/// Nothing is frozen if that entity is not found as a CGameCharacter.
		/// </summary>
		private void OnEnterAttackSubState()
		{
            // stop and attack
            PlayAnimation((int)EAnimationId.Attack, false);

            // freeze the player
            CGameCharacter gameCharacter = Engine.Logic.API.World.GetEntityAs<CGameCharacter>(mLocalCharacterData.mEntityId);
            if (gameCharacter != null)
            {
                gameCharacter.Freeze(HeadPosition);
            }
        }

		/// <summary>
		/// Only keeps the target on the player. This loop returns Attack every tick, so the
		/// sub-state ends when the machine is ended by Restart or by leaving the playing state.
		/// </summary>
		private int OnLoopAttackSubState(TTime elapsed)
		{
            ESubState nextState = ESubState.Attack;

            PathFinder.EndPoint = mLocalCharacterData.mPosition;

            return (int)nextState;
		}

		private void OnLeaveAttackSubState()
		{
		}


        ///////////////////////////////////////////////////////////////////////
        //  Helpers
        ///////////////////////////////////////////////////////////////////////
        private TVector3 HeadPosition
        {
            // Three quarters of the capsule height above Position: y 0 with capsule height 2 gives
            // y 1.5. It is the eye point for sight rays and the source of roars.
            get
            {
                TVector3 position = this.Position;
                position.Y += this.CapsuleHeight * 0.75f;
                return position;
            }
        }

        /// <summary>
        /// Sight runs from the bot's head to a point three quarters up the player's capsule. Beyond
        /// the lerped view distance the player is unseen: min 10, max 30 and progress 0.5 give 20.
        /// Within range, a ray of exactly that length must hit nothing; a zero distance skips the
        /// ray and counts as seen.
        /// </summary>
        private bool PlayerInSight(ref TSharedCharacterData playerData)
        {
            // view distance changes with level progress
            TVector3 playerPosition = playerData.mPosition;
            playerPosition.Y += playerData.mCapsuleHeight * 0.75f;

            TVector3 fromBot = playerPosition - HeadPosition;

            float distance = fromBot.Length;
            float viewDistance = CMath.Lerp(mViewDistanceMin, mViewDistanceMax, playerData.mLevelProgress);
            if (distance > viewDistance)
            {
                return false;
            }

            // within view distance, check for obstacles in between
            fromBot.Normalize();
            bool intersects = (distance > 0.0f) && Engine.Physics.API.Simulator.CollisionDetector.RayIntersectsAnything(HeadPosition, fromBot, distance);

            return !intersects;
        }

		/// <summary>
		/// Plays a footstep at the bot's feet for any walk animation event, whatever its index.
		/// </summary>
		private void WalkAnimationEventHandler(int eventIndex)
		{
            PlaySound3D(ESoundId.FootStep, new TTime(), Position);
		}

		/// <summary>
		/// Event 0 roars from the head. Event 1 applies AttackDamage when the local character is
		/// within HitDistance, then plays the attack sound whether or not it hit. Other indices do
		/// nothing.
		/// </summary>
		private void AttackAnimationEventHandler(int eventIndex)
		{
            TVector3 headPosition = HeadPosition;

            // roar
            if (eventIndex == 0)
            {
                PlaySound3D(ESoundId.RoarOnAttack, new TTime(), headPosition);
            }
            // hit
            else if (eventIndex == 1)
            {
                // check if you're close enough to hit
                float distance = (Position - mLocalCharacterData.mPosition).Length;
                if (distance <= CharacterParams.BotParams.HitDistance)
                {
                    CGameCharacter gameCharacter = Engine.Logic.API.World.GetEntityAs<CGameCharacter>(mLocalCharacterData.mEntityId);
                    if (gameCharacter != null)
                    {
                        gameCharacter.IncreaseDamage(CharacterParams.BotParams.AttackDamage);
                    }
                }

                PlaySound3D(ESoundId.Attack, new TTime(), headPosition);
            }
		}
	}
}
