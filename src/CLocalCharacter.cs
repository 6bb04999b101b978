/*
 * Drives the local player's character. Walk and Look input becomes a linear velocity and camera
 * rotation on a CPlayerCamera sub-entity. Bible pickups are counted against a target read from
 * level properties. An endurance value in [0, 1] falls while running forward and recovers
 * otherwise; it limits run speed and drives breathing and heartbeat sounds. Each playing-state
 * loop makes the camera follow the body, updates enemy visibility, endurance, sounds and rumble,
 * then clears the running flag, so Walk must set it again every frame. Leaving the playing state
 * records the level time used for results and submitted scores.
 */
#region using directives


using System.Text;

using Engine;
using Engine.Audio;
using Engine.Audio.API;
using Engine.Games;
using Engine.Games.Action;
using Engine.Games.API;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Logic;
using Engine.Logic.API;
using Engine.Logic.Messages;
using Engine.Physics;
using Engine.Physics.API;

using XnaVector2 = Microsoft.Xna.Framework.Vector2;
using XnaVector3 = Microsoft.Xna.Framework.Vector3;
using XnaBoundingBox = Microsoft.Xna.Framework.BoundingBox;
using XnaBoundingSphere = Microsoft.Xna.Framework.BoundingSphere;

#endregion using directives

namespace ScaryGame {
	public class CLocalCharacter : CGameCharacter {
		private enum ESubEntityId {
			Camera
		}

		//...............................................................................................................

		private CPlayerCamera mCamera;

		/// <summary>
		/// Number of Bible triggers hit; compared with mTargetItems for the objective and progress.
		/// </summary>
		private int mPickedItems;
		/// <summary>
		/// Read from the "TargetItems" level property. It stays 0 when there are no custom level
		/// properties, and then ObjectiveAchieved holds from the start because 0 &gt;= 0.
		/// </summary>
		private int mTargetItems;
		/// <summary>
		/// Reused for every on-screen message and cleared by setting Length to 0 before each write.
		/// </summary>
		private StringBuilder mMessageText;

		/// <summary>
		/// Loop time of the playing state, captured in OnLeavePlayingState and reported in results
		/// and score submissions.
		/// </summary>
		private TTime mLevelTime;

		/// <summary>
		/// Ranges from 0 (exhausted) to 1 (rested) and is clamped to that range every playing loop.
		/// </summary>
		private float mEndurance;
		/// <summary>
		/// Both rates are per second and come from the template; without template properties they
		/// stay 0, so endurance never leaves 1.
		/// </summary>
		private float mEnduranceIncreaseRate;
		private float mEnduranceDecreaseRate;

		/// <summary>
		/// True only from a Walk call with forward input until the end of the next playing loop.
		/// </summary>
		private bool mRunningForward;
		/// <summary>
		/// Set from outside; it affects speed only while the forward input is positive.
		/// </summary>
		public bool Running { get; set; }

		private bool mInvertYAxis;
		/// <summary>
		/// Per-axis look multipliers derived from the profile by GetAimingSensitivity.
		/// </summary>
		private TVector2 mAimingSensitivity;
		private bool mRumbleEnabled;

		/// <summary>
		/// Set by Freeze and not cleared anywhere in this class; while set, Walk and Look do
		/// nothing.
		/// </summary>
		private bool mFrozen;
		private bool mEnemiesInSight;

		//...............................................................................................................

		public CLocalCharacter(CCharacterParams param) : base(param) {
			mPickedItems = 0;
			mMessageText = new StringBuilder();
			mEndurance = 1.0f;
			mInvertYAxis = false;
			mAimingSensitivity = new TVector2(1.0f, 1.0f);
			Running = false;
			mFrozen = false;
			mEnemiesInSight = false;
			
			CPropertyParser propParser = param.CustomLevelProperties;
			if (propParser != null) {
				mTargetItems = propParser.GetIntProperty("TargetItems");
			}

			string flashLightName = null;
			string flashLightModelName = null;
			TVector3 flashLightOffset = new TVector3();
			TVector3 flashLightModelOffset = new TVector3();
			float bounceHeight = 0.0f;

			// Missing template properties leave the defaults: null flashlight names, zero offsets
			// and zero bounce height.
			CPropertyParser templPropParser = (param.Template != null) ? param.Template.GetCustomProperties() : null;
			if (templPropParser != null) {
				flashLightName				= templPropParser.GetStringProperty("FlashLightName");
				flashLightOffset			= templPropParser.GetVector3Property("FlashLightOffset");
				flashLightModelName			= templPropParser.GetStringProperty("FlashLightModelName");
				flashLightModelOffset		= templPropParser.GetVector3Property("FlashLightModelOffset");
				bounceHeight				= templPropParser.GetFloatProperty("CameraBounceHeight");
				mEnduranceIncreaseRate		= templPropParser.GetFloatProperty("EnduranceIncreaseRate");
				mEnduranceDecreaseRate		= templPropParser.GetFloatProperty("EnduranceDecreaseRate");
			}

			mCamera = new CPlayerCamera((int) ESubEntityId.Camera, param.LocalIndex, false, flashLightName, flashLightModelName, flashLightModelOffset, flashLightOffset, bounceHeight);
			
			// The camera is registered as a sub-entity under the Camera id.
			AddSubEntity(mCamera);

			
			// Profile settings are read here and read again whenever the game is unpaused.
			CProfileData profileData = GetProfileData();
			if (profileData != null) {
				mInvertYAxis = profileData.YAxisInverted;
				mAimingSensitivity = GetAimingSensitivity(profileData);
				mRumbleEnabled = profileData.RumbleEnabled;
			}

			// These ids are the keys PlaySounds later uses to look the sources up.
			AddSoundSource((int) ESoundId.FootStep, "PlayerFootStep");
			AddSoundSource((int) ESoundId.Breathing, "PlayerBreathing");
			AddSoundSource((int) ESoundId.HeartBeat, "HeartBeat");
		}

		public override void Release() {
			base.Release();
		}

		private CProfileData GetProfileData() {
			return ControllerManager.GetProfileData<CProfileData>(ControllerId);
		}

		private TVector2 GetAimingSensitivity(CProfileData profileData) {
			// Each axis starts at 1. High multiplies by the template's look factor, Low divides by
			// it, and any other value leaves 1. For example, a factor of 2 gives 2 for High and
			// 0.5 for Low.
			TVector2 retval = new TVector2(1.0f, 1.0f);

			if (profileData != null && CharacterTemplate != null) {
				int xSensitivity = profileData.AimingSensitivityX;
				switch (xSensitivity) {
					case (int) EAimingSensitivity.High: retval.X *= CharacterTemplate.LookSensitivityFactor.X; break;
					case (int) EAimingSensitivity.Low: retval.X /= CharacterTemplate.LookSensitivityFactor.X; break;
					default: break;
				}

				int ySensitivity = profileData.AimingSensitivityY;
				switch (ySensitivity) {
					case (int) EAimingSensitivity.High: retval.Y *= CharacterTemplate.LookSensitivityFactor.Y; break;
					case (int) EAimingSensitivity.Low: retval.Y /= CharacterTemplate.LookSensitivityFactor.Y; break;
					default: break;
				}
			}

			return retval;
		}

		protected override void Restart() {
			base.Restart();
		}

		protected override void InitCameras() {
			base.InitCameras();

			// Activate comes first because the Position and LookAtVector setters only take effect
			// once the current camera is enabled.
			mCamera.Activate();
			mCamera.Position = Position;
			mCamera.LookAtVector = new TVector3(CharacterParams.WorldMatrix.Forward);
			mCamera.FlashLightDown = false;
			mCamera.FlashLightColorFactor = 0.0f;
			mCamera.Speed = 0.0f;
			mCamera.SnapFlashLight();
		}

		protected override void EnableDisplay(bool enable) {
			base.EnableDisplay(enable);
			CPlayerDisplay pd = Display as CPlayerDisplay;
			if (pd != null) {
				pd.UpdateDamageDisplay(Damage);
			}
		}


		public override void Update(TTime elapsed) {
			base.Update(elapsed);
		}

		protected override void OnPause(bool pause) {
			base.OnPause(pause);
			// Reloading on resume makes settings changed during the pause take effect.
			if (!pause) {
				CProfileData profileData = GetProfileData();
				if (profileData != null) {
					mInvertYAxis = profileData.YAxisInverted;
					mAimingSensitivity = GetAimingSensitivity(profileData);
					mRumbleEnabled = profileData.RumbleEnabled;
				}
			}
		}

		//.. Game Logic .................................................................................................

		protected override void OnTrigger(CTrigger trigger) {
			base.OnTrigger(trigger);
			// A Bible pickup is disabled first so it can only be counted once.
			if (trigger.Id == (int) ETriggerId.Bible) {
				trigger.Disable();
				++mPickedItems;
				ShowItemCounter();
				SoundPlayer.PlaySound("Bible");
			} else if (trigger.Id == 2 && Display != null) {
				Display.ClearTimedWindows();
				Display.ShowWindow("Purchase", true, TTime.FromMilliseconds(500));
			}
		}

		public void ChangeCamera() {
			mCamera.Change();
		}

		public void ShowMarketplaceDialog() {
			CPlayerDisplay display = Display as CPlayerDisplay;
			// The marketplace is offered only while the Purchase window is visible. Otherwise the
			// call does nothing.
			bool open = (display != null) ? display.PurchaseWindowOpen : false;

			IController controller = ControllerManager.GetController(ControllerId);
			if (open) {
				if (controller != null && controller.CanPurchase) {
					CPlatform.ShowMarketplaceDialog(controller.PlayerIndex);
				} else {
					LayerManager.OpenLayer("PurchaseNotAllowedDialog", null);
				}
			}
		}

		public void Walk(TVector2 direction) {
			// Movement is applied only with the first-person camera active, in the playing state,
			// and when not frozen.
			if (mCamera.IsFirstPerson && CharacterTemplate != null && IsPlaying && !mFrozen) {
				float speed = CharacterTemplate.WalkSpeed;
				float effectiveSpeed = speed;
				
				mRunningForward = Running && (direction.Y > 0);
				if (mRunningForward) {
					// Endurance above 0.5 allows full run speed; below that the run blend scales
					// linearly. For example, endurance 0.25 gives factor 0.5, halfway between walk
					// and run speed.
					float factor = (mEndurance > 0.5f) ? 1.0f : mEndurance * 2.0f;
					effectiveSpeed = CMath.Lerp(speed, CharacterTemplate.RunSpeed, factor);
				}
			
				TVector3 cameraLook = mCamera.LookAtVector;
				// Dropping the vertical component keeps pitch from tilting the movement, and the
				// vector is normalized after that. Strafing always uses plain walk speed.
				cameraLook.Y = 0;

				TVector3 walkVelocity = (cameraLook.GetNormalized() * direction.Y * effectiveSpeed);
				TVector3 strafeVelocity = (mCamera.RightVector * direction.X * speed);
			
				TVector3 totalVelocity = walkVelocity + strafeVelocity;

				// The velocity is replaced each call, not accumulated.
				LinearVelocity = totalVelocity;
			}
		}

		public void Look(TVector2 analog) {
			if (CharacterTemplate != null && IsPlaying && !mFrozen) {
				// Scaling by frame time makes the look speed a rate per second. With inverted Y
				// the pitch input is negated.
				float time = ElapsedTime.FloatSeconds;
				
				XnaVector2 maxLookSpeed = CharacterTemplate.LookSpeed;
				float yawIncrement = analog.X * maxLookSpeed.X * time * mAimingSensitivity.X;
				mCamera.LookHorizontal(new TAngle(yawIncrement, TAngle.EUnits.Radians));
				
				float pitchIncrement = ((mInvertYAxis ? -analog.Y : analog.Y) * maxLookSpeed.Y) * time * mAimingSensitivity.Y;
				mCamera.LookVertical(new TAngle(pitchIncrement, TAngle.EUnits.Radians));
			}
		}

		protected override void OnEnterPlayingState() {
			base.OnEnterPlayingState();
			mEndurance = 1.0f;
			Running = false;
			mRunningForward = false;
			ResetItemCounter();
		}

		protected override int OnLoopPlayingState(TTime elapsed) {
			int eventId = base.OnLoopPlayingState(elapsed);
			float velocity = LinearVelocity.Length;

			// The camera follows the body, and then the body faces where the camera looks.
			mCamera.Position = Position;
			mCamera.FlashLightDown = mRunningForward;
			mCamera.Speed = velocity;

			ForwardVector = mCamera.LookAtVector;
			
			DetectEnemies(elapsed);

			float increment = mRunningForward ? -mEnduranceDecreaseRate : mEnduranceIncreaseRate;
			// For example, with a decrease rate of 0.2, one second of running takes endurance from
			// 1.0 to 0.8.
			mEndurance = CMath.Clamp(mEndurance + increment * elapsed.FloatSeconds, 0.0f, 1.0f);

			PlaySounds(velocity);
			UpdateRunningRumble();

			// Cleared after the sounds and rumble have used this frame's value, so the next frame
			// runs only if Walk sets it again.
			mRunningForward = false;
			// Full damage replaces whatever event the base loop returned.
			if (FullDamage) {
				eventId = (int) CGameCharacter.EEvent.LocalGameOver;
			}
			return eventId;
		}

		protected override void OnLeavePlayingState() {
			// Reads the playing-state loop time before the base leaves the state.
			mLevelTime = StateMachine.CurrentStateLoopTime;

			mCamera.FlashLightDown = false;
			mCamera.Speed = 0.0f;

			base.OnLeavePlayingState();
		}

		protected override void OnEnterFinishedState() {
			base.OnEnterFinishedState();
		}

		protected override int OnLoopFinishedState(TTime elapsed) {
			int eventId = base.OnLoopFinishedState(elapsed);

			if (FullDamage) {
				// The fall spreads over 4 seconds; the flashlight color factor reaches full at 2
				// seconds. For example, at 2 s fallFactor is 0.5 and the color factor is 1.0.
				float fallFactor = CMath.Clamp(StateMachine.CurrentStateLoopTime.FloatSeconds / 4.0f, 0.0f, 1.0f); 
				mCamera.Fall(fallFactor);
				mCamera.FlashLightColorFactor = CMath.Clamp(fallFactor * 2.0f, 0.0f, 1.0f);
			}

			return eventId;
		}

		//...............................................................................................................

		private void ResetItemCounter() {
			// The count is reset even when there is no display; only the message needs one.
			mPickedItems = 0;
			if (Display != null) {
				mMessageText.Length = 0;
				mMessageText.AppendFormat("  Find the {0} Bibles", mTargetItems);
				Display.ChangeLabelText("Message", mMessageText);
				Display.ShowWindow("Message", true, TTime.FromMilliseconds(5000));
			}
		}

		private void ShowItemCounter() {
			if (Display != null) {
				int itemsLeft = mTargetItems - mPickedItems;
				
				mMessageText.Length = 0;
				// Nothing is shown once no items are left, and a single remaining item gets its
				// own wording.
				if (itemsLeft > 1) {
					mMessageText.AppendFormat("  {0} Bibles left to find", itemsLeft);
				} else if (itemsLeft == 1) {
					mMessageText.Append("    One Bible left to find");
				}
				
				if (itemsLeft > 0) {
					Display.ChangeLabelText("Message", mMessageText);
					Display.ShowWindow("Message", true, TTime.FromMilliseconds(7000));
				}
			}
		}
		
		//.. CGameCharacter implementation ..............................................................................

		protected override bool ObjectiveAchieved {
			get {
				// Using >= means extra pickups still count as success.
				return mPickedItems >= mTargetItems;
			}
		}

		protected override float LevelProgress {
			get {
				// Max with 1 avoids dividing by zero when the target is 0. For example, 3 of 8
				// items gives 0.375.
				int target = CMath.Max(mTargetItems, 1);
				return CMath.Clamp((float) mPickedItems / target, 0.0f, 1.0f);
			}
		}

		protected override CLevelResults.TEntry GetLevelResults(bool success) {
			CLevelResults.TEntry retval = new CLevelResults.TEntry(Name);
			retval.mScore = mPickedItems;
			retval.mMaxScore = mTargetItems;
			retval.mTime = mLevelTime;

			return retval;
		}

		protected override void StoreLevelResultsInProfile(int levelIndex, bool success) {
			CProfileData profileData = GetProfileData();
			if (profileData != null && success) {
				// LevelReached never decreases; succeeding on level index 2 raises it to at least
				// 3.
				profileData.LevelReached = CMath.Max(profileData.LevelReached, levelIndex + 1);
			}
		}

		protected override void SubmitScores(bool success) {
			if (CharacterParams.PublishScores) {
				// The score is the level time in milliseconds, sent to both the global and the
				// local board.
				int time = (int) mLevelTime.Milliseconds;
				ScoreBoardManager.InsertGlobalScore(CharacterParams.GameModeId, CharacterParams.StageId, Name, time);
				ScoreBoardManager.InsertLocalScore(CharacterParams.GameModeId, CharacterParams.StageId, Name, time);
			}
		}

		protected override void OnIncreasedDamage() {
			base.OnIncreasedDamage();
			// Refreshes the fire overlay and sky tint for the new damage, then pulses the impact
			// rumble.
			CPlayerDisplay pd = Display as CPlayerDisplay;
			if (pd != null) {
				pd.UpdateDamageDisplay(Damage);
			}
			ApplyImpactRumble();
		}

		private void PlaySounds(float velocity) {
			CSource sound = GetSoundSource((int) ESoundId.FootStep);
			if (sound != null && velocity > 0.0f) {
				float baseVelocity = 1.0f;
				float velocityRatio = velocity / baseVelocity;
				// With a base velocity of 1 the footstep gap is 1 / speed seconds. For example, a
				// speed of 4 lets a stopped step replay after 0.25 s.
				float soundInterval = 1.0f / velocityRatio;

				if (sound.IsStopped) {
					TTime stoppedTime = sound.StoppedTime;
					if (stoppedTime.FloatSeconds > soundInterval) {
						sound.Play();
					}
				}
			}

			sound = GetSoundSource((int) ESoundId.Breathing);
			if (sound != null && mEndurance < 1.0f) {
				// Breaths come closer together as endurance drops; endurance 0.5 gives a 0.4 s
				// gap. Volume is 1 - endurance, but never below 0.1.
				float soundInterval = mEndurance * 0.8f; 
				if (sound.IsStopped) {
					if (sound.StoppedTime.FloatSeconds > soundInterval) {
						sound.Volume = CMath.Max(1.0f - mEndurance, 0.1f);
						sound.Play(CMath.Round(mEndurance));
					}
				}
			}
			
			sound = GetSoundSource((int) ESoundId.HeartBeat);
			// The heartbeat restarts as soon as it stops while endurance is below 1.
			if (mEndurance < 1.0f && sound != null && sound.IsStopped) {
				sound.Volume = CMath.Max(1.0f - mEndurance, 0.1f);
				sound.Play();
			}
		}

		private void UpdateRunningRumble() {
			IController controller = ControllerManager.GetController(ControllerId);
			if (controller != null && mRumbleEnabled) {
				// The right motor hums at 0.15 while running forward and is set to 0 otherwise,
				// every frame.
				controller.RightMotorVibrationAmount = mRunningForward ? 0.15f : 0.0f;
				controller.RightMotorVibrationTimer = new TTime();
			}
		}

		private void ApplyImpactRumble() {
			IController controller = ControllerManager.GetController(ControllerId);
			if (controller != null && mRumbleEnabled) {
				// Full-strength left motor pulse for 200 ms.
				controller.LeftMotorVibrationAmount = 1.0f;
				controller.LeftMotorVibrationTimer = TTime.FromMilliseconds(200);
			}
		}

		private void DetectEnemies(TTime elapsed) {
			CArray<TSharedCharacterData> sharedData = CharacterParams.SharedData;
			int size = sharedData.Size;

			int numVisible = 0;
			for (int i = 0; i < size; ++i) {
				TSharedCharacterData e = sharedData.Get(i);

				// Skips local characters and this entity itself.
				if (!e.mIsLocal && e.mEntityId != Id) {
					bool inSight = false;
					// The visibility test aims at a point 60% up the capsule.
					TVector3 enemyTarget = e.mPosition + new TVector3(0.0f, e.mCapsuleHeight * 0.6f, 0.0f);
				
					if (mCamera.SphereInFrustum(enemyTarget, e.mCapsuleRadius, true)) {
						inSight = true;
						++numVisible;
					}

					CGameCharacter character = World.GetEntityAs<CGameCharacter>(e.mEntityId);
					if (character != null) {
						// The flag is written on every matching world entity each frame, so it is
						// also cleared when the entity leaves sight.
						character.InCameraFrustum = inSight;
					}
				}
			}

			mEnemiesInSight = numVisible > 0;
		}

		public override void Freeze(TVector3 lookAtTarget) {
			if (!mFrozen) {
				mFrozen = true;
				ResetLinearVelocity();
				// The LookAtVector setter keeps only the horizontal angle and resets pitch. The
				// camera turns to face the target's direction on the ground plane.
				mCamera.LookAtVector = (lookAtTarget - mCamera.Position).GetNormalized();
				mCamera.HideFlashLightModel();
			}
		}
	}
}
