// The stand-in for the maker's engine: entities and state machines, physics, cameras, scene and sound.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Engine.Graphics;
using Engine.Physics;
using Microsoft.Xna.Framework;

namespace Engine.Animation
{
	public delegate void AnimationEventHandler(int eventIndex);
}

namespace Engine.Logic
{
	public class CEntity
	{
		public int Id { get; private set; }

		public CEntity(int entityId) { Id = entityId; }

		public virtual void Release() { }

		public virtual void Update(TTime elapsed) { }
	}

	public class TState
	{
		internal readonly int Id;
		internal readonly Action Enter;
		internal readonly Func<TTime, int> Loop;
		internal readonly Action Leave;

		public TState(int id, Action enter, Func<TTime, int> loop, Action leave)
		{
			Id = id; Enter = enter; Loop = loop; Leave = leave;
		}
	}

	/// <summary>Each update runs the current state's loop; the id it returns is the next state.</summary>
	public class CStateMachine
	{
		private readonly Dictionary<int, TState> mStates = new Dictionary<int, TState>();
		private TState mCurrent;

		public TTime CurrentStateLoopTime { get; private set; }
		internal int CurrentStateId { get { return mCurrent != null ? mCurrent.Id : -1; } }

		public void AddState(TState state) { mStates[state.Id] = state; }

		/// <summary>Leaves the current state, if any, and enters the given one.</summary>
		public void Begin(int id)
		{
			End();
			mCurrent = mStates[id];
			CurrentStateLoopTime = TTime.Zero;
			mCurrent.Enter();
		}

		public void End()
		{
			TState current = mCurrent;
			mCurrent = null;
			if (current != null)
			{
				current.Leave();
			}
		}

		public void Update(TTime elapsed)
		{
			if (mCurrent != null)
			{
				CurrentStateLoopTime += elapsed;
				TState state = mCurrent;
				int next = state.Loop(elapsed);
				if (mCurrent == state && next != state.Id)
				{
					Begin(next);
				}
			}
		}
	}
}

namespace Engine.Logic.API
{
	public static class World
	{
		internal static readonly List<CEntity> Entities = new List<CEntity>();

		public static T GetEntityAs<T>(int id) where T : CEntity
		{
			return Entities.FirstOrDefault(e => e.Id == id) as T;
		}
	}
}

namespace Engine.Logic.Components
{
	/// <summary>Positions stored at least the given distance apart, given back last first.</summary>
	public class CPositionBuffer
	{
		private readonly Stack<TVector3> mPositions = new Stack<TVector3>();
		private readonly float mMinDistance;

		public CPositionBuffer(float minDistance) { mMinDistance = minDistance; }

		public void Clear() { mPositions.Clear(); }

		public void StorePosition(TVector3 position)
		{
			if (mPositions.Count == 0 || (mPositions.Peek() - position).Length >= mMinDistance)
			{
				mPositions.Push(position);
			}
		}

		public bool RetrievePosition(ref TVector3 position)
		{
			if (mPositions.Count == 0)
			{
				return false;
			}
			position = mPositions.Pop();
			return true;
		}
	}
}

namespace Engine.Physics
{
	public interface IBody
	{
		string Name { get; }
	}

	public interface ICollisionData { }

	internal class CBox : IBody, ICollisionData
	{
		public string Name { get; set; }
		public int Material;
		public BoundingBox Box;
	}

	/// <summary>A sphere that calls OnTrigger of the characters that enter it while it is enabled.</summary>
	public class CTrigger
	{
		public int Id { get; internal set; }
		internal int Material;
		internal BoundingSphere Sphere;
		internal bool Enabled = true;

		public void Disable() { Enabled = false; }
	}

	public class CCollisionDetector
	{
		public bool RayIntersectsAnything(TVector3 origin, TVector3 direction, float length)
		{
			TVector3 point = new TVector3();
			ICollisionData data = null;
			return GetFirstRayIntersection(origin, direction, length, ref point, ref data);
		}

		/// <summary>The nearest scenery box that the ray hits within its length.</summary>
		public bool GetFirstRayIntersection(TVector3 origin, TVector3 direction, float length, ref TVector3 point, ref ICollisionData data)
		{
			Ray ray = new Ray(origin.ToXnaVector3(), direction.ToXnaVector3());
			float best = float.MaxValue;
			foreach (CBox box in API.Simulator.Bodies)
			{
				float? hit = ray.Intersects(box.Box);
				if (hit.HasValue && hit.Value <= length && hit.Value < best)
				{
					best = hit.Value;
					data = box;
				}
			}
			if (best == float.MaxValue)
			{
				return false;
			}
			point = origin + direction * best;
			return true;
		}
	}
}

namespace Engine.Physics.API
{
	public static class Simulator
	{
		internal static readonly List<CBox> Bodies = new List<CBox>();
		internal static readonly List<CTrigger> Triggers = new List<CTrigger>();
		private static readonly HashSet<(int, int)> sDisabledPairs = new HashSet<(int, int)>();

		public static CCollisionDetector CollisionDetector { get; } = new CCollisionDetector();

		public static void Reset()
		{
			Bodies.Clear();
			Triggers.Clear();
			sDisabledPairs.Clear();
		}

		internal static void Load(XElement arena)
		{
			Reset();
			foreach (XElement e in arena.Elements("Box"))
			{
				Bodies.Add(new CBox
				{
					Name = Host.Attr(e, "Name"),
					Material = (int)Host.FloatAttr(e, "Material"),
					Box = new BoundingBox(Host.VectorAttr(e, "Min").ToXnaVector3(), Host.VectorAttr(e, "Max").ToXnaVector3()),
				});
			}
			foreach (XElement e in arena.Elements("Trigger"))
			{
				Triggers.Add(new CTrigger
				{
					Id = (int)Host.FloatAttr(e, "Id"),
					Material = (int)Host.FloatAttr(e, "Material"),
					Sphere = new BoundingSphere(Host.VectorAttr(e, "Position").ToXnaVector3(), Host.FloatAttr(e, "Radius")),
				});
			}
		}

		public static void EnableCollisions(int material1, int material2, bool enable)
		{
			if (enable)
			{
				sDisabledPairs.Remove((material1, material2));
				sDisabledPairs.Remove((material2, material1));
			}
			else
			{
				sDisabledPairs.Add((material1, material2));
				sDisabledPairs.Add((material2, material1));
			}
		}

		public static void RemoveBody(IBody body) { Bodies.Remove(body as CBox); }

		/// <summary>Whether a capsule of the material, as a box, runs into a scenery body that collides with it.</summary>
		internal static bool Blocked(int material, BoundingBox capsule)
		{
			return Bodies.Any(b => !sDisabledPairs.Contains((material, b.Material)) && b.Box.Intersects(capsule));
		}
	}
}

namespace Engine.Graphics
{
	public interface ICamera
	{
		string Name { get; }
		bool Enabled { get; }
		TVector3 Position { get; set; }
	}

	public interface IFreeCamera : ICamera { }

	public interface IFirstPersonShooterCamera : ICamera
	{
		int ListenerIndex { get; set; }
		TVector3 Offset { get; }
		TVector3 LookAtVector { get; }
		TVector3 RightVector { get; }
		BoundingFrustum Frustum { get; }
		TAngle3 Rotation { get; }
		void ResetRotation();
		void LookHorizontal(TAngle angle, bool relative);
		void LookVertical(TAngle angle, bool relative, bool clamp);
		void Roll(TAngle angle, bool relative);
	}

	internal class CCamera : IFreeCamera
	{
		public string Name { get; set; }
		public bool Enabled { get; set; }
		public TVector3 Position { get; set; }
		public int Player;
	}

	internal class CFirstPersonCamera : CCamera, IFirstPersonShooterCamera
	{
		private TAngle3 mRotation;
		public float FieldOfView;
		public float Near;
		public float Far;

		public int ListenerIndex { get; set; }
		public TVector3 Offset { get; set; }
		public TAngle3 Rotation { get { return mRotation; } }
		public TVector3 LookAtVector { get { return mRotation.LookAtVector; } }
		public TVector3 RightVector { get { return LookAtVector.Cross(new TVector3(0, 1, 0)).GetNormalized(); } }

		public BoundingFrustum Frustum
		{
			get
			{
				Vector3 eye = Position.ToXnaVector3();
				Matrix view = Matrix.CreateLookAt(eye, eye + LookAtVector.ToXnaVector3(), Vector3.Up);
				Matrix projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(FieldOfView), 4.0f / 3.0f, Near, Far);
				return new BoundingFrustum(view * projection);
			}
		}

		public void ResetRotation() { mRotation = new TAngle3(); }

		public void LookHorizontal(TAngle angle, bool relative)
		{
			mRotation.Yaw = new TAngle((relative ? mRotation.Yaw.Radians : 0.0f) + angle.Radians, TAngle.EUnits.Radians);
		}

		/// <summary>Clamped, pitch stays within 80 degrees of level.</summary>
		public void LookVertical(TAngle angle, bool relative, bool clamp)
		{
			float pitch = (relative ? mRotation.Pitch.Radians : 0.0f) + angle.Radians;
			float limit = MathHelper.ToRadians(80.0f);
			mRotation.Pitch = new TAngle(clamp ? MathHelper.Clamp(pitch, -limit, limit) : pitch, TAngle.EUnits.Radians);
		}

		public void Roll(TAngle angle, bool relative)
		{
			mRotation.Roll = new TAngle((relative ? mRotation.Roll.Radians : 0.0f) + angle.Radians, TAngle.EUnits.Radians);
		}
	}

	public interface ILight
	{
		float Radius { get; }
		Matrix Transform { get; set; }
		TColor DiffuseColor { get; set; }
	}

	public interface IModel
	{
		Matrix Transform { get; set; }
		bool Visible { get; set; }
		void ApplyTransforms();
		void SetEmissiveColor(TColor color);
	}

	internal class CLight : ILight
	{
		private TColor mDiffuse;
		public string Name;
		public float Radius { get; set; }
		public Matrix Transform { get; set; }

		public TColor DiffuseColor
		{
			get { return mDiffuse; }
			set { if (!mDiffuse.Equals(value)) { mDiffuse = value; Host.Print("light " + Name + " diffuse " + value); } }
		}
	}

	internal class CModel : IModel
	{
		private bool mVisible = true;
		private TColor mEmissive = new TColor(1.0f);
		public string Name;
		public Matrix Transform { get; set; }

		public bool Visible
		{
			get { return mVisible; }
			set { if (mVisible != value) { mVisible = value; Host.Print("model " + Name + (value ? " shown" : " hidden")); } }
		}

		/// <summary>Nothing is drawn, so there is nothing to apply the transform to.</summary>
		public void ApplyTransforms() { }

		public void SetEmissiveColor(TColor color)
		{
			if (!mEmissive.Equals(color))
			{
				mEmissive = color;
				Host.Print("model " + Name + " emissive " + color);
			}
		}
	}

	/// <summary>The level's cameras, each for a local player, first person or free.</summary>
	public static class CameraManager
	{
		private static readonly List<CCamera> sCameras = new List<CCamera>();

		internal static void Load(XElement arena)
		{
			sCameras.Clear();
			foreach (XElement e in arena.Elements("Camera"))
			{
				CCamera camera = Host.Attr(e, "Type") == "FirstPerson"
					? new CFirstPersonCamera
					{
						Offset = Host.VectorAttr(e, "Offset"),
						FieldOfView = Host.FloatAttr(e, "FieldOfView", 60.0f),
						Near = Host.FloatAttr(e, "Near", 0.1f),
						Far = Host.FloatAttr(e, "Far", 100.0f),
					}
					: new CCamera();
				camera.Name = Host.Attr(e, "Name");
				camera.Player = (int)Host.FloatAttr(e, "Player");
				sCameras.Add(camera);
			}
		}

		public static CArray<string> GetPlayerCameras(int localPlayerIndex, bool splitScreen)
		{
			CArray<string> names = new CArray<string>();
			foreach (CCamera camera in sCameras.Where(c => c.Player == localPlayerIndex))
			{
				names.Add(camera.Name);
			}
			return names;
		}

		public static T GetCamera<T>(string name) where T : class, ICamera
		{
			return sCameras.FirstOrDefault(c => c.Name == name) as T;
		}

		public static void EnableCamera(string name, bool enable) { EnableCamera(GetCamera<ICamera>(name), enable); }

		public static void EnableCamera(ICamera camera, bool enable)
		{
			CCamera c = camera as CCamera;
			if (c != null && c.Enabled != enable)
			{
				c.Enabled = enable;
				if (enable)
				{
					Host.Print("camera " + c.Name);
				}
			}
		}
	}
}

namespace Engine.Graphics.API
{
	public static class SceneManager
	{
		private static readonly List<CLight> sLights = new List<CLight>();
		private static readonly List<CModel> sModels = new List<CModel>();

		internal static void Load(XElement arena)
		{
			sLights.Clear();
			sModels.Clear();
			foreach (XElement e in arena.Elements("Light"))
			{
				sLights.Add(new CLight { Name = Host.Attr(e, "Name"), Radius = Host.FloatAttr(e, "Radius") });
			}
			foreach (XElement e in arena.Elements("Model"))
			{
				CreateModel(Host.Attr(e, "Name"));
			}
		}

		public static ILight GetLight(string name) { return sLights.FirstOrDefault(l => l.Name == name); }

		public static IModel CreateModel(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			CModel model = new CModel { Name = name };
			sModels.Add(model);
			return model;
		}

		public static void RemoveModel(IModel model) { sModels.Remove(model as CModel); }

		public static IModel FindModel(string name) { return sModels.FirstOrDefault(m => m.Name == name); }
	}
}

namespace Engine.Audio
{
	/// <summary>A sound of the data with its length, so that IsStopped and StoppedTime follow the clock.</summary>
	public class CSource
	{
		private readonly string mName;
		private readonly float mLength;
		private TTime mEnd = TTime.FromSeconds(-1000000.0f);

		public float Volume { get; set; } = 1.0f;

		internal CSource(string name)
		{
			mName = name;
			mLength = API.SoundPlayer.GetLength(name);
		}

		public bool IsStopped { get { return API.SoundPlayer.Clock >= mEnd; } }
		public TTime StoppedTime { get { return API.SoundPlayer.Clock - mEnd; } }

		public void Play() { Play(0); }

		public void Play(int variant) { Start((variant > 0 ? " variant " + variant : "") + (Volume != 1.0f ? " volume " + Host.F(Volume) : "")); }

		public void Play3D(TVector3 position) { Start(" at " + position); }

		private void Start(string detail)
		{
			mEnd = API.SoundPlayer.Clock + TTime.FromSeconds(mLength);
			Host.Print("sound " + mName + detail);
		}
	}
}

namespace Engine.Audio.API
{
	public static class SoundPlayer
	{
		private static readonly Dictionary<string, float> sLengths = new Dictionary<string, float>();

		/// <summary>The game's clock, advanced each frame.</summary>
		internal static TTime Clock;

		internal static void Load(XElement sounds)
		{
			sLengths.Clear();
			Clock = TTime.Zero;
			foreach (XElement e in sounds.Elements("Sound"))
			{
				sLengths[Host.Attr(e, "Name")] = Host.FloatAttr(e, "Length");
			}
		}

		internal static float GetLength(string name)
		{
			float length;
			if (!sLengths.TryGetValue(name, out length))
			{
				throw new KeyNotFoundException("No sound " + name + " in ActionGameParams");
			}
			return length;
		}

		public static void PlaySound(string sampleName) { GetLength(sampleName); Host.Print("sound " + sampleName); }

		public static void PlaySound(string sampleName, float pan) { GetLength(sampleName); Host.Print("sound " + sampleName + " pan " + Host.F(pan)); }
	}
}
