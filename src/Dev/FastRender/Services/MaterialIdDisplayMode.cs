using System;
using Rhino.Display;

namespace RhinoImageLab.Services
{
    /// <summary>
    /// Provides the "MaterialID" display mode, which draws each object in a flat colour
    /// </summary>
    public static class MaterialIdDisplayMode
    {
        /// <summary>
        /// Name of the display mode in Rhino
        /// </summary>
        public const string ModeName = "MaterialID";

        /// <summary>
        /// Finds the MaterialID display mode, or installs it as a copy of the built-in Shaded mode
        /// </summary>
        /// <returns>The display mode, or null when none could be had</returns>
        public static DisplayModeDescription EnsureInstalled()
        {
            var existing = DisplayModeDescription.FindByName(ModeName);
            if (existing != null) return existing;

            var id = DisplayModeDescription.CopyDisplayMode(DisplayModeDescription.ShadedId, ModeName);
            if (id == Guid.Empty) return null;

            var mode = DisplayModeDescription.GetDisplayMode(id);
            if (mode == null) return null;

            // Flat colour per object: no lighting, shadows or isocurves
            mode.DisplayAttributes.ShadingEnabled = false;
            mode.DisplayAttributes.CastShadows = false;
            mode.DisplayAttributes.ShowIsoCurves = false;
            DisplayModeDescription.UpdateDisplayMode(mode);

            return mode;
        }
    }
}
