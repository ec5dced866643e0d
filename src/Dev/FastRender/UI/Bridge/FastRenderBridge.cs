/*
 * Answers commands from the panel's web page, and every method returns a JSON string. Successful
 * calls go through JsonResponse, which gives {success:true, data:{...}}, while failures are
 * serialized directly as {success:false, error:"..."}. The two capture methods do their checks on
 * the calling thread, then queue the capture onto Rhino's UI thread and block on an event for up
 * to 30 seconds. During the capture, DisplayModeScope switches the active view into the MaterialID
 * display mode, and the resulting bitmaps come back as PNG data URLs. The license key is kept in
 * an environment variable at both user and process level. The layer methods combine
 * RhinoLayerService, ColorNameGenerator and ColorSimilarityChecker.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using Rhino;
using RhinoImageLab.Services;

namespace RhinoImageLab.UI.Bridge
{
    public sealed class FastRenderBridge
    {
        /// <summary>
        /// Liveness check for the page, which returns a UTC timestamp in round-trip ("O") format
        /// alongside "pong".
        /// </summary>
        public string Ping() => JsonResponse(success: true, data: new { message = "pong", timestamp = DateTime.UtcNow.ToString("O") });

        /// <summary>
        /// Checks the active view, output size and display mode before touching the UI thread, so
        /// each of those failures returns without running a capture.
        /// </summary>
        public string CaptureView(string aspectRatio)
        {
            try
            {
                var view = RhinoDoc.ActiveDoc?.Views?.ActiveView;

                if (view == null)
                {
                    // Errors put the message at the top level, whereas a success nests its payload
                    // under "data".
                    return JsonSerializer.Serialize(new { success = false, error = "No active view available" });
                }

                // The size follows the requested aspect ratio, fitted inside the view's client
                // area (see CalculateTargetSize).
                var size = CalculateTargetSize(aspectRatio, view);

                if (size.width <= 0 || size.height <= 0)
                {
                    return JsonSerializer.Serialize(new { success = false, error = "Invalid target size" });
                }

                // EnsureInstalled supplies the display mode the capture is drawn in, and a null
                // result ends the call with an error.
                var matIdMode = MaterialIdDisplayMode.EnsureInstalled();

                if (matIdMode == null)
                {
                    return JsonSerializer.Serialize(new { success = false, error = "MaterialID display mode not available" });
                }

                // Run capture on Rhino UI thread and wait for it
                string? result = null;
                // The event is set in the lambda's finally block, so the waiting thread is
                // released whether the capture succeeds, returns early or throws.
                using (var done = new ManualResetEventSlim(false))
                {
                    // The lambda writes into the captured result variable, and this thread reads
                    // that variable only after the event has been signalled.
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        Bitmap? capturedBitmap = null;
                        try
                        {
                            // The capture happens inside the scope so it is drawn in MaterialID
                            // mode, and leaving the block restores the view's previous mode even
                            // if the capture throws.
                            using (new DisplayModeScope(view, matIdMode))
                            {
                                // Letting Rhino process pending work, redrawing, processing again
                                // and pausing briefly gives the viewport time to show the new mode
                                // before the pixels are read.
                                RhinoApp.Wait();
                                view.Redraw();
                                RhinoApp.Wait();
                                try { Thread.Sleep(30); } catch { }
                                capturedBitmap = RhinoCommonCapture.CaptureBitmap(view, size.width, size.height, false);
                            }

                            // An early return inside the lambda still runs the finally block, so
                            // the waiting thread is released with this error as the result.
                            if (capturedBitmap is null)
                            {
                                result = JsonSerializer.Serialize(new { success = false, error = "Capture failed" });
                                return;
                            }

                            string b64;
                            using (var ms = new MemoryStream())
                            {
                                // The PNG is encoded into memory and turned into base64 for the
                                // data URL, so no file is written.
                                capturedBitmap.Save(ms, ImageFormat.Png);
                                b64 = Convert.ToBase64String(ms.ToArray());
                            }
                            // Width and height come from the bitmap actually captured, and aspect
                            // echoes the caller's string, or "16:9" when it was null.
                            result = JsonResponse(true, new
                            {
                                dataUrl = "data:image/png;base64," + b64,
                                width = capturedBitmap.Width,
                                height = capturedBitmap.Height,
                                aspect = aspectRatio ?? "16:9"
                            });
                        }
                        catch (Exception ex)
                        {
                            result = JsonSerializer.Serialize(new { success = false, error = "Capture error: " + ex.Message });
                        }
                        finally
                        {
                            // The bitmap is only needed until it has been encoded, and a failing
                            // Dispose is swallowed so that done.Set always runs.
                            try { capturedBitmap?.Dispose(); } catch { }
                            done.Set();
                        }
                    }));

                    // If the UI thread has not signalled within 30 seconds, a timeout error is
                    // returned without waiting any longer.
                    if (!done.Wait(TimeSpan.FromSeconds(30)))
                    {
                        return JsonSerializer.Serialize(new { success = false, error = "Capture timed out" });
                    }
                }

                // Fallback for the case where the event was signalled but no result was assigned.
                return result ?? JsonSerializer.Serialize(new { success = false, error = "Capture did not return a result" });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = "Capture error: " + ex.Message });
            }
        }


        /// <summary>
        /// The trimmed key is written at user level, where it persists for the user, and at process
        /// level, where this running process sees it at once.
        /// </summary>
        public string SaveLicenseKey(string key)
        {
            try
            {
                // Null, empty and whitespace-only keys are rejected before anything is written.
                if (string.IsNullOrWhiteSpace(key))
                {
                    return JsonSerializer.Serialize(new { success = false, error = "License key cannot be empty" });
                }

                Environment.SetEnvironmentVariable("CUSTOM_BACKEND_API_KEY", key.Trim(), EnvironmentVariableTarget.User);
                Environment.SetEnvironmentVariable("CUSTOM_BACKEND_API_KEY", key.Trim(), EnvironmentVariableTarget.Process);
                return JsonResponse(true, new { saved = true });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = "Failed to save license key: " + ex.Message });
            }
        }

        public string GetLicenseKey()
        {
            try
            {
                // The user-level value wins, the process value is used only when no user value
                // exists, and an empty string is returned when neither is set.
                var val = Environment.GetEnvironmentVariable("CUSTOM_BACKEND_API_KEY", EnvironmentVariableTarget.User)
                          ?? Environment.GetEnvironmentVariable("CUSTOM_BACKEND_API_KEY", EnvironmentVariableTarget.Process);
                return JsonResponse(true, new { key = val ?? string.Empty });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = "Failed to retrieve license key: " + ex.Message });
            }
        }

        public string ClearLicenseKey()
        {
            try
            {
                // Setting the value to null deletes the variable at both levels.
                Environment.SetEnvironmentVariable("CUSTOM_BACKEND_API_KEY", null, EnvironmentVariableTarget.User);
                Environment.SetEnvironmentVariable("CUSTOM_BACKEND_API_KEY", null, EnvironmentVariableTarget.Process);
                return JsonResponse(true, new { cleared = true });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = "Failed to clear license key: " + ex.Message });
            }
        }

        /// <summary>
        /// Works like CaptureView, and then adds ambient-occlusion and depth images taken at the
        /// same size.
        /// </summary>
        public string CaptureThreeChannels(string aspectRatio)
        {
            try
            {
                var view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
                
                if (view == null)
                {
                    return JsonSerializer.Serialize(new { success = false, error = "No active view available" });
                }

                var size = CalculateTargetSize(aspectRatio, view);
                
                if (size.width <= 0 || size.height <= 0)
                {
                    return JsonSerializer.Serialize(new { success = false, error = "Invalid target size" });
                }

                var matIdMode = MaterialIdDisplayMode.EnsureInstalled();
                
                if (matIdMode == null)
                {
                    return JsonSerializer.Serialize(new { success = false, error = "MaterialID display mode not available" });
                }

                // Capture the MaterialID, AO and ZBuffer channels on the Rhino UI thread
                string? result = null;
                using (var done = new ManualResetEventSlim(false))
                {
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        Bitmap? bmp = null;
                        Bitmap? aoBmp = null;
                        Bitmap? zBmp = null;
                        try
                        {
                            // Only the MaterialID image is taken inside the scope.
                            using (new DisplayModeScope(view, matIdMode))
                            {
                                RhinoApp.Wait();
                                view.Redraw();
                                RhinoApp.Wait();
                                try { Thread.Sleep(30); } catch { }
                                bmp = RhinoCommonCapture.CaptureBitmap(view, size.width, size.height, false);
                            }
                            
                            if (bmp is null)
                            {
                                result = JsonSerializer.Serialize(new { success = false, error = "MaterialID capture failed" });
                                return;
                            }
                            
                            // This runs after the scope has been left, so the view's original
                            // display mode is already back when CaptureAO is called.
                            aoBmp = RhinoCommonCapture.CaptureAO(view, size.width, size.height);
                            
                            if (aoBmp is null)
                            {
                                result = JsonSerializer.Serialize(new { success = false, error = "AO capture failed" });
                                return;
                            }
                            
                            // The first channel that fails ends the call with that channel's
                            // error, and any bitmaps already taken are disposed in the finally
                            // block.
                            zBmp = RhinoCommonCapture.CaptureZBuffer(view, size.width, size.height);
                            
                            if (zBmp is null)
                            {
                                result = JsonSerializer.Serialize(new { success = false, error = "ZBuffer capture failed" });
                                return;
                            }
                            
                            // Encode all three captures to base64
                            string matBase64, aoBase64, zBase64;
                            using (var msMat = new MemoryStream())
                            {
                                bmp.Save(msMat, ImageFormat.Png);
                                matBase64 = Convert.ToBase64String(msMat.ToArray());
                            }
                            using (var msAo = new MemoryStream())
                            {
                                aoBmp.Save(msAo, ImageFormat.Png);
                                aoBase64 = Convert.ToBase64String(msAo.ToArray());
                            }
                            using (var msZBuffer = new MemoryStream())
                            {
                                zBmp.Save(msZBuffer, ImageFormat.Png);
                                zBase64 = Convert.ToBase64String(msZBuffer.ToArray());
                            }

                            // The three data URLs are keyed mat, ao and depth, and the reported
                            // dimensions are those of the MaterialID bitmap.
                            result = JsonResponse(true, new
                            {
                                mat = "data:image/png;base64," + matBase64,
                                ao = "data:image/png;base64," + aoBase64,
                                depth = "data:image/png;base64," + zBase64,
                                width = bmp.Width,
                                height = bmp.Height,
                                aspect = aspectRatio ?? "16:9"
                            });
                        }
                        catch (Exception ex)
                        {
                            result = JsonSerializer.Serialize(new { success = false, error = "Capture error: " + ex.Message });
                        }
                        finally
                        {
                            // Each bitmap is disposed in its own try block, so one failure does
                            // not stop the others or the signal.
                            try { bmp?.Dispose(); } catch { }
                            try { aoBmp?.Dispose(); } catch { }
                            try { zBmp?.Dispose(); } catch { }
                            done.Set();
                        }
                    }));

                    if (!done.Wait(TimeSpan.FromSeconds(30)))
                    {
                        return JsonSerializer.Serialize(new { success = false, error = "Capture timed out" });
                    }
                }

                return result ?? JsonSerializer.Serialize(new { success = false, error = "Capture did not return a result" });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = "Capture error: " + ex.Message });
            }
        }

        /// <summary>
        /// Each layer becomes a JSON object: a null name becomes an empty string, colorName comes
        /// from ColorNameGenerator's HSL naming, and hex is #RRGGBB.
        /// </summary>
        public string GetLayers()
        {
            try
            {
                var layers = RhinoLayerService.GetVisibleLayers();
                var layerData = layers.Select(l => new
                {
                    name = l.Name ?? string.Empty,
                    colorName = ColorNameGenerator.GetColorName(l.Color),
                    hex = l.ToHexColor(),
                    visible = l.IsVisible,
                    isEmpty = l.IsEmpty
                }).ToList();

                return JsonResponse(true, new { layers = layerData });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = "Failed to get layers: " + ex.Message });
            }
        }

        /// <summary>
        /// Builds a list of warning strings, and the call still counts as a success when that list
        /// is empty.
        /// </summary>
        public string GetLayerWarnings()
        {
            try
            {
                var layers = RhinoLayerService.GetVisibleLayers();
                // Only visible layers that contain objects are counted or compared.
                var visibleNonEmptyLayers = layers.Where(l => l.IsVisible && !l.IsEmpty).ToList();
                
                var warnings = new System.Collections.Generic.List<string>();
                
                // Check for too many layers
                if (visibleNonEmptyLayers.Count > 8)
                {
                    // For example, 9 such layers give "You have 9 layers...", while exactly 8 give
                    // no warning.
                    warnings.Add($"You have {visibleNonEmptyLayers.Count} layers. Consider reducing to 8 or fewer for better results.");
                }
                
                // Check for similar colors
                var similarityWarning = ColorSimilarityChecker.GetSimilarityWarningMessage(visibleNonEmptyLayers);
                if (!string.IsNullOrEmpty(similarityWarning))
                {
                    warnings.Add(similarityWarning);
                }
                
                return JsonResponse(true, new { warnings });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, error = "Failed to check layer warnings: " + ex.Message });
            }
        }

        /// <summary>
        /// The anonymous object serializes as {"success":...,"data":...} with camel-case member
        /// names taken as written.
        /// </summary>
        private static string JsonResponse(bool success, object data)
        {
            return JsonSerializer.Serialize(new { success, data });
        }


        /// <summary>
        /// Fits the requested ratio inside the view's client area. With a 1200x900 client and 16:9,
        /// the view ratio of 1.33 is not wider than 1.78, so the width stays 1200 and the height
        /// becomes (int)(1200/1.78)=675. With a 1920x800 client, 2.4 is wider, so the height stays
        /// 800 and the width becomes 1422.
        /// </summary>
        private static (int width, int height) CalculateTargetSize(string aspectRatio, Rhino.Display.RhinoView view)
        {
            var client = view.ClientRectangle;
            int baseW = client.Width;
            int baseH = client.Height;

            int ratioWidth = 16, ratioHeight = 9;
            if (!string.IsNullOrWhiteSpace(aspectRatio))
            {
                var parts = aspectRatio.Split(':');
                // Inputs such as "abc", "4:0", "-4:3" or "1:2:3" fail these checks and leave the
                // default of 16:9.
                if (parts.Length == 2 && int.TryParse(parts[0], out var rn) && int.TryParse(parts[1], out var rd) && rn > 0 && rd > 0)
                {
                    ratioWidth = rn;
                    ratioHeight = rd;
                }
            }
            double target = (double)ratioWidth / ratioHeight;
            // A zero client height uses the target ratio itself, so the comparison is false and
            // the width-driven branch runs. If the width is also 0, a 0x0 size results, which the
            // callers reject.
            bool keepHeight = (baseH > 0 ? (double)baseW / baseH : target) > target;
            int targetW, targetH;
            if (keepHeight)
            {
                targetH = baseH;
                // The cast truncates, so a fractional pixel is dropped rather than rounded.
                targetW = (int)(targetH * target);
            }
            else
            {
                targetW = baseW;
                targetH = (int)(targetW / target);
            }

            return (targetW, targetH);
        }
    }
}
