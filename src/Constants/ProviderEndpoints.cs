/*
 * Fixed addresses of the translation services that need no user setting. The OpenAI-compatible
 * endpoint is a setting (AppSettings.OpenAiEndpoint) and is not listed here.
 */
namespace ScreenTranslator.Constants
{
    public static class ProviderEndpoints
    {
        public const string GoogleGtx = "https://translate.googleapis.com/translate_a/single";
        public const string MyMemory = "https://api.mymemory.translated.net/get";
        public const string DeepLFree = "https://api-free.deepl.com/v2/translate";
        public const string DeepLPro = "https://api.deepl.com/v2/translate";
    }
}
