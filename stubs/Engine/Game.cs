// The stand-in for the maker's engine: the console host, the crash screen, the loading screen and score boards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Engine.Audio.API;
using Engine.Games.API;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Logic.API;
using Engine.Physics.API;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Engine.Games
{
	/// <summary>Prints the crash screen: the exception's type and message.</summary>
	public class CExceptionHandler : IDisposable
	{
		private readonly Exception mException;
		private readonly PlayerIndex mPlayerIndex;

		public CExceptionHandler(Exception exception, PlayerIndex playerIndex, string fontName)
		{
			mException = exception;
			mPlayerIndex = playerIndex;
		}

		public void Run()
		{
			Host.Print("crash (player " + mPlayerIndex + "): " + mException.GetType().FullName + ": " + mException.Message);
		}

		public void Dispose() { }
	}

	public class CLoadingScreen : CLayer
	{
		public CLoadingScreen(CLayerParams param) : base(param) { }
	}

	/// <summary>
	/// One board per level of the single player mode, local or global; its rows are the labels
	/// Row1, Row2, ... and scroll with Up and Down.
	/// </summary>
	public class CScoreBoardLayer : CMenu
	{
		private int mBoard;
		private bool mGlobal;
		private int mScroll;

		public TTime ScrollingDelay { get; set; }
		public string ScoreDisplayFormat { get; set; }
		public string TimeDisplayFormat { get; set; }
		public string ScoreBoardDescriptionLabel { get; set; }

		public CScoreBoardLayer(CLayerParams param) : base(param) { }

		protected internal override void OnOpen(object param)
		{
			base.OnOpen(param);
			mBoard = 0;
			mGlobal = false;
			mScroll = 0;
			Refresh();
		}

		public void ShowNextScoreBoard() { mBoard = (mBoard + 1) % Action.CActionGame.Levels.Count; mScroll = 0; Refresh(); }

		public void ShowPreviousScoreBoard() { mBoard = (mBoard + Action.CActionGame.Levels.Count - 1) % Action.CActionGame.Levels.Count; mScroll = 0; Refresh(); }

		public void ToggleLocalGlobal() { mGlobal = !mGlobal; mScroll = 0; Refresh(); }

		protected virtual void ShowUpArrow(bool show) { }

		protected virtual void ShowDownArrow(bool show) { }

		protected virtual void UpdateTitle(bool showingGlobal) { }

		internal override void OnNavigate(int dx, int dy)
		{
			Action.CLevelParams level = Action.CActionGame.Levels[mBoard];
			int count = ScoreBoardManager.GetBoard(level.GameModeId, level.StageId, mGlobal).Count;
			mScroll = Math.Max(0, Math.Min(mScroll + dy, count - RowCount));
			Refresh();
		}

		private int RowCount
		{
			get
			{
				int rows = 0;
				while (GetWindow("Row" + (rows + 1)) != null)
				{
					++rows;
				}
				return rows;
			}
		}

		private void Refresh()
		{
			Action.CLevelParams level = Action.CActionGame.Levels[mBoard];
			List<TScore> board = ScoreBoardManager.GetBoard(level.GameModeId, level.StageId, mGlobal);
			UpdateTitle(mGlobal);
			ChangeLabelText(ScoreBoardDescriptionLabel, new StringBuilder(level.Description));
			int rows = RowCount;
			for (int i = 0; i < rows; ++i)
			{
				int index = mScroll + i;
				string text = "";
				if (index < board.Count)
				{
					int score = board[index].Score;
					text = level.TimeScores
						? string.Format(TimeDisplayFormat, index + 1, board[index].Name, string.Format("{0}:{1:00}.{2:000}", score / 60000, score / 1000 % 60, score % 1000))
						: string.Format(ScoreDisplayFormat, index + 1, board[index].Name, score);
				}
				ChangeLabelText("Row" + (i + 1), new StringBuilder(text));
			}
			ShowUpArrow(mScroll > 0);
			ShowDownArrow(mScroll + rows < board.Count);
		}
	}
}

namespace Engine.Games.API
{
	internal struct TScore
	{
		public string Name;
		public int Score;
	}

	/// <summary>
	/// Boards per game mode and stage, lowest first: the local ones saved beside the profiles, the
	/// global ones (the online boards' stand-in) kept for the run.
	/// </summary>
	public static class ScoreBoardManager
	{
		private static readonly Dictionary<(int, int, bool), List<TScore>> sBoards = new Dictionary<(int, int, bool), List<TScore>>();
		private static string sFolder;

		internal static void Load(string folder)
		{
			sFolder = folder;
			sBoards.Clear();
		}

		private static string FileName(int gameModeId, int stageId) { return Path.Combine(sFolder, "Scores" + gameModeId + "_" + stageId + ".txt"); }

		internal static List<TScore> GetBoard(int gameModeId, int stageId, bool global)
		{
			List<TScore> board;
			if (!sBoards.TryGetValue((gameModeId, stageId, global), out board))
			{
				board = new List<TScore>();
				string file = FileName(gameModeId, stageId);
				if (!global && File.Exists(file))
				{
					board.AddRange(File.ReadAllLines(file).Select(l => l.Split('\t')).Select(p => new TScore { Score = int.Parse(p[0]), Name = p[1] }));
				}
				sBoards[(gameModeId, stageId, global)] = board;
			}
			return board;
		}

		private static void Insert(int gameModeId, int stageId, bool global, string name, int score)
		{
			List<TScore> board = GetBoard(gameModeId, stageId, global);
			board.Add(new TScore { Name = name, Score = score });
			board.Sort((a, b) => a.Score.CompareTo(b.Score));
		}

		public static void InsertGlobalScore(int gameModeId, int stageId, string name, int score) { Insert(gameModeId, stageId, true, name, score); }

		public static void InsertLocalScore(int gameModeId, int stageId, string name, int score)
		{
			Insert(gameModeId, stageId, false, name, score);
			Directory.CreateDirectory(sFolder);
			File.WriteAllLines(FileName(gameModeId, stageId), GetBoard(gameModeId, stageId, false).Select(s => s.Score + "\t" + s.Name));
		}
	}
}

namespace Engine.Games.Action
{
	/// <summary>
	/// The console host: loads the data, opens the start layer, and runs frames of 1/30 s as lines
	/// of input come from standard input, until its end.
	/// </summary>
	public class CActionGame : IDisposable
	{
		private static readonly TTime kFrame = TTime.FromMilliseconds(1000.0 / 30.0);

		internal static List<CLevelParams> Levels = new List<CLevelParams>();
		internal static Dictionary<string, CCharacterTemplate> Templates = new Dictionary<string, CCharacterTemplate>();
		internal static IVoicePlayer VoicePlayer;
		internal static string PlayerName;
		internal static string SaveFolder;

		private CInputState mNow = new CInputState();
		private CInputState mBefore = new CInputState();

		public CActionGame(string gameParamsName, string actionGameParamsName)
		{
			XElement gameParams = LoadContent(gameParamsName);
			XElement actionParams = LoadContent(actionGameParamsName);

			CPlatform.Reset();
			Simulator.Reset();
			World.Entities.Clear();
			ControllerManager.Controller = new CController();
			LayerManager.Load(gameParams);
			SoundPlayer.Load(actionParams.Element("Sounds"));

			XElement profile = actionParams.Element("Profile");
			PlayerName = Host.Attr(profile, "Player");
			SaveFolder = Path.Combine(AppContext.BaseDirectory, Host.Attr(profile, "Folder"));
			ControllerManager.Profile = CReflectionHelper.CreateInstance<CCommonProfileData>(Host.Attr(profile, "Class"), PlayerName);
			ControllerManager.Profile.Load(SaveFolder);
			ScoreBoardManager.Load(SaveFolder);
			VoicePlayer = CReflectionHelper.CreateInstance<IVoicePlayer>(Host.Attr(actionParams.Element("VoicePlayer"), "Class"));

			Templates = actionParams.Elements("Template").ToDictionary(e => Host.Attr(e, "Name"), e => new CCharacterTemplate(e));
			Dictionary<string, XElement> arenas = actionParams.Elements("Arena").ToDictionary(e => Host.Attr(e, "Name"));
			Levels = actionParams.Elements("Level").Select((e, i) => new CLevelParams(e, i, arenas[Host.Attr(e, "Arena")])).ToList();
		}

		private static XElement LoadContent(string name)
		{
			return XElement.Load(Path.Combine(AppContext.BaseDirectory, "Content", name + ".xml"));
		}

		public void Run()
		{
			LayerManager.OpenLayer(LayerManager.StartLayer);
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0 || words[0].StartsWith("#"))
				{
					continue;
				}
				if (!Command(words))
				{
					Host.Print("unknown input: " + line.Trim());
					Frame();
				}
			}
			LayerManager.CloseAll();
		}

		private bool Command(string[] w)
		{
			Keys key;
			Buttons button;
			float x = 0.0f, y = 0.0f;
			string mode = w.Length == 3 ? w[2] : null;
			if (w[0] == "key" && w.Length >= 2 && Enum.TryParse(w[1], true, out key) && Enum.IsDefined(key) && (w.Length == 2 || mode == "down" || mode == "up"))
			{
				Hold(mNow.KeysDown, key, mode);
			}
			else if (w[0] == "pad" && w.Length >= 2 && Enum.TryParse(w[1], true, out button) && Enum.IsDefined(button) && (w.Length == 2 || mode == "down" || mode == "up"))
			{
				Hold(mNow.ButtonsDown, button, mode);
			}
			else if (w[0] == "stick" && w.Length == 4 && (w[1] == "left" || w[1] == "right") && Number(w[2], out x) && Number(w[3], out y))
			{
				TVector2 stick = new TVector2(Math.Clamp(x, -1.0f, 1.0f), Math.Clamp(y, -1.0f, 1.0f));
				if (w[1] == "left") mNow.LeftStick = stick; else mNow.RightStick = stick;
				Frame();
			}
			else if (w[0] == "mouse" && w.Length == 3 && w[1] == "left" && (mode == "down" || mode == "up"))
			{
				mNow.MouseLeft = mode == "down";
				Frame();
			}
			else if (w[0] == "mouse" && w.Length == 3 && Number(w[1], out x) && Number(w[2], out y))
			{
				mNow.MouseMove = new TVector2(x, y);
				Frame();
			}
			else if (w[0] == "wait" && w.Length == 2 && Number(w[1], out x))
			{
				for (int i = Math.Max(1, (int)Math.Round(x * 30.0f)); i > 0; --i)
				{
					Frame();
				}
				if (CLevel.Current != null)
				{
					CLevel.Current.PrintCharacters();
				}
			}
			else
			{
				return false;
			}
			return true;
		}

		private static bool Number(string text, out float value)
		{
			return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
		}

		/// <summary>Down or up for a frame; with neither, down for one frame, then up for one.</summary>
		private void Hold<T>(HashSet<T> held, T item, string mode)
		{
			if (mode != "up")
			{
				held.Add(item);
				Frame();
			}
			if (mode != "down")
			{
				held.Remove(item);
				Frame();
			}
		}

		private void Frame()
		{
			CLayer top = LayerManager.TopCapturing;
			if (top != null)
			{
				top.HandleInput(new CInputFrame { Now = mNow, Before = mBefore });
			}
			LayerManager.UpdateAll(kFrame);
			ControllerManager.Controller.Update(kFrame);
			SoundPlayer.Clock += kFrame;
			mBefore = mNow.Copy();
			mNow.MouseMove = new TVector2();
		}

		public void Dispose() { LayerManager.CloseAll(); }
	}
}
