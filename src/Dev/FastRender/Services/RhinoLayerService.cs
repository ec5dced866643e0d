using System.Collections.Generic;
using Rhino;

namespace RhinoImageLab.Services
{
    /// <summary>
    /// Reads the layers of the active Rhino document for the UI
    /// </summary>
    public static class RhinoLayerService
    {
        /// <summary>
        /// Gets the layers of the active document that are visible and not deleted
        /// </summary>
        /// <returns>A LayerInfo for each such layer; an empty list when there is no active document</returns>
        public static List<LayerInfo> GetVisibleLayers()
        {
            var layers = new List<LayerInfo>();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return layers;

            foreach (var layer in doc.Layers)
            {
                if (layer.IsDeleted || !layer.IsVisible) continue;

                // FindByLayer gives null or an empty array when no object lies on the layer
                var objects = doc.Objects.FindByLayer(layer);
                var isEmpty = objects == null || objects.Length == 0;
                layers.Add(new LayerInfo(layer.Name, layer.Color, layer.IsVisible, isEmpty));
            }

            return layers;
        }
    }
}
