/*
 * Colours sampled around recognized text by ScreenCaptureService.SampleRegionStyle. A
 * default-constructed style is the dark backing with light text that the overlay uses when no
 * sample could be taken.
 */
using System.Drawing;

namespace ScreenTranslator.Models
{
    public sealed class SampledRegionStyle
    {
        /// <summary>
        /// Luma standard deviation above which a background counts as complex (photos, games,
        /// gradients); flat document and interface backgrounds stay well below it.
        /// </summary>
        private const double ComplexBackgroundThreshold = 18.0;

        public Color BackgroundColor { get; set; } = Color.FromArgb(24, 28, 36);
        public Color ForegroundColor { get; set; } = Color.FromArgb(245, 248, 255);

        /// <summary>
        /// Standard deviation of the sampled background luma.
        /// </summary>
        public double BackgroundStandardDeviation { get; set; }

        public bool IsComplexBackground => BackgroundStandardDeviation > ComplexBackgroundThreshold;
    }
}
