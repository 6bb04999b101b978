/*
 * Wraps the list of named cameras that CameraManager holds for one local player and routes all
 * view operations through the currently selected one. Every accessor resolves the current name as
 * an IFirstPersonShooterCamera. When that fails or the camera is disabled, it does nothing or
 * returns a fixed default. The entity keeps its own position, which is the body position plus the
 * camera offset. Update adds a sine bounce driven by Speed and then moves the owned flashlight
 * along with the camera. Visibility tests combine a flashlight-radius distance cutoff, a frustum
 * intersection and an optional ray occlusion check.
 */
#region using directives

using System;

using Engine;
using Engine.Games;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Logic;
using Engine.Physics;
using Engine.Physics.API;
using Engine.Gui;

using XnaMatrix = Microsoft.Xna.Framework.Matrix;
using XnaVector3 = Microsoft.Xna.Framework.Vector3;
using XnaQuaternion = Microsoft.Xna.Framework.Quaternion;
using XnaBoundingBox = Microsoft.Xna.Framework.BoundingBox;
using XnaBoundingSphere = Microsoft.Xna.Framework.BoundingSphere;
using XnaBoundingFrustum = Microsoft.Xna.Framework.BoundingFrustum;

#endregion using directives

namespace ScaryGame {
	public class CPlayerCamera : CEntity {
		//...............................................................................................................

		private CArray<string> mCameras;
		/// <summary>
		/// Index into mCameras; Activate resets it to 0 and Change cycles it.
		/// </summary>
		private int mCurrentCamera;

		/// <summary>
		/// The local player index, assigned to the camera as its listener index on Activate.
		/// </summary>
		private int mListenerIndex;

		/// <summary>
		/// Body position plus camera offset, without bounce. It also serves as the origin for
		/// distance and ray tests.
		/// </summary>
		private TVector3 mPosition;

		public float Speed { get; set; }
		private float mBounceHeight;
		/// <summary>
		/// Accumulated Speed × seconds, used as the phase of the bounce.
		/// </summary>
		private float mSineDistance;

		private CFlashLight mFlashLight;
		
		//...............................................................................................................

		public CPlayerCamera(int entityId, int localPlayerIndex, bool splitScreen, string flashLightName, string flashLightModelName, TVector3 flashLightModelOffset, TVector3 flashLightOffset, float bounceHeight) : base(entityId) {
			mCameras = CameraManager.GetPlayerCameras(localPlayerIndex, splitScreen);
			mCurrentCamera = 0;
			mListenerIndex = localPlayerIndex;
			mBounceHeight = bounceHeight;

			mSineDistance = 0.0f;

			mFlashLight = new CFlashLight(flashLightName, flashLightModelName, flashLightModelOffset, flashLightOffset);
		}

		public override void Release() {
			base.Release();
			// The flashlight is created by this camera, so it is released here too.
			mFlashLight.Release();
		}

		public bool FlashLightDown {
			get {
				return mFlashLight.PointingDown;
			}
			set {
				mFlashLight.PointingDown = value;
			}
		}

		public float FlashLightColorFactor {
			get {
				return mFlashLight.ColorFactor;
			}
			set {
				mFlashLight.ColorFactor = value;
			}
		}

		public void HideFlashLightModel() {
			mFlashLight.HideModel();
		}

		private IFirstPersonShooterCamera GetFirstPersonShooterCamera(int index) {
			IFirstPersonShooterCamera retval = null;
			// Out-of-range indices and names that don't resolve to this camera type both give
			// null.
			if (mCameras.ValidIndex(index)) {
				string name = mCameras.Get(index);
				retval = CameraManager.GetCamera<IFirstPersonShooterCamera>(name);
			}
			return retval;
		}

		public void Activate() {
			// Resets the bounce phase and always re-selects the first camera.
			mSineDistance = 0.0f;
			mCurrentCamera = 0;

			IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
			if (camera != null) {
				CameraManager.EnableCamera(camera, true);
				camera.ListenerIndex = mListenerIndex;
				// Uses the stored position from before this call; callers set Position after
				// Activate.
				camera.Position = Position;
				camera.ResetRotation();
				// A zero elapsed time with the snap flag places the flashlight at once.
				mFlashLight.Update(camera, new TTime(), true);
			}
		}

		public void SnapFlashLight() {
			IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
			if (camera != null && camera.Enabled) {
				mFlashLight.Update(camera, new TTime(), true);
			}
		}

		public override void Update(TTime elapsed) {
			base.Update(elapsed);
			IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
			if (camera != null && camera.Enabled) {
				// The bounce offset is added only to the camera, never to the stored position.
				camera.Position = Position + GetHeightOffset(elapsed);
				mFlashLight.Update(camera, elapsed, false);
			}
		}

		public void Change() {
			// An empty list fails this check, which also avoids the modulo by zero.
			if (mCameras.ValidIndex(mCurrentCamera)) {
				string name = mCameras.Get(mCurrentCamera);
				CameraManager.EnableCamera(name, false);

				// Wraps around; with two cameras, index 1 goes to 0.
				mCurrentCamera = (mCurrentCamera + 1) % mCameras.Size;
				name = mCameras.Get(mCurrentCamera);
				CameraManager.EnableCamera(name, true);

				// A zero-time update places the newly enabled camera immediately.
				Update(new TTime());
			}
		}

		public bool IsFirstPerson {
			get {
				IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
				return (camera != null) && camera.Enabled;
			}
		}

		public TVector3 Position {
			get {
				return mPosition;
			}
			set {
				IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
				// While the current camera is missing or disabled the assignment is dropped and
				// the old position stays.
				if (camera != null && camera.Enabled) {
					mPosition = value + camera.Offset;
				}
			}
		}

		public TVector3 LookAtVector {
			get {
				IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
				if (camera == null || !camera.Enabled) {
					return new TVector3(0.0f, 0.0f, 1.0f);
				} else {
					return camera.LookAtVector;
				}
			}
			set {
				IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
				if (camera != null && camera.Enabled) {
					// Only the angle in the XZ plane is used, and pitch is reset to zero.
					camera.LookHorizontal(value.AngleXZ, false);
					camera.LookVertical(new TAngle(), false, false);
				}
			}
		}

		public TVector3 RightVector {
			get {
				IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
				if (camera == null || !camera.Enabled) {
					return new TVector3(1.0f, 0.0f, 0.0f);
				} else {
					return camera.RightVector;
				}
			}
		}

		public void LookHorizontal(TAngle increment) {
			IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
			if (camera != null && camera.Enabled) {
				camera.LookHorizontal(increment, true);
			}
		}

		public void LookVertical(TAngle increment) {
			IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
			if (camera != null && camera.Enabled) {
				camera.LookVertical(increment, true, true);
			}
		}

		private TVector3 GetHeightOffset(TTime elapsed) {
			TVector3 offset = new TVector3();
			mSineDistance += Speed * elapsed.FloatSeconds;
			// One full wave every 2 units of distance. Distance 0.5 gives sin(π/2) = 1, the full
			// bounce height, and 1.5 gives minus that height.
			offset.Y = mBounceHeight * CMath.Sin(((mSineDistance % 2.0f) * CMath.Pi));
			return offset;
		}

		public bool SphereInFrustum(TVector3 center, float radius, bool checkRayCollision) {
			bool retval = false;

			IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
			if (camera != null && camera.Enabled) {
				float distanceToCenter = (mPosition - center).Length;
				XnaBoundingFrustum viewFrustum = camera.Frustum;
				// Anything farther than the flashlight radius is never reported as visible,
				// whatever the frustum says.
				if (viewFrustum != null && distanceToCenter < mFlashLight.Radius) {
					XnaBoundingSphere boundingSphere = new XnaBoundingSphere(center.ToXnaVector3(), radius);
					retval = viewFrustum.Intersects(boundingSphere);
					if (retval) {
						if (checkRayCollision) {
							// A hit means something blocks the line of sight, so the result flips
							// to not visible.
							retval = !RayCollision(center);							
						}
					}
				}
			}

			return retval;
		}

		public bool CapsuleInFrustum(TVector3 position, float height, float radius, bool checkRayCollision) {
			bool retval = false;

			IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
			if (camera != null && camera.Enabled) {
				float distanceToCenter = (mPosition - position).Length;
				XnaBoundingFrustum viewFrustum = camera.Frustum;
				if (viewFrustum != null && distanceToCenter < mFlashLight.Radius) {
					// Builds an axis-aligned box with a footprint of ±radius, extending from the
					// base position up by the height.
					XnaVector3 half = new XnaVector3(radius, 0.0f, radius);
					XnaVector3 min = position.ToXnaVector3() - half;
					XnaVector3 max = position.ToXnaVector3() + half + new XnaVector3(0.0f, height, 0.0f);

					retval = viewFrustum.Intersects(new XnaBoundingBox(min, max));
					if (retval) {
						if (checkRayCollision) {
							// The occlusion ray aims at 75% of the capsule height.
							TVector3 rayTargetPos = position + new TVector3(0.0f, height * 0.75f, 0.0f);
							retval = !RayCollision(rayTargetPos);
						}
					}
				}
			}

			return retval;
		}

		private bool RayCollision(TVector3 target) {
			TVector3 rayOrigin = mPosition;
			TVector3 rayDirection = target - rayOrigin;

			float distance = rayDirection.Length;
			rayDirection.Normalize();
			
			// True when any collision lies between the camera and the target, within the distance
			// to the target.
			return Simulator.CollisionDetector.RayIntersectsAnything(rayOrigin, rayDirection, distance);
		}

		public void Fall(float factor) {
			IFirstPersonShooterCamera camera = GetFirstPersonShooterCamera(mCurrentCamera);
			if (camera != null && camera.Enabled) {
				TVector3 position = camera.Position;
				// At factor 1 the camera drops 0.9 units and rolls 55 degrees.
				position.Y -= factor * 0.9f;
				camera.Position = position;

				camera.Roll(new TAngle(55.0f * factor, TAngle.EUnits.Degrees), false);
			}
		}
	}
}
