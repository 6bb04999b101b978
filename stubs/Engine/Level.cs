// The stand-in for the maker's engine: the game mode layer, the level and its characters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Engine.Animation;
using Engine.Audio;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Logic;
using Engine.Logic.API;
using Engine.Physics;
using Engine.Physics.API;
using Microsoft.Xna.Framework;

namespace Engine.Games.Action
{
	/// <summary>The layer that plays the levels of the single player mode; its action groups take the input.</summary>
	public class CGameMode : CLayer, IGameMode
	{
		private readonly List<CActionGroup> mGroups = new List<CActionGroup>();
		private CLevel mLevel;
		private int mLevelIndex;

		public string ParentMenuName { get; set; }

		public CGameMode(CLayerParams param) : base(param) { }

		protected virtual IFreeCamera FreeCamera { get { return null; } }

		protected void AddInputActionGroup(CActionGroup group) { mGroups.Add(group); }

		internal override void HandleInput(CInputFrame frame)
		{
			foreach (CActionGroup group in mGroups)
			{
				frame.Dispatch(group, EControllerId.One);
			}
		}

		protected void SelectLevel(int levelIndex) { mLevelIndex = levelIndex; }

		/// <summary>Opens the loading screen with the level's description, builds the level, closes the screen and plays.</summary>
		protected void StartLevel()
		{
			CLevelParams param = CActionGame.Levels[mLevelIndex];
			LayerManager.OpenLayer("LoadingScreen", param.Description);
			mLevel = CReflectionHelper.CreateInstance<CLevel>(Host.Attr(param.Element, "Class"), param);
			mLevel.Load(this);
			IFreeCamera freeCamera = FreeCamera;
			if (freeCamera != null)
			{
				CameraManager.EnableCamera(freeCamera, false);
			}
			LayerManager.CloseLayer("LoadingScreen");
			mLevel.Play();
		}

		public void PauseLevel(bool pause)
		{
			if (mLevel != null)
			{
				mLevel.Pause(pause);
			}
		}

		public virtual void QuitLevel(bool closingAllLayers)
		{
			if (mLevel != null)
			{
				mLevel.Release();
				mLevel = null;
			}
		}

		public CCharacter GetLocalCharacter(EControllerId controllerId)
		{
			return mLevel != null ? mLevel.Characters.FirstOrDefault(c => c.IsLocal && c.ControllerId == controllerId) : null;
		}

		protected void OnPause(TAction action, EControllerId controllerId) { LayerManager.OpenLayer("PauseMenu", this); }

		public override void Update(TTime elapsed)
		{
			base.Update(elapsed);
			if (mLevel != null)
			{
				mLevel.Tick(elapsed);
			}
		}

		protected internal override void OnClose(bool closingAllLayers)
		{
			if (mLevel != null)
			{
				mLevel.Release();
				mLevel = null;
			}
			if (!closingAllLayers && ParentMenuName != null)
			{
				LayerManager.OpenLayer(ParentMenuName);
			}
		}

		protected internal override void OnGamePurchased()
		{
			if (mLevel != null)
			{
				mLevel.OnGamePurchased();
			}
		}
	}

	/// <summary>Loading, Playing, Finishing (a few seconds) and Results, which ends when its dialog closes.</summary>
	public class CLevel
	{
		public enum EState
		{
			Loading,
			Playing,
			Finishing,
			Results,
		}

		private static readonly TTime kFinishingTime = TTime.FromSeconds(4.0f);

		internal static CLevel Current;

		private readonly CLevelParams mParams;
		private readonly CArray<TSharedCharacterData> mSharedData = new CArray<TSharedCharacterData>();
		private CGameMode mMode;
		private EState mState;
		private TTime mStateTime;
		private bool mPaused;
		private bool mSuccess;

		internal List<CCharacter> Characters = new List<CCharacter>();

		public CLevel(CLevelParams param) { mParams = param; }

		internal void Load(CGameMode mode)
		{
			mMode = mode;
			Current = this;
			SetState(EState.Loading);
			Simulator.Load(mParams.Arena);
			CameraManager.Load(mParams.Arena);
			SceneManager.Load(mParams.Arena);
			CCharacterManager manager = CReflectionHelper.CreateInstance<CCharacterManager>(Host.Attr(mParams.Element, "CharacterManager"), mParams);
			Characters = manager.CreateCharacters(new CArena(mParams.Arena), mSharedData);
			World.Entities.Clear();
			World.Entities.AddRange(Characters);
			foreach (CCharacter character in Characters)
			{
				if (character.IsLocal)
				{
					character.InitCameras();
				}
				character.EnableDisplay(true);
			}
			OnFinalLoadingStep();
		}

		internal void Play() { SetState(EState.Playing); }

		internal void Release()
		{
			foreach (CCharacter character in Characters)
			{
				character.EnableDisplay(false);
				character.Release();
			}
			Characters.Clear();
			World.Entities.Clear();
			Simulator.Reset();
			if (Current == this)
			{
				Current = null;
			}
		}

		internal void Pause(bool pause)
		{
			if (mPaused != pause)
			{
				mPaused = pause;
				foreach (CCharacter character in Characters)
				{
					character.OnPause(pause);
				}
			}
		}

		internal void Tick(TTime elapsed)
		{
			if (!mPaused)
			{
				Update(elapsed);
			}
		}

		private void SetState(EState state)
		{
			mState = state;
			mStateTime = TTime.Zero;
			Host.Print("level " + mParams.Name + " " + state);
			switch (state)
			{
				case EState.Playing:
					FillSharedData();
					foreach (CCharacter character in Characters)
					{
						character.BeginPlaying();
					}
					OnEnterPlayingState();
					break;
				case EState.Finishing:
					foreach (CCharacter character in Characters)
					{
						character.Finish();
					}
					OnEnterFinishingState();
					break;
				case EState.Results:
					OnEnterResultsState();
					break;
			}
		}

		private void FillSharedData()
		{
			for (int i = 0; i < Characters.Count; ++i)
			{
				mSharedData.Set(i, Characters[i].SharedData);
			}
		}

		protected virtual void Update(TTime elapsed)
		{
			mStateTime += elapsed;
			if (mState == EState.Playing || mState == EState.Finishing)
			{
				FillSharedData();
				foreach (CCharacter character in Characters.ToList())
				{
					character.Update(elapsed);
				}
			}
			if (mState == EState.Playing)
			{
				List<CCharacter> locals = Characters.Where(c => c.IsLocal).ToList();
				if (locals.Any(c => c.LastEvent == (int)CCharacter.EEvent.LocalGameOver))
				{
					mSuccess = false;
					SetState(EState.Finishing);
				}
				else if (locals.All(c => c.ObjectiveAchieved))
				{
					mSuccess = true;
					SetState(EState.Finishing);
				}
			}
			else if (mState == EState.Finishing && mStateTime >= kFinishingTime)
			{
				SetState(EState.Results);
			}
			else if (mState == EState.Results && !LayerManager.IsLayerOpen("LevelResultsDialog"))
			{
				mMode.QuitLevel(false);
			}
		}

		protected virtual void OnFinalLoadingStep() { }

		protected internal virtual void OnGamePurchased() { }

		/// <summary>Plays the level's intro voice through the game's voice player.</summary>
		protected virtual void OnEnterPlayingState()
		{
			string voice = Host.Attr(mParams.Element, "IntroVoice");
			if (voice != null && CActionGame.VoicePlayer != null)
			{
				CActionGame.VoicePlayer.Play(voice);
			}
		}

		protected virtual void OnEnterFinishingState() { }

		/// <summary>Stores the results in the profile, submits the scores on success and shows the results.</summary>
		protected virtual void OnEnterResultsState()
		{
			CLevelResults results = new CLevelResults { LevelDescription = mParams.Description, ObjectiveAchieved = mSuccess };
			foreach (CCharacter character in Characters.Where(c => c.IsLocal))
			{
				character.StoreLevelResultsInProfile(mParams.Index, mSuccess);
				if (mSuccess)
				{
					character.SubmitScores(true);
				}
				results.Add(character.GetLevelResults(mSuccess));
			}
			CCommonProfileData profile = ControllerManager.Profile;
			if (profile != null)
			{
				profile.Save(CActionGame.SaveFolder);
			}
			LayerManager.OpenLayer("LevelResultsDialog", results);
		}

		protected virtual void Restart()
		{
			foreach (CCharacter character in Characters)
			{
				character.Restart();
			}
		}

		protected void DisableTriggers(int material)
		{
			foreach (CTrigger trigger in Simulator.Triggers.Where(t => t.Material == material))
			{
				trigger.Disable();
			}
		}

		protected IBody GetSceneryCollisionModel(string name) { return Simulator.Bodies.FirstOrDefault(b => b.Name == name); }

		internal void PrintCharacters()
		{
			foreach (CCharacter character in Characters)
			{
				Host.Print(character.Name + " at " + character.Position
					+ (character.IsLocal ? " heading " + Math.Round(character.ForwardVector.AngleXZ.Degrees) : ""));
			}
		}
	}

	/// <summary>
	/// A character of the level: a Playing/Finished state machine, a capsule moved by its velocity
	/// and blocked by scenery, triggers, animations with events, sounds and sub entities.
	/// </summary>
	public class CCharacter : CEntity
	{
		public enum EEvent
		{
			None,
			LocalGameOver,
		}

		private enum EMainState
		{
			Playing,
			Finished,
		}

		private class TAnimation
		{
			public string Name;
			public float Length;
			public bool Loop;
			public float[] Events;
		}

		private readonly Dictionary<int, CSource> mSounds = new Dictionary<int, CSource>();
		private readonly Dictionary<int, AnimationEventHandler[]> mAnimationHandlers = new Dictionary<int, AnimationEventHandler[]>();
		private readonly Dictionary<int, TAnimation> mAnimations = new Dictionary<int, TAnimation>();
		private readonly List<CEntity> mSubEntities = new List<CEntity>();
		private readonly HashSet<CTrigger> mInsideTriggers = new HashSet<CTrigger>();
		private readonly CBotGuide mBotGuide = new CBotGuide();
		private readonly int mMaterial;
		private float mAnimationTime;
		private TVector3 mForward = new TVector3(0, 0, 1);

		public string Name { get; private set; }
		public CCharacterParams CharacterParams { get; private set; }
		public CCharacterTemplate CharacterTemplate { get; private set; }
		public EControllerId ControllerId { get; private set; }
		public CCharacterDisplayLayer Display { get; private set; }
		public CStateMachine StateMachine { get; private set; }
		public CPathFinder PathFinder { get; private set; }
		public float Damage { get; private set; }
		public TVector3 Position { get; set; }
		public TVector3 LinearVelocity { get; set; }
		public bool Visible { get; set; }
		public bool CapsuleEnabled { get; set; }
		public float CapsuleRadius { get; private set; }
		public float CapsuleHeight { get; private set; }
		public int CurrentAnimationId { get; private set; }
		internal int LastEvent;
		internal bool IsLocal { get { return CharacterParams.Owner == CCharacterParams.EOwner.Player; } }

		public CCharacter(CCharacterParams param) : base(param.EntityId)
		{
			CharacterParams = param;
			CharacterTemplate = param.Template;
			Name = param.Name;
			ControllerId = EControllerId.One;
			PathFinder = new CPathFinder();
			Position = new TVector3(param.WorldMatrix.Translation);
			mForward = new TVector3(param.WorldMatrix.Forward);
			Visible = true;
			CapsuleEnabled = true;
			XElement template = param.Template.Element;
			CapsuleRadius = Host.FloatAttr(template, "CapsuleRadius");
			CapsuleHeight = Host.FloatAttr(template, "CapsuleHeight");
			mMaterial = (int)Host.FloatAttr(template, "Material");
			foreach (XElement e in template.Elements("Animation"))
			{
				mAnimations[(int)Host.FloatAttr(e, "Id")] = new TAnimation
				{
					Name = Host.Attr(e, "Name"),
					Length = Host.FloatAttr(e, "Length"),
					Loop = Host.Attr(e, "Loop") == "true",
					Events = Host.Attr(e, "Events", "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Host.ParseFloat).ToArray(),
				};
			}
			StateMachine = new CStateMachine();
			StateMachine.AddState(new TState((int)EMainState.Playing, OnEnterPlayingState,
				elapsed => { LastEvent = OnLoopPlayingState(elapsed); return (int)EMainState.Playing; }, OnLeavePlayingState));
			StateMachine.AddState(new TState((int)EMainState.Finished, OnEnterFinishedState,
				elapsed => { OnLoopFinishedState(elapsed); return (int)EMainState.Finished; }, () => { }));
		}

		public bool IsPlaying { get { return StateMachine.CurrentStateId == (int)EMainState.Playing; } }
		public bool FullDamage { get { return Damage >= 1.0f; } }
		public IBotGuide BotGuide { get { return mBotGuide; } }

		public TVector3 ForwardVector
		{
			get { return mForward; }
			set { mForward = value; }
		}

		internal TSharedCharacterData SharedData
		{
			get
			{
				return new TSharedCharacterData
				{
					mEntityId = Id,
					mIsLocal = IsLocal,
					mPosition = Position,
					mForwardVector = mForward,
					mCapsuleHeight = CapsuleHeight,
					mCapsuleRadius = CapsuleRadius,
					mLevelProgress = LevelProgress,
				};
			}
		}

		internal void BeginPlaying() { StateMachine.Begin((int)EMainState.Playing); }

		internal void Finish() { StateMachine.Begin((int)EMainState.Finished); }

		public void ResetLinearVelocity() { LinearVelocity = TVector3.Zero; }

		public void AddSubEntity(CEntity entity) { mSubEntities.Add(entity); }

		public void AddSoundSource(int id, string soundName) { mSounds[id] = new CSource(soundName); }

		public CSource GetSoundSource(int id)
		{
			CSource source;
			return mSounds.TryGetValue(id, out source) ? source : null;
		}

		/// <summary>Handler i is called with i when the animation passes its event time i.</summary>
		public void RegisterAnimationEventHandlers(int animationId, params AnimationEventHandler[] handlers)
		{
			mAnimationHandlers[animationId] = handlers;
		}

		public void PlayAnimation(int animationId, bool restart)
		{
			TAnimation animation;
			if ((animationId != CurrentAnimationId || restart) && mAnimations.TryGetValue(animationId, out animation))
			{
				CurrentAnimationId = animationId;
				mAnimationTime = 0.0f;
				Host.Print(Name + " plays " + animation.Name);
			}
		}

		public void AdvanceBotGuide(TTime elapsed, float distance) { mBotGuide.Advance(Position, distance); }

		public void IncreaseDamage(float amount)
		{
			Damage = Math.Min(1.0f, Damage + amount);
			OnIncreasedDamage();
		}

		public override void Release()
		{
			foreach (CEntity entity in mSubEntities)
			{
				entity.Release();
			}
			mSubEntities.Clear();
		}

		/// <summary>Moves the capsule, advances the animation, updates the sub entities, then runs the state machine.</summary>
		public override void Update(TTime elapsed)
		{
			float seconds = elapsed.FloatSeconds;
			if (seconds > 0.0f)
			{
				Move(seconds);
				AdvanceAnimation(seconds);
			}
			foreach (CEntity entity in mSubEntities)
			{
				entity.Update(elapsed);
			}
			StateMachine.Update(elapsed);
		}

		private BoundingBox CapsuleBox(TVector3 position)
		{
			return new BoundingBox(
				new Vector3(position.X - CapsuleRadius, position.Y + 0.05f, position.Z - CapsuleRadius),
				new Vector3(position.X + CapsuleRadius, position.Y + CapsuleHeight, position.Z + CapsuleRadius));
		}

		private void Move(float seconds)
		{
			TVector3 step = LinearVelocity * seconds;
			if (!CapsuleEnabled)
			{
				Position += step;
				return;
			}
			TVector3 position = Position;
			foreach (TVector3 axis in new[] { new TVector3(step.X, 0, 0), new TVector3(0, step.Y, 0), new TVector3(0, 0, step.Z) })
			{
				if (!Simulator.Blocked(mMaterial, CapsuleBox(position + axis)))
				{
					position += axis;
				}
			}
			Position = position;

			BoundingBox capsule = CapsuleBox(position);
			foreach (CTrigger trigger in Simulator.Triggers.ToList())
			{
				bool inside = trigger.Enabled && trigger.Sphere.Intersects(capsule);
				if (inside && mInsideTriggers.Add(trigger))
				{
					OnTrigger(trigger);
				}
				else if (!inside)
				{
					mInsideTriggers.Remove(trigger);
				}
			}
		}

		private void AdvanceAnimation(float seconds)
		{
			TAnimation animation;
			if (!mAnimations.TryGetValue(CurrentAnimationId, out animation))
			{
				return;
			}
			int id = CurrentAnimationId;
			float from = mAnimationTime;
			float to = from + seconds;
			FireEvents(id, animation, from, Math.Min(to, animation.Length));
			if (to >= animation.Length && animation.Loop && animation.Length > 0.0f)
			{
				to -= animation.Length;
				FireEvents(id, animation, 0.0f, to);
			}
			if (id == CurrentAnimationId && mAnimationTime == from)
			{
				mAnimationTime = Math.Min(to, animation.Length);
			}
		}

		private void FireEvents(int id, TAnimation animation, float from, float to)
		{
			AnimationEventHandler[] handlers;
			if (!mAnimationHandlers.TryGetValue(id, out handlers))
			{
				return;
			}
			for (int i = 0; i < animation.Events.Length && i < handlers.Length; ++i)
			{
				if (animation.Events[i] >= from && animation.Events[i] < to && handlers[i] != null && CurrentAnimationId == id)
				{
					handlers[i](i);
				}
			}
		}

		protected internal virtual void Restart()
		{
			Damage = 0.0f;
			LinearVelocity = TVector3.Zero;
		}

		protected internal virtual void InitCameras() { }

		/// <summary>Opens or closes the display layer that the template names.</summary>
		protected internal virtual void EnableDisplay(bool enable)
		{
			string layer = Host.Attr(CharacterTemplate.Element, "Display");
			if (layer == null)
			{
				return;
			}
			if (enable)
			{
				LayerManager.OpenLayer(layer, this);
				Display = LayerManager.GetOpenLayer(layer) as CCharacterDisplayLayer;
			}
			else
			{
				LayerManager.CloseLayer(layer);
				Display = null;
			}
		}

		protected internal virtual void OnPause(bool pause) { }

		protected virtual void OnEnterPlayingState() { }

		protected virtual int OnLoopPlayingState(TTime elapsed) { return (int)EEvent.None; }

		protected virtual void OnLeavePlayingState() { }

		protected virtual void OnEnterFinishedState() { }

		protected virtual int OnLoopFinishedState(TTime elapsed) { return (int)EEvent.None; }

		protected virtual void OnTrigger(CTrigger trigger) { }

		protected virtual void OnIncreasedDamage() { }

		protected internal virtual bool ObjectiveAchieved { get { return false; } }

		protected internal virtual float LevelProgress { get { return 0.0f; } }

		protected internal virtual CLevelResults.TEntry GetLevelResults(bool success) { return new CLevelResults.TEntry(Name); }

		protected internal virtual void StoreLevelResultsInProfile(int levelIndex, bool success) { }

		protected internal virtual void SubmitScores(bool success) { }
	}
}
