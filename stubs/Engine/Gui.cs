// The stand-in for the maker's engine: layers, windows, dialogs and menus, printed as they change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Engine.Input;
using Microsoft.Xna.Framework.Input;

namespace Engine.Gui
{
	/// <summary>A layer's entry in GameParams: its class, whether it captures input, and its windows.</summary>
	public class CLayerParams
	{
		public string Name { get; private set; }
		public string ClassName { get; private set; }
		public bool CaptureInput { get; private set; }
		internal XElement Element { get; private set; }

		internal CLayerParams(XElement element)
		{
			Element = element;
			Name = Host.Attr(element, "Name");
			ClassName = Host.Attr(element, "Class", "Engine.Gui.CLayer");
			CaptureInput = Host.Attr(element, "CaptureInput") == "true";
		}
	}

	public class CWindow
	{
		private bool mVisible;
		private bool mEnabled = true;
		private string mTextureName;
		private TColor mColor = new TColor(1.0f);

		public string Name { get; private set; }
		internal CLayer Layer;
		internal string Opens;
		internal TTime HideTimer;

		internal CWindow(CLayer layer, XElement element)
		{
			Layer = layer;
			Name = Host.Attr(element, "Name");
			Opens = Host.Attr(element, "Opens");
			mVisible = Host.Attr(element, "Hidden") != "true";
			mColor.Alpha = Host.FloatAttr(element, "Alpha", 1.0f);
		}

		protected void Print(string change)
		{
			if (Layer.Live)
			{
				Host.Print(Layer.Name + "." + Name + change);
			}
		}

		public bool Visible
		{
			get { return mVisible; }
			set { if (mVisible != value) { mVisible = value; Print(value ? " shown" : " hidden"); } }
		}

		public bool Enabled
		{
			get { return mEnabled; }
			set { if (mEnabled != value) { mEnabled = value; Print(value ? " enabled" : " disabled"); } }
		}

		public string TextureName
		{
			get { return mTextureName; }
			set { mTextureName = value; if (mVisible && mColor.Alpha > 0.0f) { Print(" texture " + value); } }
		}

		public TColor Color
		{
			get { return mColor; }
			set { if (!mColor.Equals(value)) { mColor = value; Print(" colour " + value + " alpha " + Host.F(value.Alpha)); } }
		}

		internal virtual bool Focusable { get { return false; } }

		internal virtual string Describe() { return mVisible ? " shown" : " hidden"; }
	}

	public class CLabel : CWindow
	{
		private StringBuilder mText;

		internal CLabel(CLayer layer, XElement element) : base(layer, element)
		{
			mText = new StringBuilder(Host.Attr(element, "Text", ""));
		}

		public StringBuilder Text
		{
			get { return mText; }
			set
			{
				string text = value != null ? value.ToString() : "";
				if (text != mText.ToString()) { mText = new StringBuilder(text); Print(": \"" + text + "\""); }
			}
		}

		internal override string Describe()
		{
			return Visible ? " \"" + mText + "\"" + (Enabled ? "" : " disabled") : " hidden";
		}
	}

	public class CButton : CLabel
	{
		internal CButton(CLayer layer, XElement element) : base(layer, element) { }

		internal override bool Focusable { get { return true; } }
	}

	public class CSpinner : CWindow
	{
		private int mCurrentIndex;
		internal readonly string[] Values;

		internal CSpinner(CLayer layer, XElement element) : base(layer, element)
		{
			Values = Host.Attr(element, "Values", "").Split('|');
		}

		public int CurrentIndex
		{
			get { return mCurrentIndex; }
			set
			{
				int index = Math.Clamp(value, 0, Values.Length - 1);
				if (index != mCurrentIndex) { mCurrentIndex = index; Print(" = " + Values[index]); }
			}
		}

		internal override bool Focusable { get { return true; } }

		internal override string Describe() { return Visible ? " = " + Values[mCurrentIndex] : " hidden"; }
	}

	/// <summary>A layer and its windows; one instance per layer name.</summary>
	public class CLayer
	{
		private readonly List<CWindow> mWindows = new List<CWindow>();

		public string Name { get; private set; }
		public bool CaptureInput { get; private set; }
		internal CLayerParams Params { get; private set; }
		internal bool IsOpen;
		internal bool Live;

		public CLayer(CLayerParams param)
		{
			Params = param;
			Name = param.Name;
			CaptureInput = param.CaptureInput;
			foreach (XElement e in param.Element.Elements())
			{
				switch (e.Name.LocalName)
				{
					case "Label": mWindows.Add(new CLabel(this, e)); break;
					case "Button": mWindows.Add(new CButton(this, e)); break;
					case "Spinner": mWindows.Add(new CSpinner(this, e)); break;
					case "Window": mWindows.Add(new CWindow(this, e)); break;
				}
			}
		}

		internal IEnumerable<CWindow> Windows { get { return mWindows; } }

		protected internal virtual void OnOpen(object param) { }

		protected internal virtual void OnClose(bool closingAllLayers) { }

		protected internal virtual void OnGamePurchased() { }

		/// <summary>Counts down the windows shown for a time and hides them when it runs out.</summary>
		public virtual void Update(TTime elapsed)
		{
			foreach (CWindow window in mWindows.Where(w => w.HideTimer.IsPositive))
			{
				window.HideTimer -= elapsed;
				if (!window.HideTimer.IsPositive)
				{
					window.HideTimer = TTime.Zero;
					window.Visible = false;
				}
			}
		}

		internal virtual void HandleInput(CInputFrame frame) { }

		internal virtual IEnumerable<string> Describe()
		{
			return mWindows.Select(w => Name + "." + w.Name + w.Describe());
		}

		public CWindow GetWindow(string name) { return mWindows.FirstOrDefault(w => w.Name == name); }

		public void HideWindow(string name, bool hide)
		{
			CWindow window = GetWindow(name);
			if (window != null)
			{
				window.Visible = !hide;
			}
		}

		/// <summary>Shows or hides a window; a shown window with a time hides again once that time is up.</summary>
		public void ShowWindow(string name, bool show, TTime time)
		{
			CWindow window = GetWindow(name);
			if (window != null)
			{
				window.Visible = show;
				window.HideTimer = show ? time : TTime.Zero;
			}
		}

		public void ClearTimedWindows()
		{
			foreach (CWindow window in mWindows.Where(w => w.HideTimer.IsPositive))
			{
				window.HideTimer = TTime.Zero;
				window.Visible = false;
			}
		}

		public void ChangeLabelText(string name, StringBuilder text)
		{
			CLabel label = GetWindow(name) as CLabel;
			if (label != null)
			{
				label.Text = text;
			}
		}

		public void CloseThisLayer() { API.LayerManager.CloseLayer(Name); }
	}

	/// <summary>A layer that takes the menu keys: Accept and Back close a plain dialog.</summary>
	public class CDialog : CLayer
	{
		public CDialog(CLayerParams param) : base(param) { }

		internal override void HandleInput(CInputFrame frame)
		{
			EControllerId id = EControllerId.One;
			if (frame.KeyDown(Keys.Enter)) OnAccept(new TAction(TAction.EDescriptor.KeyDown, Keys.Enter, null), id);
			else if (frame.ButtonDown(Buttons.A)) OnAccept(new TAction(TAction.EDescriptor.GamePadButtonDown, Buttons.A, null), id);
			else if (frame.KeyDown(Keys.Escape)) OnBack(new TAction(TAction.EDescriptor.KeyDown, Keys.Escape, null), id);
			else if (frame.ButtonDown(Buttons.B)) OnBack(new TAction(TAction.EDescriptor.GamePadButtonDown, Buttons.B, null), id);
			else if (frame.ButtonDown(Buttons.X)) OnXButtonPressed(new TAction(TAction.EDescriptor.GamePadButtonDown, Buttons.X, null), id);
			else if (frame.ButtonDown(Buttons.Y)) OnYButtonPressed(new TAction(TAction.EDescriptor.GamePadButtonDown, Buttons.Y, null), id);
			else if (frame.KeyDown(Keys.Up) || frame.ButtonDown(Buttons.DPadUp)) OnNavigate(0, -1);
			else if (frame.KeyDown(Keys.Down) || frame.ButtonDown(Buttons.DPadDown)) OnNavigate(0, 1);
			else if (frame.KeyDown(Keys.Left) || frame.ButtonDown(Buttons.DPadLeft)) OnNavigate(-1, 0);
			else if (frame.KeyDown(Keys.Right) || frame.ButtonDown(Buttons.DPadRight)) OnNavigate(1, 0);
		}

		protected virtual void OnAccept(TAction action, EControllerId controllerId) { CloseThisLayer(); }

		protected virtual void OnBack(TAction action, EControllerId controllerId) { CloseThisLayer(); }

		protected virtual void OnXButtonPressed(TAction action, EControllerId controllerId) { }

		protected virtual void OnYButtonPressed(TAction action, EControllerId controllerId) { }

		internal virtual void OnNavigate(int dx, int dy) { }
	}

	/// <summary>
	/// Focus moves over the shown buttons and spinners; Accept on an enabled button calls its
	/// callback or opens its layer on top; Back closes the menu unless it is the start layer.
	/// </summary>
	public class CMenu : CDialog
	{
		private readonly Dictionary<string, Action> mButtonCallbacks = new Dictionary<string, Action>();
		private readonly Dictionary<string, Action<bool>> mFocusCallbacks = new Dictionary<string, Action<bool>>();
		internal readonly Dictionary<string, Action<CSpinner, int>> mSpinnerCallbacks = new Dictionary<string, Action<CSpinner, int>>();
		private CWindow mFocus;

		public CMenu(CLayerParams param) : base(param) { }

		public void RegisterButtonCallback(string name, Action callback) { mButtonCallbacks[name] = callback; }
		public void RegisterFocusCallback(string name, Action<bool> callback) { mFocusCallbacks[name] = callback; }
		public void RegisterSpinnerCallback(string name, Action<CSpinner, int> callback) { mSpinnerCallbacks[name] = callback; }

		public void EnableButton(string name, bool enable)
		{
			CWindow window = GetWindow(name);
			if (window != null)
			{
				window.Enabled = enable;
			}
		}

		private void SetFocus(CWindow window)
		{
			if (window == mFocus)
			{
				return;
			}
			CWindow old = mFocus;
			mFocus = window;
			Action<bool> callback;
			if (old != null && mFocusCallbacks.TryGetValue(old.Name, out callback) && callback != null)
			{
				callback(false);
			}
			if (window != null)
			{
				if (Live)
				{
					Host.Print(Name + " focus " + window.Name);
				}
				if (mFocusCallbacks.TryGetValue(window.Name, out callback) && callback != null)
				{
					callback(true);
				}
			}
		}

		private List<CWindow> Focusables { get { return Windows.Where(w => w.Focusable && w.Visible).ToList(); } }

		public void ClearFocus() { SetFocus(null); }

		public void ResetFocus() { SetFocus(Focusables.FirstOrDefault()); }

		protected internal override void OnOpen(object param) { ResetFocus(); }

		protected internal override void OnClose(bool closingAllLayers) { mFocus = null; }

		internal override IEnumerable<string> Describe()
		{
			return mFocus != null ? base.Describe().Concat(new[] { Name + " focus " + mFocus.Name }) : base.Describe();
		}

		protected override void OnAccept(TAction action, EControllerId controllerId)
		{
			CWindow focus = mFocus;
			Action callback;
			if (focus is CButton && focus.Enabled)
			{
				if (mButtonCallbacks.TryGetValue(focus.Name, out callback) && callback != null)
				{
					callback();
				}
				else if (focus.Opens != null)
				{
					API.LayerManager.OpenLayer(focus.Opens, null);
				}
			}
		}

		protected override void OnBack(TAction action, EControllerId controllerId)
		{
			if (Name != API.LayerManager.StartLayer)
			{
				CloseThisLayer();
			}
		}

		internal override void OnNavigate(int dx, int dy)
		{
			List<CWindow> focusables = Focusables;
			if (dy != 0 && focusables.Count > 0)
			{
				int index = focusables.IndexOf(mFocus);
				SetFocus(focusables[(index + dy + focusables.Count) % focusables.Count]);
			}
			CSpinner spinner = mFocus as CSpinner;
			if (dx != 0 && spinner != null && spinner.Enabled)
			{
				spinner.CurrentIndex = (spinner.CurrentIndex + dx + spinner.Values.Length) % spinner.Values.Length;
				Action<CSpinner, int> callback;
				if (mSpinnerCallbacks.TryGetValue(spinner.Name, out callback) && callback != null)
				{
					callback(spinner, spinner.CurrentIndex);
				}
			}
		}
	}
}

namespace Engine.Gui.API
{
	/// <summary>The open layers, bottom first; input goes to the top one that captures it.</summary>
	public static class LayerManager
	{
		private static readonly Dictionary<string, CLayerParams> sParams = new Dictionary<string, CLayerParams>();
		private static readonly Dictionary<string, CLayer> sInstances = new Dictionary<string, CLayer>();
		private static readonly List<CLayer> sOpen = new List<CLayer>();

		internal static string StartLayer { get; private set; }

		internal static void Load(XElement gameParams)
		{
			CloseAll();
			sParams.Clear();
			sInstances.Clear();
			StartLayer = Host.Attr(gameParams, "StartLayer");
			foreach (XElement e in gameParams.Elements("Layer"))
			{
				sParams[Host.Attr(e, "Name")] = new CLayerParams(e);
			}
		}

		private static CLayer GetLayer(string name)
		{
			CLayer layer;
			if (!sInstances.TryGetValue(name, out layer))
			{
				CLayerParams param;
				if (!sParams.TryGetValue(name, out param))
				{
					throw new KeyNotFoundException("No layer " + name + " in GameParams");
				}
				layer = CReflectionHelper.CreateInstance<CLayer>(param.ClassName, param);
				sInstances[name] = layer;
			}
			return layer;
		}

		internal static bool IsLayerOpen(string name) { return GetOpenLayer(name) != null; }

		internal static CLayer GetOpenLayer(string name) { return sOpen.FirstOrDefault(l => l.Name == name); }

		public static void OpenLayer(string name, object param = null)
		{
			CLayer layer = GetLayer(name);
			if (layer.IsOpen)
			{
				return;
			}
			Host.Print("open " + name);
			layer.IsOpen = true;
			sOpen.Add(layer);
			layer.OnOpen(param);
			layer.Live = layer.IsOpen;
			if (layer.Live)
			{
				foreach (string line in layer.Describe())
				{
					Host.Print(line);
				}
			}
		}

		public static void CloseLayer(string name)
		{
			CLayer layer = sOpen.FirstOrDefault(l => l.Name == name);
			if (layer != null)
			{
				Close(layer, false);
			}
		}

		private static void Close(CLayer layer, bool closingAllLayers)
		{
			Host.Print("close " + layer.Name);
			layer.Live = false;
			layer.IsOpen = false;
			sOpen.Remove(layer);
			layer.OnClose(closingAllLayers);
		}

		internal static void CloseAll()
		{
			while (sOpen.Count > 0)
			{
				Close(sOpen[sOpen.Count - 1], true);
			}
		}

		internal static CLayer TopCapturing { get { return sOpen.LastOrDefault(l => l.CaptureInput); } }

		internal static void UpdateAll(TTime elapsed)
		{
			foreach (CLayer layer in sOpen.ToList())
			{
				if (layer.IsOpen)
				{
					layer.Update(elapsed);
				}
			}
		}

		internal static void NotifyGamePurchased()
		{
			foreach (CLayer layer in sOpen.ToList())
			{
				layer.OnGamePurchased();
			}
		}
	}
}
