// The stand-in for the maker's engine: game mode, levels, characters, profiles and the player's display.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Engine.Animation;
using Engine.Audio;
using Engine.Graphics;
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
	public interface IVoicePlayer
	{
		void Play(string sampleName);
		void Play(string sampleName, float pan);
	}

	public interface IGameMode
	{
		void PauseLevel(bool pause);
		void QuitLevel(bool closingAllLayers);
	}

	/// <summary>The signed-in player's settings, as spinner indexes, saved to a file of the save folder.</summary>
	public class CCommonProfileData
	{
		public string UserName { get; private set; }
		public int MusicVolume = 8;
		public int SoundVolume = 8;
		public int InvertYAxis;
		public int AimingSensitivityX;
		public int AimingSensitivityY;
		public int Rumble = 1;

		public CCommonProfileData(string userName) { UserName = userName; }

		public bool YAxisInverted { get { return InvertYAxis == 1; } }
		public bool RumbleEnabled { get { return Rumble == 1; } }

		protected virtual void SaveData(BinaryWriter writer) { }

		protected virtual void LoadData(BinaryReader reader) { }

		private static string FileName(string folder, string userName) { return Path.Combine(folder, userName + ".profile"); }

		internal void Save(string folder)
		{
			Directory.CreateDirectory(folder);
			using (BinaryWriter writer = new BinaryWriter(File.Create(FileName(folder, UserName))))
			{
				foreach (int value in new[] { MusicVolume, SoundVolume, InvertYAxis, AimingSensitivityX, AimingSensitivityY, Rumble })
				{
					writer.Write(value);
				}
				SaveData(writer);
			}
			Host.Print("profile " + UserName + " saved");
		}

		internal void Load(string folder)
		{
			string file = FileName(folder, UserName);
			if (File.Exists(file))
			{
				using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
				{
					MusicVolume = reader.ReadInt32();
					SoundVolume = reader.ReadInt32();
					InvertYAxis = reader.ReadInt32();
					AimingSensitivityX = reader.ReadInt32();
					AimingSensitivityY = reader.ReadInt32();
					Rumble = reader.ReadInt32();
					LoadData(reader);
				}
			}
		}
	}

	/// <summary>Spinners that show the profile's values on open, write changes into it, and save it on close.</summary>
	public class COptionsMenu : CMenu
	{
		protected bool CopyFromProfile { get; private set; }
		protected bool SaveChanges { get; set; }

		public COptionsMenu(CLayerParams param) : base(param) { }

		protected CCommonProfileData GetProfileData() { return ControllerManager.GetProfileData<CCommonProfileData>(EControllerId.One); }

		protected internal override void OnOpen(object param)
		{
			base.OnOpen(param);
			CopyFromProfile = true;
			foreach (CSpinner spinner in Windows.OfType<CSpinner>())
			{
				System.Action<CSpinner, int> callback;
				if (mSpinnerCallbacks.TryGetValue(spinner.Name, out callback) && callback != null)
				{
					callback(spinner, spinner.CurrentIndex);
				}
			}
			CopyFromProfile = false;
		}

		protected internal override void OnClose(bool closingAllLayers)
		{
			CCommonProfileData profile = GetProfileData();
			if (SaveChanges && profile != null)
			{
				profile.Save(CActionGame.SaveFolder);
			}
			SaveChanges = false;
			base.OnClose(closingAllLayers);
		}

		private int Sync(CSpinner spinner, int spinnerValue, int profileValue)
		{
			if (CopyFromProfile)
			{
				spinner.CurrentIndex = profileValue;
				return profileValue;
			}
			SaveChanges = true;
			return spinnerValue;
		}

		protected void OnMusicVolume(CSpinner spinner, int spinnerValue)
		{
			CCommonProfileData p = GetProfileData();
			if (p != null) p.MusicVolume = Sync(spinner, spinnerValue, p.MusicVolume);
		}

		protected void OnSoundVolume(CSpinner spinner, int spinnerValue)
		{
			CCommonProfileData p = GetProfileData();
			if (p != null) p.SoundVolume = Sync(spinner, spinnerValue, p.SoundVolume);
		}

		protected void OnRumbleEnabled(CSpinner spinner, int spinnerValue)
		{
			CCommonProfileData p = GetProfileData();
			if (p != null) p.Rumble = Sync(spinner, spinnerValue, p.Rumble);
		}
	}

	/// <summary>A character's display layer; it does not capture input.</summary>
	public class CCharacterDisplayLayer : CDialog
	{
		public CCharacterDisplayLayer(CLayerParams param) : base(param) { }
	}

	public class CLevelResults
	{
		public const int kMaxNumLocalPlayers = 1;

		public struct TEntry
		{
			public string mPlayerName;
			public int mScore;
			public int mMaxScore;
			public TTime mTime;

			public TEntry(string playerName) { mPlayerName = playerName; mScore = 0; mMaxScore = 0; mTime = TTime.Zero; }
		}

		private readonly List<TEntry> mEntries = new List<TEntry>();

		public string LevelDescription { get; internal set; }
		public bool ObjectiveAchieved { get; internal set; }
		public int NumEntries { get { return mEntries.Count; } }

		public TEntry GetEntry(int index) { return mEntries[index]; }

		internal void Add(TEntry entry) { mEntries.Add(entry); }
	}

	public struct TSharedCharacterData
	{
		public int mEntityId;
		public bool mIsLocal;
		public TVector3 mPosition;
		public TVector3 mForwardVector;
		public float mCapsuleHeight;
		public float mCapsuleRadius;
		public float mLevelProgress;
	}

	/// <summary>A level of the single player mode in ActionGameParams, with its arena.</summary>
	public class CLevelParams
	{
		internal readonly XElement Element;
		internal readonly XElement Arena;
		public int Index { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public int GameModeId { get; private set; }
		public int StageId { get; private set; }
		internal bool TimeScores { get { return Host.Attr(Element, "Scores") == "Time"; } }

		internal CLevelParams(XElement element, int index, XElement arena)
		{
			Element = element;
			Arena = arena;
			Index = index;
			Name = Host.Attr(element, "Name");
			Description = Host.Attr(element, "Description");
			GameModeId = (int)Host.FloatAttr(element, "GameMode");
			StageId = (int)Host.FloatAttr(element, "Stage");
		}

		public CPropertyParser GetCustomProperties() { return new CPropertyParser(Element); }
	}

	public class CCharacterTemplate
	{
		internal readonly XElement Element;
		public float WalkSpeed { get; private set; }
		public float RunSpeed { get; private set; }
		public Vector2 LookSpeed { get; private set; }
		public Vector2 LookSensitivityFactor { get; private set; }

		internal CCharacterTemplate(XElement element)
		{
			Element = element;
			WalkSpeed = Host.FloatAttr(element, "WalkSpeed");
			RunSpeed = Host.FloatAttr(element, "RunSpeed");
			TVector3 look = Host.VectorAttr(element, "LookSpeed");
			LookSpeed = new Vector2(look.X, look.Y);
			TVector3 factor = Host.VectorAttr(element, "LookSensitivityFactor");
			LookSensitivityFactor = new Vector2(factor.X, factor.Y);
		}

		public CPropertyParser GetCustomProperties() { return new CPropertyParser(Element); }
	}

	public class TBotParams
	{
		public float AttackDistance;
		public float HitDistance;
		public float AttackDamage;
	}

	public class CCharacterParams
	{
		public enum EOwner
		{
			Player,
			Bot,
		}

		internal XElement Element;
		internal CArena Arena;
		internal int EntityId;
		internal string Name;
		public EOwner Owner { get; internal set; }
		public CCharacterTemplate Template { get; internal set; }
		public CPropertyParser CustomLevelProperties { get; internal set; }
		public int LocalIndex { get; internal set; }
		public Matrix WorldMatrix { get; internal set; }
		public CArray<TSharedCharacterData> SharedData { get; internal set; }
		public TBotParams BotParams { get; internal set; }
		public bool PublishScores { get; internal set; }
		public int GameModeId { get; internal set; }
		public int StageId { get; internal set; }
	}

	/// <summary>The level's scenery as the data gives it: boxes, bones, triggers and guide nodes.</summary>
	public class CArena
	{
		internal readonly XElement Element;

		internal CArena(XElement element) { Element = element; }

		public bool GetSceneryModelBoneTransform(string boneName, ref Matrix transform)
		{
			XElement bone = Element.Elements("Bone").FirstOrDefault(b => Host.Attr(b, "Name") == boneName);
			if (bone == null)
			{
				return false;
			}
			transform = Matrix.CreateTranslation(Host.VectorAttr(bone, "Position").ToXnaVector3());
			return true;
		}

		internal List<TVector3> GuideNodes { get { return Element.Elements("Node").Select(n => Host.VectorAttr(n, "Position")).ToList(); } }
	}

	public class CCharacterManager
	{
		private readonly CLevelParams mLevelParams;

		public CCharacterManager(CLevelParams param) { mLevelParams = param; }

		protected virtual Matrix GetStartingPosition(CCharacterParams characterParams, int index, int numCharacters, CArena arena)
		{
			return Matrix.Identity;
		}

		/// <summary>Creates the level's characters, each of its template's class, at its starting position.</summary>
		internal List<CCharacter> CreateCharacters(CArena arena, CArray<TSharedCharacterData> sharedData)
		{
			List<XElement> elements = mLevelParams.Element.Elements("Character").ToList();
			List<CCharacter> characters = new List<CCharacter>();
			int localIndex = 0;
			for (int i = 0; i < elements.Count; ++i)
			{
				XElement e = elements[i];
				CCharacterTemplate template = CActionGame.Templates[Host.Attr(e, "Template")];
				XElement bot = template.Element.Element("BotParams");
				CCharacterParams param = new CCharacterParams
				{
					Element = e,
					Arena = arena,
					EntityId = i + 1,
					Owner = Host.Attr(e, "Owner") == "Player" ? CCharacterParams.EOwner.Player : CCharacterParams.EOwner.Bot,
					Template = template,
					CustomLevelProperties = mLevelParams.GetCustomProperties(),
					SharedData = sharedData,
					BotParams = bot == null ? new TBotParams() : new TBotParams
					{
						AttackDistance = Host.FloatAttr(bot, "AttackDistance"),
						HitDistance = Host.FloatAttr(bot, "HitDistance"),
						AttackDamage = Host.FloatAttr(bot, "AttackDamage"),
					},
					GameModeId = mLevelParams.GameModeId,
					StageId = mLevelParams.StageId,
				};
				param.PublishScores = param.Owner == CCharacterParams.EOwner.Player;
				param.LocalIndex = param.PublishScores ? localIndex++ : -1;
				param.Name = param.PublishScores ? CActionGame.PlayerName : Host.Attr(e, "Name");
				param.WorldMatrix = GetStartingPosition(param, i, elements.Count, arena);
				sharedData.Add(new TSharedCharacterData());
				characters.Add(CReflectionHelper.CreateInstance<CCharacter>(Host.Attr(template.Element, "Class"), param));
			}
			return characters;
		}
	}

	public interface IBotGuide
	{
		TVector3 Position { get; }
		void ResetToFirstNode();
		void SetSpline(CCharacterParams param);
	}

	/// <summary>Walks the arena's guide nodes as a closed loop.</summary>
	internal class CBotGuide : IBotGuide
	{
		private List<TVector3> mNodes = new List<TVector3>();
		private int mNode;
		private float mOffset;

		public TVector3 Position
		{
			get
			{
				if (mNodes.Count == 0)
				{
					return TVector3.Zero;
				}
				TVector3 from = mNodes[mNode], to = mNodes[(mNode + 1) % mNodes.Count];
				return from + (to - from).GetNormalized() * mOffset;
			}
		}

		public void ResetToFirstNode() { mNode = 0; mOffset = 0.0f; }

		public void SetSpline(CCharacterParams param)
		{
			mNodes = param.Arena.GuideNodes;
			ResetToFirstNode();
		}

		/// <summary>Moves along the nodes until the guide is the given distance from the position.</summary>
		internal void Advance(TVector3 position, float distance)
		{
			for (int step = 0; step < 10000 && mNodes.Count > 1; ++step)
			{
				TVector3 delta = Position - position;
				delta.Y = 0.0f;
				if (delta.Length >= distance)
				{
					return;
				}
				mOffset += 0.1f;
				float length = (mNodes[(mNode + 1) % mNodes.Count] - mNodes[mNode]).Length;
				if (mOffset >= length)
				{
					mOffset -= length;
					mNode = (mNode + 1) % mNodes.Count;
				}
			}
		}
	}

	/// <summary>A straight line from the start point to the end point, on the ground plane.</summary>
	public class CPathFinder
	{
		public TVector3 StartPoint { get; set; }
		public TVector3 EndPoint { get; set; }

		private TVector3 Flat
		{
			get
			{
				TVector3 delta = EndPoint - StartPoint;
				delta.Y = 0.0f;
				return delta;
			}
		}

		public bool ValidWalkDirection { get { return Flat.Length > 0.001f; } }
		public TVector3 WalkDirection { get { return Flat.GetNormalized(); } }

		public bool EndPointReached(float distance) { return Flat.Length <= distance; }
	}
}
