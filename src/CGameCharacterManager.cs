using System;
using Engine;
using Engine.Games;
using Engine.Games.Action;
using Microsoft.Xna.Framework;

namespace ScaryGame
{
	public class CGameCharacterManager : CCharacterManager
	{
		#region Fields

		private readonly string[] mBoneNames = new string[] {
			"PlayerSpawnPoint01",
			"PlayerSpawnPoint02",
			"PlayerSpawnPoint03",
			"PlayerSpawnPoint04",
			"PlayerSpawnPoint05",
			};

		#endregion

		public CGameCharacterManager(CLevelParams param)
			: base(param)
		{
		}

		protected override Matrix GetStartingPosition(
			CCharacterParams characterParams,
			int index,
			int numCharacters,
			CArena arena)
		{
			Matrix world = Matrix.Identity;

			if (characterParams.Owner == CCharacterParams.EOwner.Player)
			{
				Matrix transform = Matrix.Identity;

				// Get a random spawn point
				int boneIndex = CMath.GetRandomInt(mBoneNames.Length);

				// If the scene has no such bone, the player keeps the identity matrix and starts
				// at the origin.
				if (arena.GetSceneryModelBoneTransform(mBoneNames[boneIndex], ref transform))
				{
					// Set the player always facing the centre of the scene
					// Negating the position points from the spawn point back to the world origin,
					// taken as the scene centre; zeroing Y keeps the player upright. A spawn point
					// straight above the origin gives a zero vector here.
					Vector3 target = -transform.Translation;
					target.Y = 0;

					// Create a new world matrix for the player
					world = Matrix.CreateWorld(transform.Translation, Vector3.Normalize(target), Vector3.Up);
				}
			}

			return world;
		}
	}
}
