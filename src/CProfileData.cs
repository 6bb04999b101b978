/*
 * Player profile that adds a level counter, starting at 0 and saved and loaded as a single Int32;
 * a null writer or reader skips the field.
 */
using System.IO;
using Engine.Games.Action;

namespace ScaryGame
{
	public class CProfileData : CCommonProfileData
	{
		public int LevelReached
		{
			get;
			set;
		}


		public CProfileData( string userName ) : base( userName )
		{
			LevelReached = 0;
		}

		protected override void SaveData( BinaryWriter writer )
		{
			if ( writer != null )
			{
				writer.Write( LevelReached );
			}
		}

		protected override void LoadData( BinaryReader reader )
		{
			if ( reader != null )
			{
				LevelReached = reader.ReadInt32();
			}
		}
	}
}
