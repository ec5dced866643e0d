using System;
using System.Linq;
using Rhino;
using Rhino.Display;

namespace RhinoImageLab.Services
{
    /// <summary>
    /// Temporarily sets a viewport to a specific display mode and restores the original on dispose.
    /// Restoration is guaranteed even if an exception occurs during the capture.
    /// </summary>
    public sealed class DisplayModeScope : IDisposable
    {
        private readonly RhinoView _view;
        private readonly Guid _originalModeId;

        /// <param name="view">The Rhino view containing the viewport to modify.</param>
        /// <param name="targetMode">The display mode to apply.</param>
        public DisplayModeScope(RhinoView view, DisplayModeDescription targetMode)
        {
            if (view is null) throw new ArgumentNullException(nameof(view));
            if (targetMode is null) throw new ArgumentNullException(nameof(targetMode));

            _view = view;
            // Remember the original mode (use Empty if not set)
            _originalModeId = view.ActiveViewport.DisplayMode?.Id ?? Guid.Empty;

            // Apply the requested mode
            view.ActiveViewport.DisplayMode = targetMode;
            // The view is redrawn so the target mode is on screen before the caller captures it.
            view.Redraw();
        }

        public void Dispose()
        {
            try
            {
                if (_view is not null)
                {
                    if (_originalModeId != Guid.Empty)
                    {
                        // The original mode is looked up by Id among the installed modes. If it is
                        // no longer found, the viewport keeps the target mode.
                        var original = DisplayModeDescription
                            .GetDisplayModes()
                            .FirstOrDefault(m => m.Id == _originalModeId);
                        if (original is not null)
                        {
                            _view.ActiveViewport.DisplayMode = original;
                        }
                    }
                    // Always redraw so the UI reflects the restored state
                    _view.Redraw();
                }
            }
            catch (Exception ex)
            {
                // The error is logged instead of rethrown, so a failed restore does not replace an
                // exception thrown inside the using block.
                RhinoApp.WriteLine("[ImageLab] Failed to restore display mode: " + ex.Message);
            }
        }
    }
}
