/*
 * Enumerations stored in the settings by member name (see AppSettings.ProviderName, ThemeName and
 * OverlayBgModeName). The first member of each is the default for an unknown stored name.
 */
namespace ScreenTranslator.Models
{
    public enum TranslationProviderType
    {
        GoogleGtx,
        MyMemory,
        DeepL,
        OpenAiCompatible
    }

    public enum AppTheme
    {
        Dark,
        Light
    }

    public enum OverlayBackgroundMode
    {
        AutoSample,
        DarkTranslucent,
        LightTranslucent,
        SolidDark
    }
}
