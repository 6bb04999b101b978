/*
 * Game-mode layer that picks a level from the chosen difficulty and starts it as soon as it opens.
 * It closes the BlackScreen layer when it closes and closes itself when the level is quit.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Input;
using Engine.Xml;
using Engine.Logic;
using Engine.Physics;
using Engine.Graphics;
using Engine.Gui;
using Engine.Resources;
using Engine.Games;

namespace ScaryGame
{
    public class CSinglePlayerGameMode : CGameMode
    {

        /// <summary>
        /// Open parameter passed by the single-player menu to choose the difficulty.
        /// </summary>
        public class COpenParams
        {
            public EGameMode Mode { get; set; }
        }


        public CSinglePlayerGameMode(CLayerParams param)
            : base(param)
        {
            ParentMenuName = "SinglePlayerMenu";
        }

        protected override void OnOpen(object param)
        {
            base.OnOpen(param);

            COpenParams openParams = param as COpenParams;
            // Level index follows difficulty: Medium gives 1 and Hard gives 2. Easy, any other
            // mode, or a missing or wrong-typed parameter stays at 0.
            int levelIndex = 0;
            if (openParams != null)
            {
                switch (openParams.Mode)
                {
                    case EGameMode.SinglePlayerMedium:
                        levelIndex = 1;
                        break;
                    case EGameMode.SinglePlayerHard:
                        levelIndex = 2;
                        break;
                }
            }

            SelectLevel(levelIndex);

            StartLevel();
        }

        protected override void OnClose(bool closingAllLayers)
        {
            base.OnClose(closingAllLayers);

            // close black screen
            Engine.Gui.API.LayerManager.CloseLayer("BlackScreen");
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);

        }

		public override void QuitLevel(bool closingAllLayers)
		{
			base.QuitLevel(closingAllLayers);

            // Quitting the level also closes this layer.
            CloseThisLayer();
		}
    }
}
