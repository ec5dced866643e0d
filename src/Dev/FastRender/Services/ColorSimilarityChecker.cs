using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RhinoImageLab.Services
{
    /// <summary>
    /// Detects layers with similar colors that could lead to ambiguous recognition
    /// </summary>
    public static class ColorSimilarityChecker
    {
        /// <summary>
        /// Default threshold for determining if two colors are similar
        /// Based on Euclidean distance in RGB space
        /// </summary>
        public const double DefaultSimilarityThreshold = 70.0;

        /// <summary>
        /// Represents a pair of layers with similar colors
        /// </summary>
        public class SimilarColorPair
        {
            public string Layer1Name { get; set; }
            public string Layer2Name { get; set; }
            public Color Color1 { get; set; }
            public Color Color2 { get; set; }
            public double Distance { get; set; }

            public override string ToString()
            {
                return $"{Layer1Name} and {Layer2Name} (distance: {Distance:F1})";
            }
        }

        /// <summary>
        /// Finds pairs of layers with similar colors
        /// </summary>
        /// <param name="layers">The layers to check</param>
        /// <param name="threshold">Maximum distance to consider colors similar</param>
        /// <returns>List of similar color pairs</returns>
        public static List<SimilarColorPair> FindSimilarColors(IEnumerable<LayerInfo> layers, double threshold = DefaultSimilarityThreshold)
        {
            // Null input gives an empty list rather than an exception, so callers see no similar
            // pairs.
            if (layers == null) return new List<SimilarColorPair>();

            // Hidden and empty layers are filtered here too, so callers that already filter get
            // the same result.
            var layerList = layers.Where(l => l.IsVisible && !l.IsEmpty).ToList();
            var similarPairs = new List<SimilarColorPair>();

            // Compare each pair of layers
            for (int i = 0; i < layerList.Count; i++)
            {
                // Starting j at i+1 checks each unordered pair once and never pairs a layer with
                // itself. Eight layers give 28 comparisons.
                for (int j = i + 1; j < layerList.Count; j++)
                {
                    var layer1 = layerList[i];
                    var layer2 = layerList[j];

                    var distance = CalculateColorDistance(layer1.Color, layer2.Color);

                    // The comparison is strict, so a distance exactly equal to the threshold is
                    // not similar. For example, (255,0,0) and (215,40,0) are about 56.6 apart,
                    // which counts as similar at 70.
                    if (distance < threshold)
                    {
                        similarPairs.Add(new SimilarColorPair
                        {
                            Layer1Name = layer1.Name,
                            Layer2Name = layer2.Name,
                            Color1 = layer1.Color,
                            Color2 = layer2.Color,
                            Distance = distance
                        });
                    }
                }
            }

            return similarPairs;
        }

        /// <summary>
        /// Calculates Euclidean distance between two colors in RGB space
        /// </summary>
        public static double CalculateColorDistance(Color c1, Color c2)
        {
            int dr = c1.R - c2.R;
            int dg = c1.G - c2.G;
            int db = c1.B - c2.B;

            // Alpha is ignored. Each squared term is at most 65025, so the int sum cannot
            // overflow, and the largest possible distance is about 441.7.
            return Math.Sqrt(dr * dr + dg * dg + db * db);
        }

        /// <summary>
        /// Gets a warning message if any visible layers have similar colors
        /// </summary>
        public static string GetSimilarityWarningMessage(IEnumerable<LayerInfo> layers)
        {
            // The warning always uses DefaultSimilarityThreshold.
            var similarPairs = FindSimilarColors(layers);

            if (similarPairs.Count == 0)
            {
                // Null means no warning. Callers test the result with IsNullOrEmpty.
                return null; // No warning needed
            }

            if (similarPairs.Count == 1)
            {
                var pair = similarPairs[0];
                return $"Layers '{pair.Layer1Name}' and '{pair.Layer2Name}' have similar colors. " +
                       $"Consider using more distinct colors for better geometry recognition.";
            }

            // Multiple similar pairs
            var pairDescriptions = string.Join(", ", similarPairs.Select(p => $"'{p.Layer1Name}' & '{p.Layer2Name}'"));
            return $"Multiple layer pairs have similar colors: {pairDescriptions}. " +
                   "Consider using more distinct colors for better geometry recognition.";
        }

        /// <summary>
        /// Checks if there are any similar color pairs among visible layers
        /// </summary>
        public static bool HasSimilarColors(IEnumerable<LayerInfo> layers, double threshold = DefaultSimilarityThreshold)
        {
            return FindSimilarColors(layers, threshold).Count > 0;
        }
    }
}
