/*
 * Checks the color rules and the MaterialID display mode directly, without going through the
 * panel. Colors get names from their lightness, saturation and hue. Layer pairs are flagged when
 * their colors are close, but only on visible layers that hold objects. The MaterialID mode is
 * installed once and then found by name.
 */
using System.Drawing;
using System.Linq;
using Rhino.Display;
using RhinoImageLab.Services;
using Xunit;

namespace RhinoImageLab.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("#000000", "black")]
        [InlineData("#808080", "gray")]
        [InlineData("#FFFFFF", "white")]
        [InlineData("#FF0000", "bright red")]
        [InlineData("#FF002B", "bright red")] // hue 350 wraps to red
        [InlineData("#FFA500", "bright orange")]
        [InlineData("#000064", "dark blue")]
        [InlineData("#00C800", "dark green")]
        [InlineData("#8C6E6E", "grayish red")]
        [InlineData("#FFE6E6", "pale red")]
        [InlineData("#80FFFF", "light cyan")]
        [InlineData("#C81414", "vivid red")]
        [InlineData("#BF40BF", "magenta")]
        public void ColorNamesFollowLightnessSaturationAndHue(string hex, string name)
        {
            Assert.Equal(name, ColorNameGenerator.GetColorName(ColorTranslator.FromHtml(hex)));
        }

        /// <summary>
        /// Builds a layer whose color varies only in red, so two such layers differ by exactly the
        /// gap between their red values.
        /// </summary>
        private static LayerInfo Layer(string name, int red, bool visible = true, bool empty = false)
        {
            return new LayerInfo(name, Color.FromArgb(red, 0, 0), visible, empty);
        }

        [Fact]
        public void SimilarColorsAreCloserThanTheThresholdOnVisibleLayersWithObjects()
        {
            // A and B are 70 apart and not flagged; Hidden and Empty are close to A but skipped
            // because one is hidden and the other holds no objects.
            Assert.Empty(ColorSimilarityChecker.FindSimilarColors(new[] { Layer("A", 0), Layer("B", 70), Layer("Hidden", 1, visible: false), Layer("Empty", 2, empty: true) }));

            // 69 apart is flagged, so the similarity cutoff lies between 69 and 70, and the
            // distance is reported as 69.
            var pair = Assert.Single(ColorSimilarityChecker.FindSimilarColors(new[] { Layer("A", 0), Layer("C", 69) }));
            Assert.Equal(("A", "C", 69.0), (pair.Layer1Name, pair.Layer2Name, pair.Distance));
        }

        [Fact]
        public void SimilarityWarningNamesOnePairOrEveryPair()
        {
            const string advice = " Consider using more distinct colors for better geometry recognition.";
            Assert.Null(ColorSimilarityChecker.GetSimilarityWarningMessage(new[] { Layer("A", 0), Layer("B", 70) }));
            Assert.Equal("Layers 'A' and 'C' have similar colors." + advice,
                ColorSimilarityChecker.GetSimilarityWarningMessage(new[] { Layer("A", 0), Layer("C", 10) }));
            // With three layers 10 apart all three pairs are close, and every pair is named in
            // layer order.
            Assert.Equal("Multiple layer pairs have similar colors: 'A' & 'C', 'A' & 'D', 'C' & 'D'." + advice,
                ColorSimilarityChecker.GetSimilarityWarningMessage(new[] { Layer("A", 0), Layer("C", 10), Layer("D", 20) }));
        }

        [Fact]
        public void MaterialIdModeIsInstalledOnceWithFlatShading()
        {
            var first = MaterialIdDisplayMode.EnsureInstalled();
            // The second call finds the mode by name and returns it rather than copying Shaded
            // again.
            var second = MaterialIdDisplayMode.EnsureInstalled();

            Assert.Equal(first.Id, second.Id);
            Assert.Single(DisplayModeDescription.GetDisplayModes(), m => m.EnglishName == "MaterialID");
            Assert.False(DisplayModeDescription.GetDisplayMode(first.Id).DisplayAttributes.ShadingEnabled);
        }
    }
}
