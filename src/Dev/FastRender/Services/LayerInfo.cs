using System;
using System.Drawing;

namespace RhinoImageLab.Services
{
    /// <summary>
    /// Represents information about a Rhino layer for the UI
    /// </summary>
    public class LayerInfo
    {
        public string Name { get; set; }
        public Color Color { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEmpty { get; set; } // True if layer has no objects
        public string CustomPrompt { get; set; }

        public LayerInfo(string name, Color color, bool isVisible, bool isEmpty)
        {
            Name = name;
            Color = color;
            IsVisible = isVisible;
            IsEmpty = isEmpty;
            // CustomPrompt starts empty rather than null, so HasCustomPrompt stays false until a
            // prompt is set.
            CustomPrompt = string.Empty;
        }

        /// <summary>
        /// Converts layer color to hex string format (#RRGGBB)
        /// </summary>
        public string ToHexColor()
        {
            // X2 pads each channel to two uppercase hex digits and alpha is dropped. For example,
            // (255,8,0) becomes "#FF0800".
            return $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";
        }

        /// <summary>
        /// Converts layer info to prompt format
        /// Format: "LAYER_NAME=#RRGGBB"
        /// </summary>
        public string ToPromptFormat()
        {
            var hex = ToHexColor();
            // A null or empty Name yields "=#RRGGBB" with nothing before the equals sign. Names
            // are upper-cased with invariant culture.
            return (string.IsNullOrEmpty(Name) ? string.Empty : Name.ToUpperInvariant()) + "=" + hex;
        }

        /// <summary>
        /// Check if the layer has custom prompt
        /// </summary>
        public bool HasCustomPrompt()
        {
            return !string.IsNullOrWhiteSpace(CustomPrompt);
        }
    }
}
