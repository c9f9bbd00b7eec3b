/*
 * Gives a SetAutocadLayerComponent a canvas button that calls the component's TriggerManualRun
 * when clicked, and shows that button only while the component's DrivenButtonEnabled is true.
 */
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using System.Windows.Forms;

namespace GartaNex.Components
{
    public class ModifyAutocadLayerComponentAttributes : CanvasButtonComponentAttributes
    {
        private const string ModifyButtonText = "修改图层";

        public ModifyAutocadLayerComponentAttributes(SetAutocadLayerComponent owner)
            : base(owner, CreateModifyButton(owner))
        {
        }

        /// <summary>
        /// Static because the button is built as an argument to the base constructor, before this
        /// instance exists.
        /// </summary>
        private static ICanvasButton CreateModifyButton(SetAutocadLayerComponent owner)
        {
            return new CanvasButton(ModifyButtonText, owner.TriggerManualRun, 0.8f);
        }

        private SetAutocadLayerComponent TypedOwner => (SetAutocadLayerComponent)Owner;

        /// <summary>
        /// Read on each check, so the button's visibility follows the owner's current
        /// DrivenButtonEnabled value.
        /// </summary>
        protected override bool IsButtonVisible => TypedOwner.DrivenButtonEnabled;
    }
}
