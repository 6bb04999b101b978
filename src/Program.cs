/*
 * Declares the game's shared enumerations and the entry point, which registers the current
 * assembly for reflection and then runs the action game. With a debugger attached the game runs
 * without a catch, so exceptions reach the debugger; otherwise any exception resets the physics
 * simulator and runs an exception handler for the active controller's player.
 */
using System;
using Engine;
using Engine.Games;
using Engine.Games.Action;
using Engine.Input;
using Engine.Input.API;
using Engine.Physics.API;
using Microsoft.Xna.Framework;

namespace ScaryGame
{
	#region Enumerations

	public enum EAimingSensitivity
	{
		Medium,
		High,
		Low,
	}

	public enum EAnimationId
	{
		Idle1 = 1,
		Walk,
		Run,
		Attack,
		Stalk,
		Idle2,
	}

	public enum EGameMode
	{
		SinglePlayerEasy = 1,
		SinglePlayerMedium,
		SinglePlayerHard,
	}

	public enum EMaterial
	{
		Player = 1,
		DemoSensor,
	}

	public enum ESoundId
	{
		FootStep = 1,
		Attack,
		RoarOnAttack,
		RoarOnChase,

		Breathing,
		HeartBeat,
	}

	public enum ETriggerId
	{
		Bible = 1,
		Demo,
	}

	#endregion

    static class Program
    {
        #region Entry Point

        static void Main(string[] args)
        {
			CReflectionHelper.AddCurrentAssembly();

			if (System.Diagnostics.Debugger.IsAttached)
			{
				// Run the game
				using (CActionGame game = new CActionGame("GameParams", "ActionGameParams"))
				{
					game.Run();
				}
			}
			else
			{
				try
				{
					// Run the game
					using (CActionGame game = new CActionGame("GameParams", "ActionGameParams"))
					{
						game.Run();
					}
				}
				catch (Exception exception)
				{
					// Reset the simulator
					Simulator.Reset();

					// Get active controller
					IController controller = ControllerManager.GetActiveController(0);
					// Falls back to player one when no controller is active at index zero, so the
					// handler still gets a player index.
					PlayerIndex index =
						controller != null
						? controller.PlayerIndex
						: PlayerIndex.One;

					// Run the exception handler
					using (CExceptionHandler exceptionHandler = new CExceptionHandler(
						exception,
						index,
						"fonts\\Debug"))
					{
						exceptionHandler.Run();
					}
				}
			}
        }

        #endregion
    }
}
