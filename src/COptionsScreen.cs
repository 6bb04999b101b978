/*
 * Options menu that binds six spinners to callbacks by name and removes them again on close. The
 * three handlers here share one pattern. While CopyFromProfile is set they load the stored profile
 * value into the spinner; otherwise they write the spinner value back to the profile and set
 * SaveChanges.
 */
using Engine.Gui;
using Engine.Games.Action;

namespace ScaryGame
{
	public class COptionsScreen : COptionsMenu
	{
		#region Public

		public COptionsScreen( CLayerParams param ) : base( param )
		{
			
		}

		#endregion

		#region Overrides

		protected override void OnOpen( object param )
		{
			// Callbacks are registered before base.OnOpen, so they are already in place while the
			// base opens the menu.
			RegisterSpinnerCallback( "MusicVolume", OnMusicVolume );
			RegisterSpinnerCallback( "SoundVolume", OnSoundVolume );
			RegisterSpinnerCallback( "InvertYAxis", OnInvertYAxis );
			RegisterSpinnerCallback( "AimingSensitivityX", OnAimingSensitivityX );
			RegisterSpinnerCallback( "AimingSensitivityY", OnAimingSensitivityY );
			RegisterSpinnerCallback( "Rumble", OnRumbleEnabled );
			
			base.OnOpen( param );
		}

		protected override void OnClose( bool closingAllLayers )
		{
			// Passing null removes each callback before the base closes.
			RegisterSpinnerCallback( "MusicVolume", null );
			RegisterSpinnerCallback( "SoundVolume", null );
			RegisterSpinnerCallback( "InvertYAxis", null );
			RegisterSpinnerCallback( "AimingSensitivityX", null );
			RegisterSpinnerCallback( "AimingSensitivityY", null );
			RegisterSpinnerCallback( "Rumble", null );

			base.OnClose( closingAllLayers );
		}

		private void OnInvertYAxis( CSpinner spinner, int spinnerValue )
		{
			CCommonProfileData profileData = GetProfileData();
			// With no profile data, the spinner is left unchanged and nothing is marked for
			// saving.
			if ( profileData != null )
			{
				if ( CopyFromProfile )
				{
					spinner.CurrentIndex = profileData.InvertYAxis;
				}
				else
				{
					profileData.InvertYAxis = spinnerValue;
					// Only values entered by the user set SaveChanges; values copied from the
					// profile do not.
					SaveChanges = true;
				}
			}
		}

		private void OnAimingSensitivityX( CSpinner spinner, int spinnerValue )
		{
			CCommonProfileData profileData = GetProfileData();
			if ( profileData != null )
			{
				if ( CopyFromProfile )
				{
					spinner.CurrentIndex = profileData.AimingSensitivityX;
				}
				else
				{
					profileData.AimingSensitivityX = spinnerValue;
					SaveChanges = true;
				}
			}
		}

		private void OnAimingSensitivityY( CSpinner spinner, int spinnerValue )
		{
			CCommonProfileData profileData = GetProfileData();
			if ( profileData != null )
			{
				if ( CopyFromProfile )
				{
					spinner.CurrentIndex = profileData.AimingSensitivityY;
				}
				else
				{
					profileData.AimingSensitivityY = spinnerValue;
					SaveChanges = true;
				}
			}
		}
		#endregion
	}
}
