/*
 * Results of TextRecognitionService: recognized words and lines with their boxes in capture-local
 * pixels (BoundingBox) and screen pixels (ScreenBoundingBox), and the whole recognition run.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ScreenTranslator.Models
{
    public sealed class RecognizedWordRect
    {
        public string Text { get; set; } = string.Empty;
        public Rectangle BoundingBox { get; set; }
    }

    public sealed class RecognizedTextLine
    {
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Set by TranslationService when the translation has one line per recognized line.
        /// </summary>
        public string? TranslatedText { get; set; } = string.Empty;
        public Rectangle BoundingBox { get; set; }
        public Rectangle ScreenBoundingBox { get; set; }
        public SampledRegionStyle Style { get; set; }
        public List<RecognizedWordRect> Words { get; set; } = new List<RecognizedWordRect>();
    }

    public sealed class OcrRecognitionResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string FullText { get; set; } = string.Empty;
        public List<RecognizedTextLine> Lines { get; set; } = new List<RecognizedTextLine>();
        public Rectangle CapturedScreenRect { get; set; }
        public Bitmap OriginalCapture { get; set; }
        public long CaptureElapsedMs { get; set; }
        public long OcrElapsedMs { get; set; }
        public string LanguageUsed { get; set; } = string.Empty;
        public SampledRegionStyle OverallStyle { get; set; }
        public bool WasExpanded { get; set; }
    }
}
