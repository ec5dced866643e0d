// FastRenderHost does Rhino's part for the FastRender plug-in where Rhino is not installed:
// it makes a document with an active view, loads the plug-in, opens its panel, and then feeds
// the document and the panel's web view from standard input, one line at a time.
using System;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoImageLab;
using RhinoImageLab.UI;

namespace FastRenderHost
{
    public static class Program
    {
        public static int Main()
        {
            // Create also makes this the active document, which RhinoLayerService.GetVisibleLayers
            // reads. It starts with no view, so an 800 x 600 perspective view is added and made
            // active for the capture code to use.
            var doc = RhinoDoc.Create(null);
            doc.Views.ActiveView = doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, 800, 600), false);

            // The load result is only printed. A failed load shows up below, when the panel cannot
            // be got, and the host then exits with 1.
            Console.WriteLine("Load: " + PlugIn.LoadPlugIn(typeof(FastRenderPlugin).Assembly.Location, out _));
            // Panels are keyed by the panel type's GUID, so the same id opens the panel and
            // fetches it.
            var panelId = typeof(ImageLabPanel).GUID;
            Panels.OpenPanel(panelId);
            if (!(Panels.GetPanel(panelId, doc) is Panel panel && panel.Content is WebView webView))
            {
                Console.WriteLine("The FastRender panel did not open");
                return 1;
            }
            Console.WriteLine("Panel: " + Panels.GetPanelCaption(panelId));
            Console.WriteLine("Page: " + webView.Url);

            string line;
            // ReadLine gives null at the end of input, which ends the host with 0.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                try
                {
                    // Only errors from reading the line are caught here, and the loop goes on. Any
                    // other exception ends the host.
                    Run(doc, webView, line);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
                {
                    Console.WriteLine($"Cannot read '{line}': {ex.Message}");
                }
            }
            return 0;
        }

        private static void Run(RhinoDoc doc, WebView webView, string line)
        {
            // Splitting into at most five parts lets a layer name keep its spaces. For example,
            // "layer #FF0000 3 visible My Layer" gives parts[4] = "My Layer".
            var parts = line.Split(new[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);
            if (parts[0] == "view" && parts.Length == 3)
            {
                doc.Views.ActiveView.Size = new Size(int.Parse(parts[1]), int.Parse(parts[2]));
            }
            else if (parts[0] == "layer" && parts.Length == 5 && (parts[3] == "visible" || parts[3] == "hidden"))
            {
                var layer = new Layer { Name = parts[4], Color = ColorTranslator.FromHtml(parts[1]), IsVisible = parts[3] == "visible" };
                var objectCount = int.Parse(parts[2]);
                // Each point carries the new layer's index, so FindByLayer finds it. With N = 0
                // the layer is reported as empty.
                var attributes = new ObjectAttributes { LayerIndex = doc.Layers.Add(layer) };
                for (var i = 0; i < objectCount; i++) doc.Objects.AddPoint(new Point3d(i, 0, 0), attributes);
            }
            else if (line.StartsWith("rhino://", StringComparison.OrdinalIgnoreCase))
            {
                // Counting the scripts before navigating means only the replies to this call are
                // printed.
                var sent = webView.ExecutedScripts.Count;
                webView.Url = new Uri(line);
                var replies = webView.ExecutedScripts.Skip(sent).ToList();
                Console.WriteLine(replies.Count == 0 ? "(no reply: the call has no _cbId)" : string.Join(Environment.NewLine, replies));
            }
            else
            {
                throw new FormatException("expected 'view W H', 'layer #RRGGBB N visible|hidden NAME' or 'rhino://...'");
            }
        }
    }
}
