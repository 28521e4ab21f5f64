/*
 * The user's profile, written to settings.json by SettingsService with DataContractJsonSerializer.
 * Only [DataMember] properties are stored. Enum settings are stored by member name; Provider,
 * Theme and OverlayBgMode parse those names, and an unknown name gives the enum's first member.
 * A new instance already holds every default, because a missing file is replaced by one.
 */
using System;
using System.Runtime.Serialization;

namespace ScreenTranslator.Models
{
    [DataContract]
    public sealed class AppSettings
    {
        // ── Перевод ──
        [DataMember] public string SourceLanguage { get; set; } = "auto";
        [DataMember] public string TargetLanguage { get; set; } = "ru";
        [DataMember] public string ProviderName { get; set; } = nameof(TranslationProviderType.GoogleGtx);
        [DataMember] public string EncryptedDeepLApiKey { get; set; } = string.Empty;
        [DataMember] public bool DeepLUseFreeEndpoint { get; set; } = true;
        [DataMember] public string EncryptedOpenAiApiKey { get; set; } = string.Empty;
        [DataMember] public string OpenAiEndpoint { get; set; } = "https://api.openai.com/v1/chat/completions";
        [DataMember] public string OpenAiModel { get; set; } = "gpt-4o-mini";
        [DataMember] public string MyMemoryEmail { get; set; } = string.Empty;

        // ── Overlay ──
        [DataMember] public bool ShowOverlayToolbar { get; set; } = true;
        [DataMember] public bool HideOverlayOnLeftClick { get; set; } = true;
        [DataMember] public int AutoHideOverlaySeconds { get; set; }
        [DataMember] public bool AutoCopyTranslation { get; set; }

        // ── Внешний вид ──
        [DataMember] public string ThemeName { get; set; } = nameof(AppTheme.Dark);
        [DataMember] public string OverlayBgModeName { get; set; } = nameof(OverlayBackgroundMode.AutoSample);
        [DataMember] public double OverlayOpacity { get; set; } = 0.95;
        [DataMember] public string OverlayFontFamily { get; set; } = "Segoe UI";
        [DataMember] public bool AutoFitFontSize { get; set; } = true;
        [DataMember] public double FixedFontSize { get; set; } = 15;

        // ── Производительность ──
        [DataMember] public string PreferredOcrLanguage { get; set; } = "auto";
        [DataMember] public bool UpscaleSmallRegions { get; set; } = true;
        [DataMember] public bool AutoExpandCursorCapture { get; set; } = true;
        [DataMember] public int CursorCaptureWidth { get; set; } = 460;
        [DataMember] public int CursorCaptureHeight { get; set; } = 130;
        [DataMember] public bool EnableTranslationCache { get; set; } = true;
        [DataMember] public int MaxCacheEntries { get; set; } = 500;
        [DataMember] public int RequestTimeoutSeconds { get; set; } = 8;

        // ── Общие ──
        [DataMember] public bool LaunchOnStartup { get; set; }
        [DataMember] public bool MinimizeToTrayOnClose { get; set; } = true;
        [DataMember] public bool ExcludeOverlayFromCapture { get; set; } = true;
        [DataMember] public bool SaveSessionHistory { get; set; } = true;

        // ── Горячие клавиши (Ctrl+Shift+T / A / H) ──
        [DataMember] public HotkeyConfig CursorHotkey { get; set; } = new HotkeyConfig { ActionId = "TranslateCursor", DisplayName = "Перевести текст под курсором", Modifiers = 0x0002 | 0x0004, VirtualKey = 0x54 };
        [DataMember] public HotkeyConfig RegionHotkey { get; set; } = new HotkeyConfig { ActionId = "TranslateRegion", DisplayName = "Выделить область для перевода", Modifiers = 0x0002 | 0x0004, VirtualKey = 0x41 };
        [DataMember] public HotkeyConfig ToggleOverlayHotkey { get; set; } = new HotkeyConfig { ActionId = "ToggleOverlay", DisplayName = "Показать или скрыть текущий перевод", Modifiers = 0x0002 | 0x0004, VirtualKey = 0x48 };

        public TranslationProviderType Provider => ParseName<TranslationProviderType>(ProviderName);

        public AppTheme Theme
        {
            get => ParseName<AppTheme>(ThemeName);
            set => ThemeName = value.ToString();
        }

        public OverlayBackgroundMode OverlayBgMode => ParseName<OverlayBackgroundMode>(OverlayBgModeName);

        private static T ParseName<T>(string name) where T : struct, Enum
        {
            return Enum.TryParse(name, true, out T value) && Enum.IsDefined(value) ? value : default;
        }
    }
}
