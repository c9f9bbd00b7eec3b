/*
 * Loads the embedded PNG resource once, turns it into an Icon and caches it in a static field for
 * later calls. A missing resource or any thrown exception leaves the cache null, so the next call
 * tries again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace GartaNex
{
    internal static class GartaNexAppIcon
    {
        private static Icon _icon;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        public static Icon Get()
        {
            if (_icon != null)
            {
                return _icon;
            }

            try
            {
                using (Stream s = typeof(GartaNexAppIcon).Assembly.GetManifestResourceStream("GartaNex.AppIcon.png"))
                {
                    if (s != null)
                    {
                        using (Bitmap bmp = new Bitmap(s))
                        {
                            IntPtr h = bmp.GetHicon();
                            try
                            {
                                using (Icon icon = Icon.FromHandle(h))
                                {
                                    // The clone is kept because the wrapped handle is destroyed
                                    // below, while the clone stays usable.
                                    _icon = (Icon)icon.Clone();
                                }
                            }
                            finally
                            {
                                // Frees the native handle from GetHicon, which Icon.FromHandle
                                // does not free.
                                DestroyIcon(h);
                            }
                        }
                    }
                }
            }
            catch { }

            return _icon;
        }
    }
}
