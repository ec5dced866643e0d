using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Linq;
using Eto.Forms;
using Rhino;
using RhinoImageLab.UI.Bridge;

namespace RhinoImageLab.UI
{
    /// <summary>
    /// Rhino identifies a registered panel type by this class GUID.
    /// </summary>
    [Guid("A8B5E8C2-9D3C-44E1-9B8E-2F3B3E4D5F61")]
    public sealed class ImageLabPanel : Panel
    {
        /// <summary>
        /// Nullable because it is created in BuildWebView and cleared again in Dispose.
        /// </summary>
        private WebView? _webView;
        private readonly FastRenderBridge _bridge;

        public ImageLabPanel()
        {
            _bridge = new FastRenderBridge();
            // Content is built in the constructor, so each new panel instance extracts the web
            // files again.
            Content = BuildWebView();
        }

        private Control BuildWebView()
        {
            // Create WebView with bridge handlers
            _webView = new WebView();
            
            // Extract web UI build to temp and get file:// URL
            var indexPath = ExtractUiToTempAndGetIndexPath();
            _webView.Url = new Uri("file://" + indexPath);

            // Register JavaScript callbacks for bridge communication
            _webView.DocumentLoading += OnDocumentLoading;

            return _webView;
        }

        private void OnDocumentLoading(object? sender, WebViewLoadingEventArgs e)
        {
            // Cancel rhino:// protocol navigation
            // JavaScript uses window.location.href = 'rhino://...' for bridge calls
            // ExecuteScript receives callback results
            if (e.Uri.Scheme.Equals("rhino", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true; // Prevent actual navigation
                HandleBridgeCommand(e.Uri);
            }
        }

        private void HandleBridgeCommand(Uri uri)
        {
            var command = uri.Host;
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            // When there is no _cbId, the command still runs, but no result is sent back to the
            // page.
            var callbackId = query["_cbId"];

            string resultJson;
            try
            {
                // The match is case-insensitive because the host is lower-cased before the switch.
                switch (command.ToLowerInvariant())
                {
                    case "ping":
                        resultJson = _bridge.Ping();
                        break;
                    case "captureview":
                        // A missing aspectRatio parameter defaults to "16:9", the same default the
                        // bridge uses.
                        resultJson = _bridge.CaptureView(query["aspectRatio"] ?? "16:9");
                        break;
                    case "capturethreechannels":
                        resultJson = _bridge.CaptureThreeChannels(query["aspectRatio"] ?? "16:9");
                        break;
                    case "savelicensekey":
                        var key = query["key"] ?? string.Empty;
                        resultJson = _bridge.SaveLicenseKey(key);
                        break;
                    case "getlicensekey":
                        resultJson = _bridge.GetLicenseKey();
                        break;
                    case "clearlicensekey":
                        resultJson = _bridge.ClearLicenseKey();
                        break;
                    case "getlayers":
                        resultJson = _bridge.GetLayers();
                        break;
                    case "getlayerwarnings":
                        resultJson = _bridge.GetLayerWarnings();
                        break;
                    default:
                        Rhino.RhinoApp.WriteLine($"[FastRender] Unknown command: {command}");
                        // Hand-built JSON in the same {success, error} shape that the bridge
                        // methods produce.
                        resultJson = $"{{\"success\":false,\"error\":\"Unknown command: {command}\"}}";
                        break;
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"[FastRender] Command error: {ex.Message}");
                // The message is escaped so that the result stays a valid JSON literal once it is
                // placed inside the script.
                resultJson = $"{{\"success\":false,\"error\":\"{EscapeJsonString(ex.Message)}\"}}";
            }

            // Send response back to JS
            if (!string.IsNullOrEmpty(callbackId))
            {
                SendCallbackToJavaScript(callbackId, resultJson);
            }
        }

        private void SendCallbackToJavaScript(string callbackId, string resultJson)
        {
            // Use WebView.ExecuteScript to call window.bridgeCallback directly
            try
            {
                // The flag is found by a substring match, which works for bridge results because
                // System.Text.Json writes no spaces by default, and the hand-built errors contain
                // "success":false.
                var successStr = resultJson.Contains("\"success\":true") ? "true" : "false";
                // Both the id and the JSON are inserted unquoted as JavaScript expressions, for
                // example window.bridgeCallback(7, true, {"success":true,"data":{...}}).
                var script = $"window.bridgeCallback({callbackId}, {successStr}, {resultJson});";

                // Must execute on UI thread
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        _webView?.ExecuteScript(script);
                    }
                    catch (Exception ex)
                    {
                        Rhino.RhinoApp.WriteLine($"[FastRender] ExecuteScript error: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"[FastRender] Callback error: {ex.Message}");
            }
        }

        private static string EscapeJsonString(string str)
        {
            if (string.IsNullOrEmpty(str)) return str;
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again.
            return str.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string ExtractUiToTempAndGetIndexPath()
        {
            var asm = Assembly.GetExecutingAssembly();
            // A fixed folder under the temp path is wiped and recreated on each extraction, and a
            // failed delete is ignored because File.Create overwrites each file anyway.
            var dest = Path.Combine(Path.GetTempPath(), "FastRender_UI");
            
            // Clean up previous installation to ensure fresh assets
            if (Directory.Exists(dest))
            {
                try { Directory.Delete(dest, true); } catch { }
            }
            Directory.CreateDirectory(dest);

            var resourcePrefix = "RhinoImageLab.UI.Web.";
            var resourceNames = asm
                .GetManifestResourceNames()
                .Where(n => n.StartsWith(resourcePrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var name in resourceNames)
            {
                // Beyond the existing asset example, a resource named
                // RhinoImageLab.UI.Web.index.html becomes dest/index.html. Only the leading
                // "assets." is turned back into a folder, and the rest of the name is kept as a
                // single file name.
                var rel = name.Substring(resourcePrefix.Length);
                // Reconstruct folder structure: RhinoImageLab.UI.Web.assets.main-abc123.css 
                // -> rel = "assets.main-abc123.css" -> need to go back to "assets/main-abc123.css"
                string filePath;
                if (rel.StartsWith("assets."))
                {
                    // This is an asset: reconstruct the assets folder path
                    var assetFile = rel.Substring(7); // Remove "assets." prefix
                    filePath = Path.Combine(dest, "assets", assetFile);
                    var folder = Path.GetDirectoryName(filePath);
                    Directory.CreateDirectory(folder);
                }
                else
                {
                    // Root level file (e.g., index.html)
                    filePath = Path.Combine(dest, rel);
                }
                
                using var stream = asm.GetManifestResourceStream(name);
                // A resource whose stream cannot be opened is skipped without an error.
                if (stream is null) continue;
                using var fs = File.Create(filePath);
                stream.CopyTo(fs);
            }

            // The index path is returned whether or not an index.html resource was actually
            // written.
            return Path.Combine(dest, "index.html");
        }

        /// <summary>
        /// The handler is detached before the WebView is disposed, so no bridge command is
        /// dispatched to a disposed view.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _webView is not null)
            {
                _webView.DocumentLoading -= OnDocumentLoading;
                _webView.Dispose();
                _webView = null;
            }
            base.Dispose(disposing);
        }
    }
}
