/*
 * Adds a diagnostic log line to the AutoCAD text parameter's volatile-data hook, reporting
 * persistent state and how many items were collected.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using GartaNex.Components;

namespace GartaNex.Components
{
    public partial class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, MText>
    {
        protected override void OnVolatileDataCollected()
        {
            // Base collection runs first, so m_data holds this solution's items before they are
            // counted.
            base.OnVolatileDataCollected();
            // Any exception from counting or logging is swallowed, so diagnostics never interrupt
            // data collection.
            try
            {
                int volatileCount = 0;
                // AllData(true) skips nulls, so volatileCount counts the items that are present.
                if (m_data != null)
                    foreach (var g in m_data.AllData(true))
                        if (g != null) volatileCount++;
                WbLog($"OnVolatileDataCollected: {CountPersistentState()} volatile={volatileCount}");
            }
            catch { }
        }
    }
}
