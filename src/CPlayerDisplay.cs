/*
 * HUD layer for the local player. It animates a "Fire" window through 15 textures, each shown for
 * two updates. Damage sets that window's opacity and blends the "Sky1" model's emissive color
 * toward red. It also reports whether the "Purchase" window is visible.
 */
#region using directives

using Engine;
using Engine.Games.Action;
using Engine.Gui;
using Engine.Input;
using Engine.Logic;
using Engine.Graphics;
using Engine.Graphics.API;

#endregion using directives

namespace ScaryGame {
	public class CPlayerDisplay : CCharacterDisplayLayer {
		private int mFireCounter;
		private int mTextureIndex;

		private readonly string[] mFireTextures = new string[] {
			"gui\\textures\\fire\\fire01",
			"gui\\textures\\fire\\fire02",
			"gui\\textures\\fire\\fire03",
			"gui\\textures\\fire\\fire04",
			"gui\\textures\\fire\\fire05",
			"gui\\textures\\fire\\fire06",
			"gui\\textures\\fire\\fire07",
			"gui\\textures\\fire\\fire08",
			"gui\\textures\\fire\\fire09",
			"gui\\textures\\fire\\fire10",
			"gui\\textures\\fire\\fire11",
			"gui\\textures\\fire\\fire12",
			"gui\\textures\\fire\\fire13",
			"gui\\textures\\fire\\fire14",
			"gui\\textures\\fire\\fire15"
		};

		//...............................................................................................................

		public CPlayerDisplay(CLayerParams param) : base(param) {
		}

		protected override void OnOpen(object param) {
			base.OnOpen(param);
			mFireCounter = 0;
			// -1 matches no real index, so the first update always assigns a texture.
			mTextureIndex = -1;
			ShowWindow("Message", false, new TTime());
			ShowWindow("Purchase", false, new TTime());
		}

		protected override void OnClose(bool closingAllLayers) {
			base.OnClose(closingAllLayers);
		}

		public override void Update(TTime elapsed) {
			base.Update(elapsed);

			CWindow window = GetWindow("Fire");
			if (window != null) {
				// Each texture lasts two updates: counters 0–1 show index 0, 28–29 show index 14,
				// and 30 wraps back to 0.
				int textureIndex = (mFireCounter / 2) % mFireTextures.Length;
				// The texture is assigned only when the index changes.
				if (textureIndex != mTextureIndex) {
					window.TextureName = mFireTextures[textureIndex];
					mTextureIndex = textureIndex;
				}
				++mFireCounter;
			}
		}

		public void UpdateDamageDisplay(float damage) {
			CWindow window = GetWindow("Fire");
			if (window != null) {
				TColor color = window.Color;
				// For example, damage 0.5 gives alpha 0.35.
				color.Alpha = CMath.Clamp(damage * 0.7f, 0.0f, 1.0f);
				window.Color = color;
			}

			IModel skydome = SceneManager.FindModel("Sky1");
			if (skydome != null) {
				TColor normalEmissive = new TColor(1.0f);
				TColor dangerEmissive = new TColor(0.85f, 0.0f, 0.0f);
				// Damage of about 0.83 or more gives the full red tint.
				float blendFactor = CMath.Clamp(damage * 1.2f, 0.0f, 1.0f);
				skydome.SetEmissiveColor(TColor.Lerp(normalEmissive, dangerEmissive, blendFactor));
			}
		}
		
		public bool PurchaseWindowOpen {
			get {
				CWindow window = GetWindow("Purchase");
				if (window == null) {
					return false;
				}
				// A missing window counts as closed.
				return window.Visible;
			}
		}
	}
}
