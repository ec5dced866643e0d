using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoImageLab.UI;
using Xunit;

// The panel extracts to one temp folder and RhinoDoc.ActiveDoc is shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoImageLab.Tests
{
    /// <summary>Rhino's part: loads the plug-in once, opens its panel, makes documents and calls the bridge.</summary>
    internal static class RhinoHost
    {
        public static readonly Guid PanelId = typeof(ImageLabPanel).GUID;
        /// <summary>
        /// Static initializers run in textual order, so the plug-in is loaded, and its panel
        /// registered, before OpenPanel below asks for the panel.
        /// </summary>
        public static readonly LoadPlugInResult LoadResult = PlugIn.LoadPlugIn(typeof(FastRenderPlugin).Assembly.Location, out _);
        public static readonly WebView WebView = OpenPanel();
        private static int _callbackId;

        private static WebView OpenPanel()
        {
            Panels.OpenPanel(PanelId);
            // Panels.GetPanel returns null for a panel that was never registered or opened, so a
            // failed load surfaces here as an exception on first use of RhinoHost.
            return (WebView)((Panel)Panels.GetPanel(PanelId, RhinoDoc.ActiveDoc)).Content;
        }

        public static RhinoDoc NewDocument(int width, int height)
        {
            var doc = RhinoDoc.Create(null);
            // The view is made active explicitly because Views.Add only returns it; captures work
            // on the active view, so its client size (width x height) is what aspect ratios are
            // fitted into.
            doc.Views.ActiveView = doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, width, height), false);
            return doc;
        }

        public static void AddLayer(RhinoDoc doc, string name, string hex, int objectCount, bool visible = true)
        {
            // Layers.Add returns the new layer's index, and objects carry that index, which is how
            // FindByLayer later counts them; an objectCount of 0 leaves the layer empty.
            var attributes = new ObjectAttributes
            {
                LayerIndex = doc.Layers.Add(new Layer { Name = name, Color = ColorTranslator.FromHtml(hex), IsVisible = visible })
            };
            for (var i = 0; i < objectCount; i++) doc.Objects.AddPoint(new Point3d(i, 0, 0), attributes);
        }

        /// <summary>Navigates as the page does and returns the result that the panel's bridgeCallback carries.</summary>
        public static JsonElement Call(string commandAndParams)
        {
            // A fresh id per call lets the reply be matched to this call alone.
            var id = ++_callbackId;
            var sent = WebView.ExecutedScripts.Count;
            var url = WebView.Url;
            WebView.Url = new Uri($"rhino://{commandAndParams}{(commandAndParams.Contains("?") ? "&" : "?")}_cbId={id}");
            // The panel handles the command while the navigation is loading and cancels it, so the
            // page URL must stay as it was.
            Assert.Equal(url, WebView.Url);

            // Exactly one script must have run since this call began, of the form
            // window.bridgeCallback(id, true|false, json).
            var match = Regex.Match(WebView.ExecutedScripts.Skip(sent).Single(), @"^window\.bridgeCallback\((\d+), (true|false), (.*)\);$");
            Assert.True(match.Success);
            Assert.Equal(id.ToString(), match.Groups[1].Value);
            var result = JsonDocument.Parse(match.Groups[3].Value).RootElement;
            // The success flag passed as an argument must agree with the success field inside the
            // JSON.
            Assert.Equal(match.Groups[2].Value == "true", result.GetProperty("success").GetBoolean());
            return result;
        }

        public static void AssertPng(JsonElement dataUrl, int width, int height)
        {
            const string prefix = "data:image/png;base64,";
            Assert.StartsWith(prefix, dataUrl.GetString());
            // Strips the data-URL prefix, decodes the base64 and loads the bytes as an image to
            // check its real format and size.
            using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String(dataUrl.GetString().Substring(prefix.Length)))))
            {
                Assert.Equal(ImageFormat.Png, image.RawFormat);
                Assert.Equal(new Size(width, height), image.Size);
            }
        }
    }

    public class PanelTests
    {
        [Fact]
        public void LoadRegistersTheFastRenderPanel()
        {
            Assert.Equal(LoadPlugInResult.Success, RhinoHost.LoadResult);
            Assert.Equal("FastRender", Panels.GetPanelCaption(RhinoHost.PanelId));
        }

        [Fact]
        public void OpeningThePanelExtractsAndShowsTheWebPage()
        {
            var index = Path.Combine(Path.GetTempPath(), "FastRender_UI", "index.html");
            // The panel writes its web page into a FastRender_UI folder under the temp path and
            // points the WebView at that file.
            Assert.Equal(index, RhinoHost.WebView.Url.LocalPath);
            Assert.Contains("window.bridgeCallback", File.ReadAllText(index));
        }

        [Fact]
        public void PingAnswersPong()
        {
            Assert.Equal("pong", RhinoHost.Call("ping").GetProperty("data").GetProperty("message").GetString());
        }

        [Fact]
        public void CaptureViewFitsTheRatioAndRestoresTheViewsMode()
        {
            var viewport = RhinoHost.NewDocument(800, 600).Views.ActiveView.ActiveViewport;
            var mode = viewport.DisplayMode.Id;

            // An 800 x 600 view fitted to 1:1 keeps the full height: 600 x 600.
            RhinoHost.AssertPng(RhinoHost.Call("captureView?aspectRatio=1:1").GetProperty("data").GetProperty("dataUrl"), 600, 600);
            // A malformed ratio falls back to 16:9
            RhinoHost.AssertPng(RhinoHost.Call("captureView?aspectRatio=wide").GetProperty("data").GetProperty("dataUrl"), 800, 450);
            // The capture must hand the view back in the display mode it had before.
            Assert.Equal(mode, viewport.DisplayMode.Id);
        }

        [Fact]
        public void CaptureThreeChannelsGivesThreeImagesOfOneSize()
        {
            var viewport = RhinoHost.NewDocument(1000, 600).Views.ActiveView.ActiveViewport;
            var mode = viewport.DisplayMode.Id;

            var data = RhinoHost.Call("captureThreeChannels?aspectRatio=4:3").GetProperty("data");
            // In a 1000 x 600 view, 4:3 is limited by height: 600 / 3 x 4 = 800 wide, so all three
            // channels are 800 x 600.
            foreach (var channel in new[] { "mat", "ao", "depth" }) RhinoHost.AssertPng(data.GetProperty(channel), 800, 600);
            Assert.Equal(mode, viewport.DisplayMode.Id);
        }

        [Fact]
        public void GetLayersListsVisibleLayersAndFlagsEmptyOnes()
        {
            var doc = RhinoHost.NewDocument(800, 600);
            RhinoHost.AddLayer(doc, "Walls", "#FF0000", 2);
            RhinoHost.AddLayer(doc, "Glass", "#0000FF", 0);
            RhinoHost.AddLayer(doc, "Trees", "#00FF00", 3, visible: false);

            // Trees is hidden and must not be listed; Glass is listed but flagged empty because it
            // has no objects.
            var layers = RhinoHost.Call("getLayers").GetProperty("data").GetProperty("layers").EnumerateArray().ToList();
            Assert.Equal(new[] { "Walls", "Glass" }, layers.Select(l => l.GetProperty("name").GetString()));
            Assert.Equal("bright red", layers[0].GetProperty("colorName").GetString());
            Assert.Equal("#FF0000", layers[0].GetProperty("hex").GetString());
            Assert.True(layers[0].GetProperty("visible").GetBoolean());
            Assert.False(layers[0].GetProperty("isEmpty").GetBoolean());
            Assert.True(layers[1].GetProperty("isEmpty").GetBoolean());
        }

        [Fact]
        public void GetLayerWarningsCountsAndComparesOnlyVisibleLayersWithObjects()
        {
            var doc = RhinoHost.NewDocument(800, 600);
            var colors = new[] { "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#00FFFF", "#FF00FF", "#000000", "#FFFFFF" };
            // Eight visible layers with objects, in colors far apart from each other.
            for (var i = 0; i < colors.Length; i++) RhinoHost.AddLayer(doc, "Layer" + i, colors[i], 1);
            RhinoHost.AddLayer(doc, "Hidden", "#FE0000", 1, visible: false);
            RhinoHost.AddLayer(doc, "Empty", "#FD0000", 0);
            // Hidden and Empty are near Layer0's red but are neither counted nor compared, so
            // eight layers give no warnings.
            Assert.Empty(RhinoHost.Call("getLayerWarnings").GetProperty("data").GetProperty("warnings").EnumerateArray());

            // Brick makes nine counted layers and is near Layer0's red, so both warnings appear,
            // the count warning first.
            RhinoHost.AddLayer(doc, "Brick", "#F01010", 1);
            var warnings = RhinoHost.Call("getLayerWarnings").GetProperty("data").GetProperty("warnings").EnumerateArray().Select(w => w.GetString()).ToList();
            Assert.Equal(2, warnings.Count);
            Assert.Equal("You have 9 layers. Consider reducing to 8 or fewer for better results.", warnings[0]);
            Assert.StartsWith("Layers 'Layer0' and 'Brick' have similar colors.", warnings[1]);
        }

        [Fact]
        public void CallsWithoutADocumentGiveNoLayersAndNoCapture()
        {
            // Tests that follow set a new document through NewDocument, so clearing it here does
            // not carry over.
            RhinoDoc.ActiveDoc = null;
            Assert.Empty(RhinoHost.Call("getLayers").GetProperty("data").GetProperty("layers").EnumerateArray());
            Assert.Equal("No active view available", RhinoHost.Call("captureView").GetProperty("error").GetString());
        }

        [Fact]
        public void UnknownCommandIsAnError()
        {
            Assert.Equal("Unknown command: nope", RhinoHost.Call("nope").GetProperty("error").GetString());
        }

        [Fact]
        public void BackendKeyIsSavedReadAndCleared()
        {
            // The variable is saved and restored so the test leaves the process environment as it
            // found it.
            const string variable = "CUSTOM_BACKEND_API_KEY";
            var original = Environment.GetEnvironmentVariable(variable);
            try
            {
                // Clearing first gives a known starting state whatever an earlier run left behind.
                RhinoHost.Call("clearLicenseKey");
                Assert.Equal("License key cannot be empty", RhinoHost.Call("saveLicenseKey?key=").GetProperty("error").GetString());
                Assert.Equal("", RhinoHost.Call("getLicenseKey").GetProperty("data").GetProperty("key").GetString());

                RhinoHost.Call("saveLicenseKey?key=abc123");
                Assert.Equal("abc123", RhinoHost.Call("getLicenseKey").GetProperty("data").GetProperty("key").GetString());

                RhinoHost.Call("clearLicenseKey");
                Assert.Equal("", RhinoHost.Call("getLicenseKey").GetProperty("data").GetProperty("key").GetString());
            }
            finally
            {
                Environment.SetEnvironmentVariable(variable, original);
            }
        }
    }
}
