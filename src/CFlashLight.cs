/*
 * Keeps a scene light and an optional model following a first-person camera. Both are placed by a
 * fixed local offset times a world matrix built from the camera position and a smoothed look
 * direction. The light's diffuse color blends between two fixed tints by ColorFactor and is only
 * recomputed on the Update after the factor changes. Release drops the light reference and removes
 * the model from the scene manager.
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

namespace ScaryGame
{
    public class CFlashLight
    {
        private ILight mLight;                      
        /// <summary>
        /// Local offset from lightPosition, applied before the camera world matrix.
        /// </summary>
        private Matrix mLightTransform;
        /// <summary>
        /// Last direction used; each non-snapped Update moves it 25% of the way toward the camera's
        /// look direction.
        /// </summary>
        private Vector3 mDirection;
        private float mColorFactor;
        /// <summary>
        /// Dirty flag, so the color lerp runs only after ColorFactor changes. It starts true so the
        /// first Update sets the color.
        /// </summary>
        private bool mColorChanged;
        private float mRadius;

        private IModel mModel;
        private Matrix mModelTransform;

        public bool PointingDown { get; set; }

        public CFlashLight(string lightName, string modelName, TVector3 modelPosition, TVector3 lightPosition)
        {
            if (!string.IsNullOrEmpty(lightName))
            {
                mLight = Engine.Graphics.API.SceneManager.GetLight(lightName);
            }

            mLightTransform = Matrix.CreateTranslation(lightPosition.ToXnaVector3());
            mDirection = Vector3.UnitZ;
            mColorFactor = 0.0f;
            mColorChanged = true;
            // Captured once here; zero when no light name was given or the lookup returned null.
            mRadius = (mLight != null) ? mLight.Radius : 0.0f;

            mModel = Engine.Graphics.API.SceneManager.CreateModel(modelName);
            mModelTransform = Matrix.CreateTranslation(modelPosition.ToXnaVector3());

            PointingDown = false;
        }

        public void Release()
        {
            mLight = null;

            if (mModel != null)
            {
                Engine.Graphics.API.SceneManager.RemoveModel(mModel);
            }
            mModel = null;
        }

        public float Radius
        {
            get { return mRadius; }
        }

        public float ColorFactor
        {
            get { return mColorFactor; }
            set { mColorFactor = value; mColorChanged = true; }
        }

        /// <summary>
        /// Nothing moves without both a light and a camera, including the model. snap skips
        /// smoothing and jumps straight to the camera direction.
        /// </summary>
        public void Update(IFirstPersonShooterCamera cam, TTime elapsed, bool snap)
        {
            if (mLight != null && cam != null)
            {
                // update position
                Vector3 position = cam.Position.ToXnaVector3();

                // update rotation 
                // - we use the camera rotation so it will act as a dome light

                TAngle3 rot = cam.Rotation;

                // point down
                if (PointingDown)
                {
                    // Only the pitch is replaced with a fixed 30 degrees; the camera's yaw is
                    // kept.
                    rot.Pitch = new TAngle(30.0f, TAngle.EUnits.Degrees);
                }

                Vector3 dir = rot.LookAtVector.ToXnaVector3();

                if (!snap)
                {
                    // Previous (0,0,1) and target (1,0,0) give (0.25,0,0.75), which normalizes to
                    // about (0.316,0,0.949).
                    dir = Vector3.Lerp(mDirection, dir, 0.25f);
                    dir.Normalize();
                }

                mDirection = dir;

                Matrix world = Matrix.CreateWorld(position, dir, Vector3.Up);

                mLight.Transform = mLightTransform * world;

                if (mModel != null)
                {
                    mModel.Transform = mModelTransform * world;
                    mModel.ApplyTransforms();
                }

                // update color
                if (mColorChanged)
                {
                    mColorChanged = false;

                    TColor startC = new TColor(0.95f, 0.95f, 0.75f);
                    TColor endC = new TColor(0.72f, 0.25f, 0.25f);

                    // Factor 0 gives the pale start tint and 1 the reddish end tint; values in
                    // between blend linearly.
                    mLight.DiffuseColor = TColor.Lerp(startC, endC, mColorFactor);
                }
            }
        }

        public void HideModel()
        {
            if (mModel != null)
            {
                mModel.Visible = false;
            }
        }
    }
}
