namespace Rhino.Inside.AutoCAD.Interop
{
    // Point-preview settings of the Grasshopper preview: whether points show as an X marker and
    // the marker size in pixels. Drawing itself is the renderer's; this keeps the values it reads.
    // The start values equal GartaNex's settings defaults (GartaNex.ini PreviewPointXEnabled /
    // PreviewPointSizePixels); GartaNex's settings tab hands on the values it saves.
    public sealed class PreviewLineWeightOverrule
    {
        public static PreviewLineWeightOverrule Instance { get; } = new PreviewLineWeightOverrule();

        public bool PointXEnabled { get; private set; } = true;

        public int PointSizePixels { get; private set; } = 10;

        private PreviewLineWeightOverrule() { }

        public void ApplySettings(bool pointXEnabled, int pointSizePixels)
        {
            PointXEnabled = pointXEnabled;
            PointSizePixels = pointSizePixels;
        }
    }
}
