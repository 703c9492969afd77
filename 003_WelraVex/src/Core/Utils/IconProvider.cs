/*
 * Rasterizes an Icon to a bitmap, asking for its 32×32 variant first. If that fails it warns and
 * falls back to the icon's own size, and if that also fails it logs the error and returns null.
 */
using System;
using System.Drawing;

namespace WelraVex.Utils
{
    internal static class IconProvider
    {
        public static Image ToScaledImage(this Icon icon)
        {
            try
            {
                return new Icon(icon, new Size(32, 32)).ToBitmap();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Warn(ex, "icon-resize-fail", handleSilently: false);
                try
                {
                    return icon.ToBitmap();
                }
                catch (Exception ex1)
                {
                    ExceptionHandler.Log(ex1, "icon-rasterize-fail", handleSilently: false);
                    return null;
                }
            }
        }
    }
}
