// The stand-in for the maker's engine: core values, maths, properties, reflection and the platform.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

// The game imports these namespaces and uses nothing of them; a namespace with no type in it does
// not reach another assembly, so each holds a marker.
namespace Engine.Xml { internal static class CNamespace { } }
namespace Engine.Resources { internal static class CNamespace { } }
namespace Engine.Menus { internal static class CNamespace { } }
namespace Engine.Logic.Messages { internal static class CNamespace { } }

namespace Engine
{
	/// <summary>What the stand-in draws, plays or rumbles: one line on standard output.</summary>
	internal static class Host
	{
		public static void Print(string line) { Console.Out.WriteLine(line); }

		public static string F(float value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }

		public static float ParseFloat(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

		public static string Attr(XElement e, string name, string fallback = null)
		{
			XAttribute a = e.Attribute(name);
			return a != null ? a.Value : fallback;
		}

		public static float FloatAttr(XElement e, string name, float fallback = 0.0f)
		{
			string text = Attr(e, name);
			return text != null ? ParseFloat(text) : fallback;
		}

		public static TVector3 VectorAttr(XElement e, string name)
		{
			string text = Attr(e, name);
			return text != null ? TVector3.Parse(text) : TVector3.Zero;
		}
	}

	public static class TimeDefs
	{
		public const int MillisecondsInSecond = 1000;
	}

	public struct TTime
	{
		private double mMilliseconds;

		public static readonly TTime Zero = new TTime();

		public static TTime FromMilliseconds(double milliseconds) { TTime t; t.mMilliseconds = milliseconds; return t; }
		public static TTime FromSeconds(float seconds) { return FromMilliseconds(seconds * 1000.0); }

		public double Milliseconds { get { return mMilliseconds; } }
		public float FloatSeconds { get { return (float)(mMilliseconds / 1000.0); } }
		public int IntSeconds { get { return (int)(mMilliseconds / 1000.0); } }
		public bool IsPositive { get { return mMilliseconds > 0.0; } }
		public bool IsZero { get { return mMilliseconds == 0.0; } }

		public void Clear() { mMilliseconds = 0.0; }

		public void GetAsStopWatch(out int hours, out int minutes, out int seconds)
		{
			long total = (long)(mMilliseconds / 1000.0);
			hours = (int)(total / 3600);
			minutes = (int)(total / 60 % 60);
			seconds = (int)(total % 60);
		}

		public static TTime operator +(TTime a, TTime b) { return FromMilliseconds(a.mMilliseconds + b.mMilliseconds); }
		public static TTime operator -(TTime a, TTime b) { return FromMilliseconds(a.mMilliseconds - b.mMilliseconds); }
		public static bool operator >=(TTime a, TTime b) { return a.mMilliseconds >= b.mMilliseconds; }
		public static bool operator <=(TTime a, TTime b) { return a.mMilliseconds <= b.mMilliseconds; }
		public static bool operator >(TTime a, TTime b) { return a.mMilliseconds > b.mMilliseconds; }
		public static bool operator <(TTime a, TTime b) { return a.mMilliseconds < b.mMilliseconds; }
	}

	public struct TVector2
	{
		public float X;
		public float Y;

		public TVector2(float x, float y) { X = x; Y = y; }
	}

	public struct TVector3
	{
		public float X;
		public float Y;
		public float Z;

		public static readonly TVector3 Zero = new TVector3();

		public TVector3(float x, float y, float z) { X = x; Y = y; Z = z; }
		public TVector3(Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }

		public static TVector3 Parse(string text)
		{
			float[] v = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Host.ParseFloat).ToArray();
			return new TVector3(v[0], v[1], v[2]);
		}

		public float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }

		/// <summary>Heading in the XZ plane: zero looks along +Z, positive turns toward +X.</summary>
		public TAngle AngleXZ { get { return new TAngle((float)Math.Atan2(X, Z), TAngle.EUnits.Radians); } }

		public TVector3 GetNormalized()
		{
			float length = Length;
			return length > 0.0f ? this / length : this;
		}

		public void Normalize() { this = GetNormalized(); }

		public TVector3 Cross(TVector3 v) { return new TVector3(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }

		public Vector3 ToXnaVector3() { return new Vector3(X, Y, Z); }

		public override string ToString() { return "(" + Host.F(X) + ", " + Host.F(Y) + ", " + Host.F(Z) + ")"; }

		public static TVector3 operator +(TVector3 a, TVector3 b) { return new TVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static TVector3 operator -(TVector3 a, TVector3 b) { return new TVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static TVector3 operator -(TVector3 a) { return new TVector3(-a.X, -a.Y, -a.Z); }
		public static TVector3 operator *(TVector3 a, float f) { return new TVector3(a.X * f, a.Y * f, a.Z * f); }
		public static TVector3 operator *(float f, TVector3 a) { return a * f; }
		public static TVector3 operator /(TVector3 a, float f) { return new TVector3(a.X / f, a.Y / f, a.Z / f); }
	}

	public struct TAngle
	{
		public enum EUnits
		{
			Radians,
			Degrees,
		}

		private float mRadians;

		public TAngle(float value, EUnits units)
		{
			mRadians = units == EUnits.Degrees ? MathHelper.ToRadians(value) : value;
		}

		public float Radians { get { return mRadians; } }
		public float Degrees { get { return MathHelper.ToDegrees(mRadians); } }
	}

	/// <summary>Yaw turns about Y (zero looks along +Z), positive pitch looks down.</summary>
	public struct TAngle3
	{
		public TAngle Yaw;
		public TAngle Pitch;
		public TAngle Roll;

		public TVector3 LookAtVector
		{
			get
			{
				float yaw = Yaw.Radians, pitch = Pitch.Radians;
				return new TVector3(
					(float)(Math.Sin(yaw) * Math.Cos(pitch)),
					(float)-Math.Sin(pitch),
					(float)(Math.Cos(yaw) * Math.Cos(pitch)));
			}
		}
	}

	public struct TColor
	{
		public float R;
		public float G;
		public float B;
		public float Alpha;

		public TColor(float value) : this(value, value, value) { }
		public TColor(float r, float g, float b) { R = r; G = g; B = b; Alpha = 1.0f; }

		public static TColor Lerp(TColor a, TColor b, float factor)
		{
			TColor c = new TColor(
				MathHelper.Lerp(a.R, b.R, factor),
				MathHelper.Lerp(a.G, b.G, factor),
				MathHelper.Lerp(a.B, b.B, factor));
			c.Alpha = MathHelper.Lerp(a.Alpha, b.Alpha, factor);
			return c;
		}

		public override string ToString() { return "(" + Host.F(R) + ", " + Host.F(G) + ", " + Host.F(B) + ")"; }
	}

	public static class CMath
	{
		public const float Pi = MathHelper.Pi;

		private static Random sRandom = new Random();

		public static float Clamp(float value, float min, float max) { return MathHelper.Clamp(value, min, max); }
		public static float Lerp(float a, float b, float factor) { return MathHelper.Lerp(a, b, factor); }
		public static int Max(int a, int b) { return Math.Max(a, b); }
		public static float Max(float a, float b) { return Math.Max(a, b); }
		public static int Round(float value) { return (int)Math.Round(value); }
		public static float Sin(float radians) { return (float)Math.Sin(radians); }
		public static int GetRandomInt(int max) { return sRandom.Next(max); }
		public static bool GetRandomBool() { return sRandom.Next(2) == 1; }
	}

	public class CArray<T>
	{
		private readonly List<T> mItems = new List<T>();

		public int Size { get { return mItems.Count; } }
		public T Get(int index) { return mItems[index]; }
		public bool ValidIndex(int index) { return index >= 0 && index < mItems.Count; }
		internal void Add(T item) { mItems.Add(item); }
		internal void Set(int index, T item) { mItems[index] = item; }
	}

	/// <summary>Named values read from the data's Property elements; a missing one reads as zero or null.</summary>
	public class CPropertyParser
	{
		private readonly Dictionary<string, string> mValues = new Dictionary<string, string>();

		public CPropertyParser(XElement parent)
		{
			if (parent != null)
			{
				foreach (XElement p in parent.Elements("Property"))
				{
					mValues[Host.Attr(p, "Name")] = Host.Attr(p, "Value");
				}
			}
		}

		public string GetStringProperty(string name) { string v; return mValues.TryGetValue(name, out v) ? v : null; }
		public int GetIntProperty(string name) { string v = GetStringProperty(name); return v != null ? int.Parse(v, CultureInfo.InvariantCulture) : 0; }
		public float GetFloatProperty(string name) { string v = GetStringProperty(name); return v != null ? Host.ParseFloat(v) : 0.0f; }
		public TVector3 GetVector3Property(string name) { string v = GetStringProperty(name); return v != null ? TVector3.Parse(v) : TVector3.Zero; }
	}

	/// <summary>Resolves the class names that the data files hold to the registered assemblies' classes.</summary>
	public static class CReflectionHelper
	{
		private static readonly List<Assembly> sAssemblies = new List<Assembly> { typeof(CReflectionHelper).Assembly };

		public static void AddCurrentAssembly()
		{
			Assembly assembly = Assembly.GetCallingAssembly();
			if (!sAssemblies.Contains(assembly))
			{
				sAssemblies.Add(assembly);
			}
		}

		internal static T CreateInstance<T>(string className, params object[] args)
		{
			foreach (Assembly assembly in sAssemblies)
			{
				Type type = assembly.GetType(className);
				if (type != null)
				{
					return (T)Activator.CreateInstance(type, args);
				}
			}
			throw new TypeLoadException("No class " + className + " in the registered assemblies");
		}
	}

	/// <summary>
	/// The platform: a PC, and a demo until the game is purchased. The marketplace stand-in leaves
	/// the game unpaid; only a test's own call to <see cref="Purchase"/> marks it purchased.
	/// </summary>
	public static class CPlatform
	{
		private static bool sPurchased;

		public static bool IsPC { get { return true; } }
		public static bool IsDemoVersion { get { return !sPurchased; } }

		public static void ShowMarketplaceDialog(PlayerIndex playerIndex)
		{
			Host.Print("marketplace for " + playerIndex + ": " + (sPurchased ? "purchased" : "not purchased"));
		}

		/// <summary>For tests only: marks the game purchased and tells every open layer.</summary>
		public static void Purchase()
		{
			sPurchased = true;
			Engine.Gui.API.LayerManager.NotifyGamePurchased();
		}

		internal static void Reset() { sPurchased = false; }
	}
}
