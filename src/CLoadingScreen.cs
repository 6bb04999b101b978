/*
 * Loading screen that sets its Description label and keeps a separate BlackScreen layer open for
 * as long as it is open.
 */
using System.Text;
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
    public class CLoadingScreen : Engine.Games.CLoadingScreen
    {
        public CLoadingScreen(CLayerParams param)
            : base(param)
        { 
        }

        protected override void OnOpen(object param)
        {
            base.OnOpen(param);

            // Demo builds show "Demo". Otherwise the open parameter is used if it is a string; any
            // other parameter gives null, which StringBuilder treats as empty.
            string description = CPlatform.IsDemoVersion ? "Demo" : param as string; 
            ChangeLabelText("Description", new StringBuilder(description));

            // open black screen
            Engine.Gui.API.LayerManager.OpenLayer("BlackScreen", null);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            base.OnClose(closingAllLayers);

            // close black screen
            Engine.Gui.API.LayerManager.CloseLayer("BlackScreen");
        }
    }
}
