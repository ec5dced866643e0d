using System;
using System.Drawing;
using Rhino;
using Rhino.Display;

namespace RhinoImageLab.Services
{
    /// <summary>
    /// Captures a Rhino view as bitmaps through RhinoCommon: the current display, ambient occlusion and depth
    /// </summary>
    public static class RhinoCommonCapture
    {
        /// <summary>
        /// Captures what the view shows now, without grid, axes or scaled screen items
        /// </summary>
        /// <returns>A bitmap of exactly width x height, or null on failure</returns>
        public static Bitmap CaptureBitmap(RhinoView view, int width, int height, bool transparent)
        {
            try
            {
                var capture = new ViewCapture
                {
                    Width = width,
                    Height = height,
                    ScaleScreenItems = false,
                    DrawAxes = false,
                    DrawGrid = false,
                    DrawGridAxes = false,
                    TransparentBackground = transparent
                };
                return capture.CaptureToBitmap(view);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[FastRender] View capture failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Captures the view drawn in Rhino's built-in ambient occlusion mode; the view's own mode is restored
        /// </summary>
        /// <returns>A bitmap of width x height, or null when the mode is missing or the capture fails</returns>
        public static Bitmap CaptureAO(RhinoView view, int width, int height)
        {
            var aoMode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.AmbientOcclusionId);
            if (aoMode == null) return null;

            using (new DisplayModeScope(view, aoMode))
            {
                RhinoApp.Wait();
                return CaptureBitmap(view, width, height, false);
            }
        }

        /// <summary>
        /// Captures the depth of the view's viewport as a grayscale image
        /// </summary>
        /// <returns>A bitmap scaled to width x height, or null on failure</returns>
        public static Bitmap CaptureZBuffer(RhinoView view, int width, int height)
        {
            try
            {
                using (var zBuffer = new ZBufferCapture(view.ActiveViewport))
                using (var depth = zBuffer.GrayscaleDib())
                {
                    return depth == null ? null : new Bitmap(depth, width, height);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[FastRender] Depth capture failed: " + ex.Message);
                return null;
            }
        }
    }
}
