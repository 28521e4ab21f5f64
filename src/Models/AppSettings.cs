/*
 * The user's profile, written to settings.json by SettingsService with DataContractJsonSerializer.
 * Only [DataMember] properties are stored. Enum settings are stored by member name; Provider,
 * Theme and OverlayBgMode parse those names, and an unknown name gives the enum's first member.
 * A new instance and a loaded one both start from SetDefaults, so a missing file is replaced by the
 * defaults and a value that the file does not hold keeps its default.
 */
using System;
using System.Runtime.Serialization;

namespace ScreenTranslator.Models
{
    [DataContract]
    public sealed class AppSettings
    {
        // ── Перевод ──
        [DataMember] public string SourceLanguage { get; set; }
        [DataMember] public string TargetLanguage { get; set; }
        [DataMember] public string ProviderName { get; set; }
        [DataMember] public string EncryptedDeepLApiKey { get; set; }
        [DataMember] public bool DeepLUseFreeEndpoint { get; set; }
        [DataMember] public string EncryptedOpenAiApiKey { get; set; }
        [DataMember] public string OpenAiEndpoint { get; set; }
        [DataMember] public string OpenAiModel { get; set; }
        [DataMember] public string MyMemoryEmail { get; set; }

        // ── Overlay ──
        [DataMember] public bool ShowOverlayToolbar { get; set; }
        [DataMember] public bool HideOverlayOnLeftClick { get; set; }
        [DataMember] public int AutoHideOverlaySeconds { get; set; }
        [DataMember] public bool AutoCopyTranslation { get; set; }

        // ── Внешний вид ──
        [DataMember] public string ThemeName { get; set; }
        [DataMember] public string OverlayBgModeName { get; set; }
        [DataMember] public double OverlayOpacity { get; set; }
        [DataMember] public string OverlayFontFamily { get; set; }
        [DataMember] public bool AutoFitFontSize { get; set; }
        [DataMember] public double FixedFontSize { get; set; }

        // ── Производительность ──
        [DataMember] public string PreferredOcrLanguage { get; set; }
        [DataMember] public bool UpscaleSmallRegions { get; set; }
        [DataMember] public bool AutoExpandCursorCapture { get; set; }
        [DataMember] public int CursorCaptureWidth { get; set; }
        [DataMember] public int CursorCaptureHeight { get; set; }
        [DataMember] public bool EnableTranslationCache { get; set; }
        [DataMember] public int MaxCacheEntries { get; set; }
        [DataMember] public int RequestTimeoutSeconds { get; set; }

        // ── Общие ──
        [DataMember] public bool LaunchOnStartup { get; set; }
        [DataMember] public bool MinimizeToTrayOnClose { get; set; }
        [DataMember] public bool ExcludeOverlayFromCapture { get; set; }
        [DataMember] public bool SaveSessionHistory { get; set; }

        // ── Горячие клавиши (Ctrl+Shift+T / A / H) ──
        [DataMember] public HotkeyConfig CursorHotkey { get; set; }
        [DataMember] public HotkeyConfig RegionHotkey { get; set; }
        [DataMember] public HotkeyConfig ToggleOverlayHotkey { get; set; }

        public AppSettings()
        {
            SetDefaults();
        }

        /// <summary>
        /// DataContractJsonSerializer makes the object without a constructor, so a loaded instance
        /// takes the defaults here before the file's values are read into it.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        /// <summary>
        /// Members left out here default to false or 0.
        /// </summary>
        private void SetDefaults()
        {
            SourceLanguage = "auto";
            TargetLanguage = "ru";
            ProviderName = nameof(TranslationProviderType.GoogleGtx);
            EncryptedDeepLApiKey = string.Empty;
            DeepLUseFreeEndpoint = true;
            EncryptedOpenAiApiKey = string.Empty;
            OpenAiEndpoint = "https://api.openai.com/v1/chat/completions";
            OpenAiModel = "gpt-4o-mini";
            MyMemoryEmail = string.Empty;

            ShowOverlayToolbar = true;
            HideOverlayOnLeftClick = true;

            ThemeName = nameof(AppTheme.Dark);
            OverlayBgModeName = nameof(OverlayBackgroundMode.AutoSample);
            OverlayOpacity = 0.95;
            OverlayFontFamily = "Segoe UI";
            AutoFitFontSize = true;
            FixedFontSize = 15;

            PreferredOcrLanguage = "auto";
            UpscaleSmallRegions = true;
            AutoExpandCursorCapture = true;
            CursorCaptureWidth = 460;
            CursorCaptureHeight = 130;
            EnableTranslationCache = true;
            MaxCacheEntries = 500;
            RequestTimeoutSeconds = 8;

            MinimizeToTrayOnClose = true;
            ExcludeOverlayFromCapture = true;
            SaveSessionHistory = true;

            CursorHotkey = new HotkeyConfig { ActionId = "TranslateCursor", DisplayName = "Перевести текст под курсором", Modifiers = 0x0002 | 0x0004, VirtualKey = 0x54 };
            RegionHotkey = new HotkeyConfig { ActionId = "TranslateRegion", DisplayName = "Выделить область для перевода", Modifiers = 0x0002 | 0x0004, VirtualKey = 0x41 };
            ToggleOverlayHotkey = new HotkeyConfig { ActionId = "ToggleOverlay", DisplayName = "Показать или скрыть текущий перевод", Modifiers = 0x0002 | 0x0004, VirtualKey = 0x48 };
        }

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
