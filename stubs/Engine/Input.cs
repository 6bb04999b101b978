// The stand-in for the maker's engine: controllers, actions and the typed input of the console host.
using System;
using System.Collections.Generic;
using Engine.Games.Action;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Engine.Input
{
	public enum EControllerId
	{
		One,
		Two,
		Three,
		Four,
	}

	public delegate void ActionHandler(TAction action, EControllerId controllerId);

	public class TAction
	{
		public enum EDescriptor
		{
			KeyDown,
			KeyUp,
			KeyPressed,
			GamePadButtonDown,
			GamePadButtonUp,
			GamePadTriggerButton,
			MouseMove,
			GamePadWalkAnalog,
			GamePadLookAnalog,
		}

		public enum EMouseButton
		{
			LeftButton,
		}

		public EDescriptor Descriptor { get; private set; }
		public Keys Key { get; private set; }
		public Buttons Button { get; private set; }
		public ActionHandler Handler { get; private set; }
		public TVector2 Analog { get; internal set; }
		public TVector2 MouseMove { get; internal set; }

		public TAction(EDescriptor descriptor, Keys key, ActionHandler handler) { Descriptor = descriptor; Key = key; Handler = handler; }
		public TAction(EDescriptor descriptor, Buttons button, ActionHandler handler) { Descriptor = descriptor; Button = button; Handler = handler; }
		public TAction(EDescriptor descriptor, EMouseButton button, ActionHandler handler) { Descriptor = descriptor; Handler = handler; }
		public TAction(EDescriptor descriptor, ActionHandler handler) { Descriptor = descriptor; Handler = handler; }
	}

	public class CActionGroup
	{
		internal readonly List<TAction> Actions = new List<TAction>();

		public void AddAction(TAction action) { Actions.Add(action); }
	}

	public interface IController
	{
		PlayerIndex PlayerIndex { get; }
		bool CanPurchase { get; }
		float LeftMotorVibrationAmount { get; set; }
		TTime LeftMotorVibrationTimer { get; set; }
		float RightMotorVibrationAmount { get; set; }
		TTime RightMotorVibrationTimer { get; set; }
	}

	/// <summary>Player one's controller: signed in, allowed to purchase, with two motors that print when they change.</summary>
	public class CController : IController
	{
		private class TMotor
		{
			public string Side;
			public float Amount;
			public TTime Timer;
			public string Printed = "off";

			public void Show()
			{
				string text = Amount > 0.0f ? Host.F(Amount) + " for " + (int)Timer.Milliseconds + " ms" : "off";
				if (text != Printed)
				{
					Printed = text;
					Host.Print("rumble " + Side + " " + text);
				}
			}
		}

		private readonly TMotor mLeft = new TMotor { Side = "left" };
		private readonly TMotor mRight = new TMotor { Side = "right" };

		public PlayerIndex PlayerIndex { get { return PlayerIndex.One; } }
		public bool CanPurchase { get; set; } = true;

		public float LeftMotorVibrationAmount { get { return mLeft.Amount; } set { mLeft.Amount = value; } }
		public TTime LeftMotorVibrationTimer { get { return mLeft.Timer; } set { mLeft.Timer = value; mLeft.Show(); } }
		public float RightMotorVibrationAmount { get { return mRight.Amount; } set { mRight.Amount = value; } }
		public TTime RightMotorVibrationTimer { get { return mRight.Timer; } set { mRight.Timer = value; mRight.Show(); } }

		/// <summary>A motor whose timer runs out stops; a zero timer holds the amount until it is set again.</summary>
		internal void Update(TTime elapsed)
		{
			foreach (TMotor motor in new[] { mLeft, mRight })
			{
				if (motor.Timer.IsPositive)
				{
					motor.Timer -= elapsed;
					if (!motor.Timer.IsPositive)
					{
						motor.Amount = 0.0f;
						motor.Timer = TTime.Zero;
						motor.Show();
					}
				}
			}
		}
	}

	/// <summary>The held state of keys, buttons, sticks and mouse in one frame.</summary>
	internal class CInputState
	{
		public HashSet<Keys> KeysDown = new HashSet<Keys>();
		public HashSet<Buttons> ButtonsDown = new HashSet<Buttons>();
		public TVector2 LeftStick;
		public TVector2 RightStick;
		public TVector2 MouseMove;
		public bool MouseLeft;

		public CInputState Copy()
		{
			return new CInputState
			{
				KeysDown = new HashSet<Keys>(KeysDown),
				ButtonsDown = new HashSet<Buttons>(ButtonsDown),
				LeftStick = LeftStick,
				RightStick = RightStick,
				MouseLeft = MouseLeft,
			};
		}
	}

	/// <summary>One frame's input: what is held now and what was held the frame before.</summary>
	internal class CInputFrame
	{
		public CInputState Now;
		public CInputState Before;

		public bool KeyDown(Keys key) { return Now.KeysDown.Contains(key) && !Before.KeysDown.Contains(key); }
		public bool KeyUp(Keys key) { return !Now.KeysDown.Contains(key) && Before.KeysDown.Contains(key); }
		public bool ButtonDown(Buttons button) { return Now.ButtonsDown.Contains(button) && !Before.ButtonsDown.Contains(button); }
		public bool ButtonUp(Buttons button) { return !Now.ButtonsDown.Contains(button) && Before.ButtonsDown.Contains(button); }

		private static bool Analog(TVector2 now, TVector2 before)
		{
			return now.X != 0.0f || now.Y != 0.0f || before.X != 0.0f || before.Y != 0.0f;
		}

		/// <summary>Calls every action of the group that this frame's input fires.</summary>
		public void Dispatch(CActionGroup group, EControllerId controllerId)
		{
			foreach (TAction action in group.Actions)
			{
				bool fire = false;
				switch (action.Descriptor)
				{
					case TAction.EDescriptor.KeyDown: fire = KeyDown(action.Key); break;
					case TAction.EDescriptor.KeyUp: fire = KeyUp(action.Key); break;
					case TAction.EDescriptor.KeyPressed: fire = Now.KeysDown.Contains(action.Key); break;
					case TAction.EDescriptor.GamePadButtonDown:
					case TAction.EDescriptor.GamePadTriggerButton: fire = ButtonDown(action.Button); break;
					case TAction.EDescriptor.GamePadButtonUp: fire = ButtonUp(action.Button); break;
					case TAction.EDescriptor.MouseMove:
						fire = Now.MouseLeft && (Now.MouseMove.X != 0.0f || Now.MouseMove.Y != 0.0f);
						action.MouseMove = Now.MouseMove;
						break;
					case TAction.EDescriptor.GamePadWalkAnalog:
						fire = Analog(Now.LeftStick, Before.LeftStick);
						action.Analog = Now.LeftStick;
						break;
					case TAction.EDescriptor.GamePadLookAnalog:
						fire = Analog(Now.RightStick, Before.RightStick);
						action.Analog = Now.RightStick;
						break;
				}
				if (fire)
				{
					action.Handler(action, controllerId);
				}
			}
		}
	}
}

namespace Engine.Input.API
{
	/// <summary>One signed-in player, player one, whose profile is created from the class the data names.</summary>
	public static class ControllerManager
	{
		internal static CController Controller = new CController();
		internal static CCommonProfileData Profile;

		public static IController GetActiveController(int index) { return index == 0 ? Controller : null; }
		public static IController GetController(EControllerId controllerId) { return controllerId == EControllerId.One ? Controller : null; }

		public static T GetProfileData<T>(EControllerId controllerId) where T : CCommonProfileData
		{
			return controllerId == EControllerId.One ? Profile as T : null;
		}
	}
}
