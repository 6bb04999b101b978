/*
 * Single-player menu that offers a Demo button in demo builds and Easy, Medium and Hard buttons in
 * full builds. Each button closes this menu and opens the game-mode layer with a difficulty. In a
 * demo build, focusing a full-version button shows the FullVersion window and lets the Y button
 * start a purchase. Callbacks are registered on open and cleared on close, and a completed
 * purchase switches to the full button set.
 */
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
    public class CSinglePlayerMenu : CMenu
    {
        /// <summary>
        /// Set by focus callbacks: any focus change on Easy, Medium or Hard sets it to whether this
        /// is a demo build, and a Demo focus change clears it. It gates the purchase on the Y
        /// button.
        /// </summary>
        bool mCanBuyNow = false;


        public CSinglePlayerMenu(CLayerParams param)
            : base(param)
        { 
        }

        protected override void OnOpen(object param)
        {
            // Cleared on each open, so a purchase option does not carry over from an earlier
            // visit.
            mCanBuyNow = false;

            bool isDemo = CPlatform.IsDemoVersion;

            // The Demo button starts the medium difficulty.
            RegisterButtonCallback("Demo", OnPlayMedium);
            RegisterButtonCallback("Easy", OnPlayEasy);
            RegisterButtonCallback("Medium", OnPlayMedium);
            RegisterButtonCallback("Hard", OnPlayHard);
            
            RegisterFocusCallback("Demo", OnDemoFocus);
            RegisterFocusCallback("Easy", OnEasyMediumHardFocus);
            RegisterFocusCallback("Medium", OnEasyMediumHardFocus);
            RegisterFocusCallback("Hard", OnEasyMediumHardFocus);

            // Demo is visible only in demo builds, and the difficulty buttons are enabled only in
            // full builds. FullVersion starts hidden until a difficulty button gains focus.
            HideWindow("Demo", !isDemo);
            HideWindow("FullVersion", true);
            EnableButton("Demo", isDemo);
            EnableButton("Easy", !isDemo);
            EnableButton("Medium", !isDemo);
            EnableButton("Hard", !isDemo);

            base.OnOpen(null);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            RegisterFocusCallback("Demo", null);
            RegisterFocusCallback("Easy", null);
            RegisterFocusCallback("Medium", null);
            RegisterFocusCallback("Hard", null);

            RegisterButtonCallback("Demo", null);
            RegisterButtonCallback("Easy", null);
            RegisterButtonCallback("Medium", null);
            RegisterButtonCallback("Hard", null);

            base.OnClose(closingAllLayers);
        }

        // private

        private void OnPlayEasy()
        {
            // Closes this menu first, then opens the game mode with the chosen difficulty; Medium
            // and Hard follow the same steps.
            CloseThisLayer();

            CSinglePlayerGameMode.COpenParams openParams = new CSinglePlayerGameMode.COpenParams()
            {
                Mode = EGameMode.SinglePlayerEasy
            };

            Engine.Gui.API.LayerManager.OpenLayer("SinglePlayerGameMode", openParams);
        }

        private void OnPlayMedium()
        { 
            CloseThisLayer();

            CSinglePlayerGameMode.COpenParams openParams = new CSinglePlayerGameMode.COpenParams()
            {
                Mode = EGameMode.SinglePlayerMedium
            };

            Engine.Gui.API.LayerManager.OpenLayer("SinglePlayerGameMode", openParams);
        }

        private void OnPlayHard()
        {
            CloseThisLayer();

            CSinglePlayerGameMode.COpenParams openParams = new CSinglePlayerGameMode.COpenParams()
            {
                Mode = EGameMode.SinglePlayerHard
            };

            Engine.Gui.API.LayerManager.OpenLayer("SinglePlayerGameMode", openParams);
        }

        private void OnDemoFocus(bool gain)
        {
            mCanBuyNow = false;
        }

        private void OnEasyMediumHardFocus(bool gain)
        {
            // FullVersion shows only when the button gains focus in a demo build.
            HideWindow("FullVersion", !gain || !CPlatform.IsDemoVersion);

            mCanBuyNow = CPlatform.IsDemoVersion;
        }

        /// <summary>
        /// Base handling runs first. The purchase opens the marketplace dialog if the first active
        /// controller can purchase, and the not-allowed dialog otherwise.
        /// </summary>
        protected override void OnYButtonPressed(TAction action, EControllerId controllerId)
        {
            base.OnYButtonPressed(action, controllerId);

            // purchase option
            if (mCanBuyNow)
            {
                IController controller = Engine.Input.API.ControllerManager.GetActiveController(0);
                if (controller != null && controller.CanPurchase)
                {
                    CPlatform.ShowMarketplaceDialog(controller.PlayerIndex);
                }
                else
                {
                    Engine.Gui.API.LayerManager.OpenLayer("PurchaseNotAllowedDialog", null);
                }
            }
        }

        protected override void OnGamePurchased()
        {
            base.OnGamePurchased();

            // Focus is cleared before the button set changes and reset afterward.
            ClearFocus();

            HideWindow("Demo", true);
            HideWindow("FullVersion", true);
            EnableButton("Demo", false);
            EnableButton("Easy", true);
            EnableButton("Medium", true);
            EnableButton("Hard", true);

            ResetFocus();

            Engine.Gui.API.LayerManager.OpenLayer("PurchaseConfirmationDialog", null);
        }
    }
}
