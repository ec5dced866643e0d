// Stand-in for RhinoCommon's Rhino.Display: views, viewports, display modes and captures.
// Not Rhino's renderer: a capture draws no geometry, only a plain bitmap of the size it is asked for.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Display
{
    public enum DefinedViewportProjection
    {
        None = 0,
        Perspective = 7
    }

    public class RhinoView
    {
        internal RhinoView(Size size)
        {
            Size = size;
            ActiveViewport = new RhinoViewport(this);
        }

        public Size Size { get; set; }
        public Rectangle ClientRectangle => new Rectangle(Point.Empty, Size);
        public RhinoViewport ActiveViewport { get; }

        /// <summary>
        /// Does nothing, unlike RhinoCommon, where Redraw draws the view again.
        /// </summary>
        public void Redraw()
        {
        }
    }

    public class RhinoViewport
    {
        internal RhinoViewport(RhinoView parentView)
        {
            ParentView = parentView;
            DisplayMode = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.WireframeId);
        }

        public RhinoView ParentView { get; }
        public Size Size => ParentView.ClientRectangle.Size;
        public DisplayModeDescription DisplayMode { get; set; }
    }

    public class DisplayPipelineAttributes
    {
        public bool ShadingEnabled { get; set; } = true;
        public bool CastShadows { get; set; } = true;
        public bool ShowIsoCurves { get; set; } = true;

        internal DisplayPipelineAttributes Clone() => (DisplayPipelineAttributes)MemberwiseClone();
    }

    public class DisplayModeDescription
    {
        public static Guid WireframeId { get; } = new Guid("1c3b4f2e-0d5a-4a61-9e07-6f1f0b1d2a01");
        public static Guid ShadedId { get; } = new Guid("1c3b4f2e-0d5a-4a61-9e07-6f1f0b1d2a02");
        public static Guid AmbientOcclusionId { get; } = new Guid("1c3b4f2e-0d5a-4a61-9e07-6f1f0b1d2a03");

        // Rhino's list of display modes: the built-in ones the plug-in uses, then those copied in.
        private static readonly List<DisplayModeDescription> Modes = new List<DisplayModeDescription>
        {
            new DisplayModeDescription(WireframeId, "Wireframe", new DisplayPipelineAttributes()),
            new DisplayModeDescription(ShadedId, "Shaded", new DisplayPipelineAttributes()),
            new DisplayModeDescription(AmbientOcclusionId, "Arctic", new DisplayPipelineAttributes())
        };

        private DisplayModeDescription(Guid id, string englishName, DisplayPipelineAttributes attributes)
        {
            Id = id;
            EnglishName = englishName;
            DisplayAttributes = attributes;
        }

        public Guid Id { get; }
        public string EnglishName { get; set; }
        public DisplayPipelineAttributes DisplayAttributes { get; }

        // Like Rhino, hands out copies: a change counts once it is passed to UpdateDisplayMode.
        private DisplayModeDescription Copy() => new DisplayModeDescription(Id, EnglishName, DisplayAttributes.Clone());

        public static DisplayModeDescription[] GetDisplayModes() => Modes.Select(m => m.Copy()).ToArray();

        public static DisplayModeDescription GetDisplayMode(Guid id) => Modes.FirstOrDefault(m => m.Id == id)?.Copy();

        public static DisplayModeDescription FindByName(string englishName) => Modes.FirstOrDefault(m => m.EnglishName == englishName)?.Copy();

        /// <returns>The new mode's id, or Guid.Empty when there is no mode to copy.</returns>
        public static Guid CopyDisplayMode(Guid id, string name)
        {
            var source = Modes.FirstOrDefault(m => m.Id == id);
            if (source == null) return Guid.Empty;
            var copy = new DisplayModeDescription(Guid.NewGuid(), name, source.DisplayAttributes.Clone());
            Modes.Add(copy);
            return copy.Id;
        }

        public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
        {
            var index = Modes.FindIndex(m => m.Id == displayMode.Id);
            if (index < 0) return false;
            Modes[index] = displayMode.Copy();
            return true;
        }
    }

    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }

        /// <summary>Width x Height of the view's background; no geometry is drawn.</summary>
        public Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            // sourceView and the Scale and Draw flags are never read, so neither the view's
            // display mode, such as the one CaptureAO switches to, nor the view's size changes the
            // result. RhinoCommon's ViewCapture renders the view as its mode shows it.
            return Fill(new Bitmap(Width, Height), TransparentBackground ? Color.Transparent : Color.White);
        }

        internal static Bitmap Fill(Bitmap bitmap, Color color)
        {
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
            }
            return bitmap;
        }
    }

    public class ZBufferCapture : IDisposable
    {
        private readonly RhinoViewport _viewport;

        public ZBufferCapture(RhinoViewport viewport)
        {
            _viewport = viewport;
        }

        /// <summary>The depth at the viewport's size; with no geometry drawn, all of it is the far plane.</summary>
        public Bitmap GrayscaleDib()
        {
            return ViewCapture.Fill(new Bitmap(_viewport.Size.Width, _viewport.Size.Height), Color.White);
        }

        /// <summary>
        /// Frees nothing, whereas RhinoCommon's ZBufferCapture releases its captured depth buffer
        /// here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
