/*
 * Outcome of one translation request, and the session history entry the coordinator keeps for
 * each successful run.
 */
using System;
using System.Collections.Generic;

namespace ScreenTranslator.Models
{
    public sealed class TranslationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string SourceText { get; set; } = string.Empty;
        public string TranslatedText { get; set; } = string.Empty;
        /// <summary>
        /// TranslationService fills this by splitting the trimmed translation at each "\r\n" or
        /// "\n"; TranslateRecognitionAsync copies it onto the recognized lines only when both
        /// counts match, for example 3 lines and 3 lines.
        /// </summary>
        public List<string> TranslatedLines { get; set; } = new List<string>();
        /// <summary>
        /// Google's reported code, DeepL's code in lower case, or the requested source;
        /// OpenAI-compatible replies leave it empty for "auto", and MyMemory gives "en", or "ru"
        /// for an English target.
        /// </summary>
        public string DetectedSourceLanguage { get; set; } = string.Empty;
        public string TargetLanguage { get; set; } = string.Empty;
        public TranslationProviderType Provider { get; set; }
        public bool FromCache { get; set; }
        public long ElapsedMs { get; set; }
    }

    public sealed class TranslationHistoryEntry
    {
        public DateTime Timestamp { get; set; }
        public string SourceLanguage { get; set; } = string.Empty;
        public string TargetLanguage { get; set; } = string.Empty;
        public string SourceText { get; set; } = string.Empty;
        public string TranslatedText { get; set; } = string.Empty;
        public TranslationProviderType Provider { get; set; }
        public long CaptureMs { get; set; }
        public long OcrMs { get; set; }
        public long TranslateMs { get; set; }
        public bool FromCache { get; set; }
    }
}
