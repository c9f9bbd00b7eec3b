/*
 * Adds a canvas button to the layer-creation component, hands it the owner's TriggerManualRun, and
 * shows it only while the owner's DrivenButtonEnabled is true.
 */
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    public class CreateAutocadLayerComponentAttributes : CanvasButtonComponentAttributes
    {
        private const string CreateButtonText = "创建图层";

        public CreateAutocadLayerComponentAttributes(CreateAutocadLayerComponent owner)
            : base(owner, CreateLayerButton(owner))
        {
        }

        /// <summary>
        /// Static because the button is built inside the constructor initializer, before the base
        /// constructor has run.
        /// </summary>
        private static ICanvasButton CreateLayerButton(CreateAutocadLayerComponent owner)
        {
            return new CanvasButton(CreateButtonText, owner.TriggerManualRun, 0.8f);
        }

        private CreateAutocadLayerComponent TypedOwner => (CreateAutocadLayerComponent)Owner;

        protected override bool IsButtonVisible => TypedOwner.DrivenButtonEnabled;
    }
}
