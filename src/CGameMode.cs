/*
 * Gameplay layer that maps keyboard, mouse and gamepad input to actions on the local character.
 * The constructor builds one action group when the layer captures input. Each action routes to a
 * handler that looks up the character for the sending controller, and the handler acts only if
 * that character is a CLocalCharacter that is currently playing. Digital keys walk along unit
 * axes, analog sticks pass their values through, and look input is sign flipped and, for the
 * mouse, scaled.
 */
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Audio;
using Engine.Graphics;
using Engine.Gui;
using Engine.Input;
using Engine.Games;
using Engine.Games.Action;
using Engine.Menus;

namespace ScaryGame
{
	public class CGameMode : Engine.Games.Action.CGameMode
	{
		#region Public
		
		public CGameMode( CLayerParams param ) : base( param )
		{
			// Without CaptureInput no actions are registered, so none of the handlers below can
			// fire.
			if ( CaptureInput )
			{
				// XBox 360
				AddInputActionGroup( CreatePlayerInputGroup() );
			}
		}

		#endregion

		#region Overrides

		protected override void OnOpen( object param )
		{
			base.OnOpen( param );
		}

		protected override void OnClose( bool closingAllLayers )
		{
			base.OnClose( closingAllLayers );
		}

		public override void Update( TTime elapsed )
		{
			base.Update( elapsed );
		}

		public override void QuitLevel( bool closingAllLayers )
		{
			base.QuitLevel( closingAllLayers );
		}

		/// <summary>
		/// Looked up by name on every access rather than cached.
		/// </summary>
		protected override IFreeCamera FreeCamera
		{
			get
			{
				return CameraManager.GetCamera<IFreeCamera>( "Free" );
			}
		}

		#endregion

		#region Private

		private CActionGroup CreatePlayerInputGroup()
		{
			CActionGroup group = new CActionGroup();

			// Keyboard and mouse bindings are added only on PC; the gamepad bindings below are
			// added on every platform.
			if ( CPlatform.IsPC )
			{
				// Keyboard
				group.AddAction( new TAction( TAction.EDescriptor.KeyDown, Keys.Tab, OnChangeCamera ) );
				group.AddAction( new TAction( TAction.EDescriptor.KeyDown, Keys.Escape, OnPause ) );

				// KeyPressed bindings call the walk handlers with a fixed unit direction for the
				// key held.
				group.AddAction( new TAction( TAction.EDescriptor.KeyPressed, Keys.W, OnWalkForwardDigital ) );
				group.AddAction( new TAction( TAction.EDescriptor.KeyPressed, Keys.S, OnWalkBackwardDigital ) );
				group.AddAction( new TAction( TAction.EDescriptor.KeyPressed, Keys.A, OnWalkLeftDigital ) );
				group.AddAction( new TAction( TAction.EDescriptor.KeyPressed, Keys.D, OnWalkRightDigital ) );
				
				// Releasing any one of the four keys resets the whole linear velocity, not only
				// that key's axis.
				group.AddAction( new TAction( TAction.EDescriptor.KeyUp, Keys.W, OnStopWalking ) );
				group.AddAction( new TAction( TAction.EDescriptor.KeyUp, Keys.S, OnStopWalking ) );
				group.AddAction( new TAction( TAction.EDescriptor.KeyUp, Keys.A, OnStopWalking ) );
				group.AddAction( new TAction( TAction.EDescriptor.KeyUp, Keys.D, OnStopWalking ) );

				// Space down and up set and clear the same Running flag that the right trigger
				// controls.
				group.AddAction( new TAction( TAction.EDescriptor.KeyDown, Keys.Space, OnStartRunning ) );
				group.AddAction( new TAction( TAction.EDescriptor.KeyUp, Keys.Space, OnStopRunning ) );

				// Mouse
				group.AddAction( new TAction( TAction.EDescriptor.MouseMove, TAction.EMouseButton.LeftButton, OnLookMouse ) );
			}

			// Local aliases keep the gamepad binding lines short.
			const TAction.EDescriptor GamePadButtonDown		= TAction.EDescriptor.GamePadButtonDown;
			const TAction.EDescriptor GamePadButtonUp		= TAction.EDescriptor.GamePadButtonUp;
			const TAction.EDescriptor GamePadTriggerButton	= TAction.EDescriptor.GamePadTriggerButton;

			// XBox 360
			group.AddAction( new TAction( GamePadButtonDown, Buttons.Y, OnPurchase ) );
			group.AddAction( new TAction( GamePadButtonDown, Buttons.Start, OnPause ) );

			group.AddAction( new TAction( GamePadTriggerButton, Buttons.A, OnPause ) );
			// Analog bindings carry no button; the handlers read the stick values from
			// action.Analog.
			group.AddAction( new TAction( TAction.EDescriptor.GamePadWalkAnalog, OnWalkAnalog ) );
			group.AddAction( new TAction( TAction.EDescriptor.GamePadLookAnalog, OnLookAnalog ) );
			group.AddAction( new TAction( GamePadButtonDown, Buttons.RightTrigger, OnStartRunning ) );
			group.AddAction( new TAction( GamePadButtonUp, Buttons.RightTrigger, OnStopRunning ) );

			return group;
		}

		/// <summary>
		/// Walks forward as (0, 1); the backward, left and right handlers use (0, -1), (-1, 0) and
		/// (1, 0).
		/// </summary>
		private void OnWalkForwardDigital( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				localCharacter.Walk( new TVector2( 0, 1 ) );
			}
		}

		private void OnWalkBackwardDigital( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				localCharacter.Walk( new TVector2( 0, -1 ) );
			}
		}

		private void OnWalkLeftDigital( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				localCharacter.Walk( new TVector2( -1, 0 ) );
			}
		}

		private void OnWalkRightDigital( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				localCharacter.Walk( new TVector2( 1, 0 ) );
			}
		}

		private void OnWalkAnalog( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				// Stick X and Y go straight into the walk vector, with no scaling or dead zone
				// applied here.
				localCharacter.Walk( new TVector2( action.Analog.X, action.Analog.Y ) );
			}
		}

		private void OnStopWalking( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				// Stops movement by clearing the velocity rather than walking with a zero vector.
				localCharacter.ResetLinearVelocity();
			}
		}

		private void OnStartRunning( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				localCharacter.Running = true;
			}
		}

		private void OnStopRunning( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				localCharacter.Running = false;
			}
		}

		private void OnLookAnalog( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				// Both stick axes are negated before they reach Look.
				localCharacter.Look( new TVector2( -action.Analog.X, -action.Analog.Y ) );
			}
		}

		private void OnLookMouse( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				// Mouse movement is scaled by 0.1 and only X is negated, so a move of (20, -10)
				// becomes Look(-2, -1).
				localCharacter.Look( new TVector2( action.MouseMove.X * -0.1f, action.MouseMove.Y * 0.1f ) );
			}
		}

		private void OnChangeCamera( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				localCharacter.ChangeCamera();
			}
		}

		private void OnPurchase( TAction action, EControllerId controllerId )
		{
			CLocalCharacter localCharacter = GetLocalCharacter( controllerId ) as CLocalCharacter;
			if ( localCharacter != null && localCharacter.IsPlaying )
			{
				// Opens the marketplace only while the character is playing, like every other
				// handler here.
				localCharacter.ShowMarketplaceDialog();
			}
		}

		#endregion
	}
}
