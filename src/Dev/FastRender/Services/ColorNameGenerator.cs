using System;
using System.Drawing;

namespace RhinoImageLab.Services
{
    /// <summary>
    /// Converts RGB colors to descriptive color names using HSL color space
    /// </summary>
    public static class ColorNameGenerator
    {
        /// <summary>
        /// Converts an RGB color to a descriptive name
        /// </summary>
        /// <param name="color">The color to convert</param>
        /// <returns>A descriptive color name</returns>
        public static string GetColorName(Color color)
        {
            // RgbToHsl returns hue in degrees [0,360) and saturation and lightness in 0-1. Alpha
            // is ignored.
            var (hue, saturation, lightness) = RgbToHsl(color.R, color.G, color.B);
            
            // Achromatic colors (gray, black, white)
            if (saturation < 0.1)
            {
                // Below 0.1 saturation the hue says little, so lightness alone picks the name. For
                // example, (128,128,128) has lightness about 0.502 and is named "gray".
                if (lightness < 0.2) return "black";
                if (lightness < 0.35) return "dark gray";
                if (lightness < 0.55) return "gray";
                if (lightness < 0.75) return "light gray";
                if (lightness < 0.95) return "very light gray";
                return "white";
            }
            
            // Chromatic colors - determine base color from hue
            var baseColor = GetBaseColorFromHue(hue);
            
            // Determine modifiers based on saturation and lightness
            var modifier = GetColorModifier(saturation, lightness);
            
            // Combine modifier and base color
            if (string.IsNullOrEmpty(modifier))
            {
                // An empty modifier means mid lightness with ordinary saturation, so the bare hue
                // name is returned with no leading space.
                return baseColor;
            }
            
            return $"{modifier} {baseColor}";
        }

        /// <summary>
        /// Maps hue angle (0-360) to base color name
        /// </summary>
        private static string GetBaseColorFromHue(double hue)
        {
            // Normalize hue to 0-360 range
            while (hue < 0) hue += 360;
            while (hue >= 360) hue -= 360;
            
            // Color wheel positions (hue ranges)
            if (hue >= 345 || hue < 15) return "red";
            // The bands are tested in ascending order, so each bound is the exclusive upper limit
            // of its band. Red wraps across 0 and covers 345 to 15.
            if (hue < 30) return "orange red";
            if (hue < 45) return "orange";
            if (hue < 60) return "yellow orange";
            if (hue < 75) return "yellow";
            if (hue < 90) return "yellow green";
            if (hue < 150) return "green";
            if (hue < 195) return "cyan";
            if (hue < 255) return "blue";
            if (hue < 285) return "purple";
            if (hue < 315) return "magenta";
            return "pink"; // 315-345
        }

        /// <summary>
        /// Determines color modifier based on saturation and lightness
        /// </summary>
        private static string GetColorModifier(double saturation, double lightness)
        {
            // Very dark colors
            if (lightness < 0.25) return "dark";
            
            // Medium dark colors
            if (lightness < 0.4)
            {
                // Lightness bands are tested darkest first, so the order of these checks decides
                // which modifier wins.
                if (saturation > 0.6) return "dark";
                return "dark grayish";
            }
            
            // Medium colors
            if (lightness < 0.5 && saturation < 0.4) return "grayish";
            
            // Light colors
            if (lightness > 0.85)
            {
                if (saturation >= 0.3) return "pale";
                return "very light";
            }
            
            if (lightness > 0.65)
            {
                if (saturation > 0.6) return "light";
                return "light grayish";
            }
            
            // Highly saturated colors
            if (saturation < 0.3) return "grayish";
            // This is reached only with lightness between 0.4 and 0.65. For example, pure red
            // (255,0,0) has saturation 1 and lightness 0.5 and becomes "bright red".
            if (saturation > 0.8 && lightness > 0.45 && lightness < 0.65) return "bright";
            if (saturation > 0.7) return "vivid";
            
            // Standard saturation colors
            return "";
        }

        /// <summary>
        /// Converts RGB to HSL color space
        /// </summary>
        /// <returns>Tuple of (Hue 0-360, Saturation 0-1, Lightness 0-1)</returns>
        private static (double Hue, double Saturation, double Lightness) RgbToHsl(int r, int g, int b)
        {
            // Scaling the channels to 0-1 keeps lightness and saturation in 0-1.
            double rNorm = r / 255.0;
            double gNorm = g / 255.0;
            double bNorm = b / 255.0;
            
            double max = Math.Max(rNorm, Math.Max(gNorm, bNorm));
            double min = Math.Min(rNorm, Math.Min(gNorm, bNorm));
            double chroma = max - min;
            
            // Calculate lightness
            double lightness = (max + min) / 2.0;
            
            // Calculate saturation
            double saturation = 0;
            if (chroma != 0)
            {
                // The formula switches at lightness 0.5 so the denominator stays positive. Grays
                // have chroma 0 and are skipped here, which avoids dividing by zero.
                saturation = lightness > 0.5 ? chroma / (2.0 - max - min) : chroma / (max + min);
            }
            
            // Calculate hue
            double hue = 0;
            if (chroma != 0)
            {
                if (max == rNorm)
                {
                    // Adding 6 when green is below blue keeps the red sector non-negative. For
                    // example, (255,0,128) gives 5.498, which is about 330° and is named "pink".
                    hue = ((gNorm - bNorm) / chroma) + (gNorm < bNorm ? 6 : 0);
                }
                else if (max == gNorm)
                {
                    hue = ((bNorm - rNorm) / chroma) + 2;
                }
                else
                {
                    hue = ((rNorm - gNorm) / chroma) + 4;
                }
                // The sector value runs from 0 to 6, and multiplying by 60 turns it into degrees.
                hue *= 60.0;
            }
            
            return (hue, saturation, lightness);
        }
    }
}
