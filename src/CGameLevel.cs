/*
 * Level that changes its content by licence. After loading it turns off collisions between the
 * player and demo sensor materials. In the full version it also disables demo sensor triggers and
 * removes the scenery body named "Demo". A purchase during play runs the same removal and then
 * opens a confirmation dialog; entering the finishing state opens a black screen layer.
 */
using Engine;
using Engine.Animation;
using Engine.Audio;
using Engine.Games.Action;
using Engine.Gui;
using Engine.Logic;
using Engine.Physics;
using Engine.Physics.API;

namespace ScaryGame
{
	public class CGameLevel : CLevel
	{
		private CPropertyParser mLevelProperties;

		#region Public

		public CGameLevel( CLevelParams param ) : base( param )
		{
			mLevelProperties = param.GetCustomProperties();
		}

		#endregion

		#region Overrides

		protected override void Update( Engine.TTime elapsed )
		{
			base.Update( elapsed );
		}

		protected override void OnFinalLoadingStep()
		{
			base.OnFinalLoadingStep();

			// Applied in both the demo and the full version, so the player passes through demo
			// sensor bodies either way.
			Simulator.EnableCollisions( (int)EMaterial.Player, (int)EMaterial.DemoSensor, false );

			if ( !CPlatform.IsDemoVersion )
			{
				DisableTriggers( (int)EMaterial.DemoSensor );

				IBody demoCollisionModel = GetSceneryCollisionModel( "Demo" );
				// A level without a Demo collision model skips the removal.
				if ( demoCollisionModel != null )
				{
					Simulator.RemoveBody( demoCollisionModel );
				}
			}
		}

		protected override void OnGamePurchased()
		{
			base.OnGamePurchased();

			DisableTriggers( (int)EMaterial.DemoSensor );

			IBody demoCollisionModel = GetSceneryCollisionModel( "Demo" );
			if ( demoCollisionModel != null )
			{
				Simulator.RemoveBody( demoCollisionModel );
			}
			
			Engine.Gui.API.LayerManager.OpenLayer( "PurchaseConfirmationDialog" );
		}

		protected override void OnEnterPlayingState()
		{
			base.OnEnterPlayingState();
		}

		protected override void OnEnterFinishingState()
		{
			base.OnEnterFinishingState();

			Engine.Gui.API.LayerManager.OpenLayer( "BlackScreen" );
		}

		protected override void OnEnterResultsState()
		{
			base.OnEnterResultsState();
		}

		protected override void Restart()
		{
			base.Restart();
		}

		#endregion
	}
}
