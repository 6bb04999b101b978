/*
 * Main menu that adds an Unlock button shown only in demo builds. Pressing it opens the
 * marketplace dialog for the first active controller when that controller can purchase, and a
 * not-allowed dialog otherwise. The callback is registered on open and cleared on close. A
 * completed purchase hides the button, resets focus and shows a confirmation.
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
    public class CMainMenu : CMenu
    {
        public CMainMenu(CLayerParams param)
            : base(param)
        { 
        }

        protected override void OnOpen(object param)
        {
            RegisterButtonCallback("Unlock", OnUnlock);

            // The second argument is true to hide, so Unlock is hidden in full builds.
            HideWindow("Unlock", !CPlatform.IsDemoVersion);

            base.OnOpen(null);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            RegisterButtonCallback("Unlock", null);

            base.OnClose(closingAllLayers);
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

        // private

        private void OnUnlock()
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

        protected override void OnGamePurchased()
        {
            base.OnGamePurchased();

            // Focus is cleared and reset after hiding, so it does not stay on the hidden Unlock
            // button.
            HideWindow("Unlock", true);

            ClearFocus();

            ResetFocus();

            Engine.Gui.API.LayerManager.OpenLayer("PurchaseConfirmationDialog", null);
        }
    }
}
